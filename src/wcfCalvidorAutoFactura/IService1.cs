/*
 * Defines the WCF service contract: the six methods marked [OperationContract] are what clients
 * can call, each taking one request object and returning one response object.
 */
using System.ServiceModel;

namespace wcfCalvidorAutoFactura
{
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        RespFirma FirmarFactura(factura fac);

        [OperationContract]
        RespFirma FirmarNotaCredito(nota nota);

        [OperationContract]
        RespFirma FirmarEvento(evento evento);

        [OperationContract]
        RespFirmAttachedDoc FirmarAttachedDocument(AttachedDocument AttDoc);

        [OperationContract]
        RespPdf GenerarPdf(InfPdf infPdf);

        [OperationContract]
        RespPdf GenerarPdfAntiguo(InfPdfAntiguo infPdf);
    }
}
