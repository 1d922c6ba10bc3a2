-- Sustituto de SQL Server: la base PROCESOXML de la versión anterior (VersionBD 2.00), con unas
-- filas en cada tabla, para probar 002 desde su comienzo. ServidorSql la crea al empezar.
CREATE DATABASE PROCESOXML
GO
USE PROCESOXML
GO
CREATE TABLE [dbo].[CARATULA_CARATULA] (
    [ID] int NOT NULL IDENTITY(1,1),
    [DESPACHO] nvarchar(200),
    [CUIT_DESPACHANTE] nvarchar(200),
    [CUIT_IMPO_EXPO] nvarchar(200),
    [NOMBRE_IMPO_EXPO] nvarchar(200),
    [HostNameUserName] nvarchar(200),
    [Estado] nvarchar(200),
    [FechaCarga] datetime
);

CREATE TABLE [dbo].[ITEMS_ARTICULOS] (
    [ID] int NOT NULL IDENTITY(1,1),
    [IDN_DESPACHO] nvarchar(200),
    [NRO_ITEM] nvarchar(200),
    [FechaCarga] datetime
);

CREATE TABLE [dbo].[SIMUP_CUIT] (
    [ID] int NOT NULL IDENTITY(1,1),
    [CuitDespachante] nvarchar(200),
    [CuitImpoExpo] nvarchar(200),
    [NombreImpoExpo] nvarchar(200),
    [Despacho] nvarchar(200),
    [TimeStamp] nvarchar(200)
);

CREATE TABLE [dbo].[MovimientoEstadosDJAI] (
    [ID] int NOT NULL IDENTITY(1,1),
    [NROOFICIALIZACION] nvarchar(200),
    [ESTADODJAI_RAW] nvarchar(200),
    [ESTADODJAI] nvarchar(200),
    [CANAL] nvarchar(200),
    [FECHA] nvarchar(200),
    [MANIFIESTO] nvarchar(200),
    [IDARCHIVOORIGEN] nvarchar(200),
    [cuitimpoexpo] nvarchar(200),
    [cuitdespadu] nvarchar(200),
    [fechaoficializado] nvarchar(200)
);

CREATE TABLE [dbo].[MovimientoVencimientosDJAI] (
    [ID] int NOT NULL IDENTITY(1,1),
    [NroOficializacion] nvarchar(200),
    [FECHAOFICIALIZADO] nvarchar(200),
    [FECHAVENCIMIENTO] nvarchar(200),
    [IdArchivoOrigen] nvarchar(200)
);

CREATE TABLE [dbo].[MovimientoTerceros] (
    [ID] int NOT NULL IDENTITY(1,1),
    [idDecla] nvarchar(200),
    [cuitImEx] nvarchar(200),
    [cuitDsp] nvarchar(200),
    [codEstado] nvarchar(200),
    [descEstado] nvarchar(200),
    [objAnulacion] nvarchar(200),
    [fOficializacion] nvarchar(200),
    [fvencimiento] nvarchar(200),
    [DeclaRectif] nvarchar(200),
    [FechaRectif] nvarchar(200),
    [codBloqueo] nvarchar(200),
    [descBloqueo] nvarchar(200),
    [codEstadoInt] nvarchar(200),
    [descEstadoInt] nvarchar(200),
    [fInterv] nvarchar(200),
    [mostrarMotivo] nvarchar(200),
    [descRech_part] nvarchar(200),
    [descRech] nvarchar(200),
    [entidadbloq] nvarchar(200),
    [FechaCarga] datetime,
    [ArchivoOrigen] nvarchar(200)
);
GO
INSERT INTO dbo.CARATULA_CARATULA (DESPACHO, CUIT_DESPACHANTE, CUIT_IMPO_EXPO, NOMBRE_IMPO_EXPO, Estado, FechaCarga)
VALUES ('19001IC04000001A', '20111111112', '30222222223', 'Importadora Uno SA', 'Completo', '2019-05-02T10:00:00');
INSERT INTO dbo.CARATULA_CARATULA (DESPACHO, CUIT_DESPACHANTE, CUIT_IMPO_EXPO, NOMBRE_IMPO_EXPO, Estado, FechaCarga)
VALUES ('19001EC01000002B', '20111111112', '30333333334', 'Exportadora Dos SA', NULL, '2019-06-03T11:30:00');
INSERT INTO dbo.ITEMS_ARTICULOS (IDN_DESPACHO, NRO_ITEM, FechaCarga) VALUES ('19001IC04000001A', '1', '2019-05-02T10:05:00');
INSERT INTO dbo.ITEMS_ARTICULOS (IDN_DESPACHO, NRO_ITEM, FechaCarga) VALUES ('19001IC04000001A', '2', '2019-05-02T10:05:00');
INSERT INTO dbo.SIMUP_CUIT (CuitDespachante, CuitImpoExpo, NombreImpoExpo, Despacho, [TimeStamp]) VALUES ('20111111112', '30222222223', 'Importadora Uno SA', '19001IC04000001A', '20190502100000');
INSERT INTO dbo.MovimientoEstadosDJAI (NROOFICIALIZACION, ESTADODJAI_RAW, ESTADODJAI, CANAL, FECHA, MANIFIESTO, IDARCHIVOORIGEN, cuitimpoexpo, cuitdespadu, fechaoficializado)
VALUES ('19001IC04000001A', ' ofic ', 'OFIC', 'R', '02/05/2019', 'M1', '100', '30222222223', '20111111112', '2019-05-02T09:00:00');
INSERT INTO dbo.MovimientoVencimientosDJAI (NroOficializacion, FECHAOFICIALIZADO, FECHAVENCIMIENTO, IdArchivoOrigen) VALUES ('19001IC04000001A', '20190502', '20191102', '200');
INSERT INTO dbo.MovimientoTerceros (idDecla, cuitImEx, cuitDsp, codEstado, descEstado, FechaCarga, ArchivoOrigen) VALUES ('D1', '30222222223', '20111111112', 'E1', 'Oficializada', '2019-05-02T10:00:00', '300.TERCEROS');
GO
CREATE PROCEDURE [dbo].[VersionBD] @Version Varchar(25) = '' Output As Set @Version='2.00' Select @Version as Version
GO
