-- Base AutoFactura50 en MariaDB: las tablas y procedimientos con que GenerarPdf arma el PDF de una factura
-- (SP_ConsultarFacturaPDF) o de una nota crédito (SP_ConsultarDevolucionPDF), y unos datos de ejemplo.
DROP DATABASE IF EXISTS AutoFactura50;
CREATE DATABASE AutoFactura50 CHARACTER SET utf8mb4;
USE AutoFactura50;

CREATE TABLE terceros (
    idtercero VARCHAR(20) PRIMARY KEY,
    dvter CHAR(1),
    razonsocial VARCHAR(200),
    direccion VARCHAR(200),
    telefono VARCHAR(30),
    localidad VARCHAR(100),
    codreg VARCHAR(5)
);

CREATE TABLE responsabilidadesfiscales (
    idtercero VARCHAR(20),
    codigo VARCHAR(10),
    descripcion VARCHAR(100)
);

-- tipo FV: factura de venta; NC: nota crédito (devolución)
CREATE TABLE documentos (
    iddocumento INT PRIMARY KEY,
    tipo CHAR(2),
    prefijo VARCHAR(10),
    numero INT,
    fecha DATETIME,
    idtercero VARCHAR(20),
    idcliente VARCHAR(20),
    total DECIMAL(18,2)
);

CREATE TABLE lineas (
    iddocumento INT,
    descripcion VARCHAR(200),
    cantidad DECIMAL(18,2),
    valor DECIMAL(18,2)
);

DELIMITER //
-- Tres resultados: el documento con sus líneas, las responsabilidades fiscales del NIT vendedor y las del cliente.
CREATE PROCEDURE ConsultarDocumentoPDF(IN id VARCHAR(20), IN tipodoc CHAR(2))
BEGIN
    SELECT d.*, t.dvter, t.razonsocial, t.direccion, t.telefono, t.localidad, t.codreg, c.razonsocial AS cliente,
           l.descripcion, l.cantidad, l.valor
    FROM documentos d
    JOIN terceros t ON t.idtercero = d.idtercero
    JOIN terceros c ON c.idtercero = d.idcliente
    JOIN lineas l ON l.iddocumento = d.iddocumento
    WHERE d.iddocumento = id AND d.tipo = tipodoc;
    SELECT r.* FROM responsabilidadesfiscales r JOIN documentos d ON r.idtercero = d.idtercero
    WHERE d.iddocumento = id AND d.tipo = tipodoc;
    SELECT r.* FROM responsabilidadesfiscales r JOIN documentos d ON r.idtercero = d.idcliente
    WHERE d.iddocumento = id AND d.tipo = tipodoc;
END//

CREATE PROCEDURE SP_ConsultarFacturaPDF(IN idFactura VARCHAR(20))
BEGIN
    CALL ConsultarDocumentoPDF(idFactura, 'FV');
END//

CREATE PROCEDURE SP_ConsultarDevolucionPDF(IN idDevolucion VARCHAR(20))
BEGIN
    CALL ConsultarDocumentoPDF(idDevolucion, 'NC');
END//
DELIMITER ;

INSERT INTO terceros VALUES
    ('900123456', '7', 'Calvidor Pruebas S.A.S.', 'Calle 10 # 20-30, Edificio D''Amato', '6015550101', 'Bogotá D.C.', '48'),
    ('800987654', '3', 'Distribuidora Andina Ltda.', 'Carrera 45 # 12-08', '6045550202', 'Medellín', '49'),
    ('1020304050', '1', 'Cliente Ejemplo', 'Avenida 68 # 1-10', '3005550303', 'Cali', '49');

INSERT INTO responsabilidadesfiscales VALUES
    ('900123456', 'O-13', 'Gran contribuyente'),
    ('800987654', 'R-99-PN', 'No aplica - Otros'),
    ('1020304050', 'R-99-PN', 'No aplica - Otros');

INSERT INTO documentos VALUES
    (1, 'FV', 'SETP', 990000001, '2026-12-01 10:30:00', '900123456', '1020304050', 119000.00),
    (2, 'NC', 'NC', 1, '2026-12-02 16:00:00', '800987654', '1020304050', 50000.00);

INSERT INTO lineas VALUES
    (1, 'Servicio de facturación electrónica', 1, 100000.00),
    (1, 'IVA 19%', 1, 19000.00),
    (2, 'Devolución de mercancía', 2, 25000.00);
