-- Base consolidadora en MariaDB: las tablas y procedimientos con que GenerarPdfAntiguo arma el PDF de una factura
-- (SP_ConsultarFacturaPDF) o de una nota crédito (SP_ConsultarDevolucionPDF) por sus seis claves, y unos datos de ejemplo.
DROP DATABASE IF EXISTS consolidadora;
CREATE DATABASE consolidadora CHARACTER SET utf8mb4;
USE consolidadora;

CREATE TABLE terceros (
    codidenfis VARCHAR(5),
    idtercero VARCHAR(20),
    dvter CHAR(1),
    razonsocial VARCHAR(200),
    direccion VARCHAR(200),
    telefono VARCHAR(30),
    localidad VARCHAR(100),
    codreg VARCHAR(5),
    PRIMARY KEY (codidenfis, idtercero)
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
    codsucursal VARCHAR(10),
    idtercero VARCHAR(20),
    codidenfister VARCHAR(5),
    numdoc VARCHAR(20),
    idcliente VARCHAR(20),
    codidenfiscli VARCHAR(5),
    fecha DATETIME,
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
CREATE PROCEDURE ConsultarDocumentoPDF(IN tipodoc CHAR(2), IN codsucursal VARCHAR(10), IN idtercero VARCHAR(20),
    IN codidenfister VARCHAR(5), IN numdoc VARCHAR(20), IN idcliente VARCHAR(20), IN codidenfiscli VARCHAR(5))
BEGIN
    DECLARE id INT;
    SELECT d.iddocumento INTO id FROM documentos d
    WHERE d.tipo = tipodoc AND d.codsucursal = codsucursal AND d.idtercero = idtercero AND d.codidenfister = codidenfister
      AND d.numdoc = numdoc AND d.idcliente = idcliente AND d.codidenfiscli = codidenfiscli;
    SELECT d.*, t.dvter, t.razonsocial, t.direccion, t.telefono, t.localidad, t.codreg, c.razonsocial AS cliente,
           l.descripcion, l.cantidad, l.valor
    FROM documentos d
    JOIN terceros t ON t.codidenfis = d.codidenfister AND t.idtercero = d.idtercero
    JOIN terceros c ON c.codidenfis = d.codidenfiscli AND c.idtercero = d.idcliente
    JOIN lineas l ON l.iddocumento = d.iddocumento
    WHERE d.iddocumento = id;
    SELECT r.* FROM responsabilidadesfiscales r JOIN documentos d ON r.idtercero = d.idtercero WHERE d.iddocumento = id;
    SELECT r.* FROM responsabilidadesfiscales r JOIN documentos d ON r.idtercero = d.idcliente WHERE d.iddocumento = id;
END//

CREATE PROCEDURE SP_ConsultarFacturaPDF(IN codsucursal VARCHAR(10), IN idtercero VARCHAR(20), IN codidenfister VARCHAR(5),
    IN numdoc VARCHAR(20), IN idcliente VARCHAR(20), IN codidenfiscli VARCHAR(5))
BEGIN
    CALL ConsultarDocumentoPDF('FV', codsucursal, idtercero, codidenfister, numdoc, idcliente, codidenfiscli);
END//

CREATE PROCEDURE SP_ConsultarDevolucionPDF(IN codsucursal VARCHAR(10), IN idtercero VARCHAR(20), IN codidenfister VARCHAR(5),
    IN numdoc VARCHAR(20), IN idcliente VARCHAR(20), IN codidenfiscli VARCHAR(5))
BEGIN
    CALL ConsultarDocumentoPDF('NC', codsucursal, idtercero, codidenfister, numdoc, idcliente, codidenfiscli);
END//
DELIMITER ;

INSERT INTO terceros VALUES
    ('31', '900123456', '7', 'Calvidor Pruebas S.A.S.', 'Calle 10 # 20-30, Edificio D''Amato', '6015550101', 'Bogotá D.C.', '48'),
    ('31', '800987654', '3', 'Distribuidora Andina Ltda.', 'Carrera 45 # 12-08', '6045550202', 'Medellín', '49'),
    ('13', '1020304050', '1', 'Cliente Ejemplo', 'Avenida 68 # 1-10', '3005550303', 'Cali', '49');

INSERT INTO responsabilidadesfiscales VALUES
    ('900123456', 'O-13', 'Gran contribuyente'),
    ('800987654', 'R-99-PN', 'No aplica - Otros'),
    ('1020304050', 'R-99-PN', 'No aplica - Otros');

INSERT INTO documentos VALUES
    (1, 'FV', '01', '900123456', '31', 'FV-1001', '1020304050', '13', '2024-03-01 09:00:00', 238000.00),
    (2, 'NC', '02', '800987654', '31', 'NC-0001', '1020304050', '13', '2024-03-05 11:15:00', 40000.00);

INSERT INTO lineas VALUES
    (1, 'Licencia anual', 2, 100000.00),
    (1, 'IVA 19%', 1, 38000.00),
    (2, 'Devolución parcial', 1, 40000.00);
