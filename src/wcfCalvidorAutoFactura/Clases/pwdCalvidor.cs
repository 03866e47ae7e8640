using System;
using System.Text;

namespace CalvidorUtilities
{
    /// <summary>
    /// Contraseña de las cadenas de conexión: se guarda codificada (base64 de su texto UTF-8) y se decodifica al conectar.
    /// </summary>
    public class pwdCalvidor
    {
        public string contrasenna;

        public pwdCalvidor(string _contrasenna)
        {
            contrasenna = _contrasenna;
        }

        public void Decodificar(string _codificada)
        {
            contrasenna = Encoding.UTF8.GetString(Convert.FromBase64String(_codificada));
        }
    }
}
