-- Procedimientos: la versión de la base, el proceso de los estados y la migración de cada tabla desde PROCESOXML_VIEJO.
USE PROCESOXML_NUEVO
GO
CREATE PROCEDURE [dbo].[VersionBD] @Version Varchar(25) = '' Output As Set @Version='3.00' Select @Version as Version
GO
CREATE PROCEDURE [dbo].[sp_ProcesarDatosMovimientosEstados]
AS
UPDATE dbo.MovimientoEstadosDJAI SET ESTADODJAI = UPPER(LTRIM(RTRIM(ESTADODJAI_RAW))) WHERE ESTADODJAI IS NULL
GO
CREATE PROCEDURE [dbo].[sp_MigrarCARATULA_CARATULA]
AS
INSERT INTO dbo.CARATULA_CARATULA ([DESPACHO], [CUIT_DESPACHANTE], [CUIT_IMPO_EXPO], [NOMBRE_IMPO_EXPO], [HostNameUserName], [Estado], [FechaCarga])
SELECT [DESPACHO], [CUIT_DESPACHANTE], [CUIT_IMPO_EXPO], [NOMBRE_IMPO_EXPO], [HostNameUserName], [Estado], [FechaCarga] FROM PROCESOXML_VIEJO.dbo.CARATULA_CARATULA
GO
CREATE PROCEDURE [dbo].[sp_MigrarITEMS_ARTICULOS]
AS
INSERT INTO dbo.ITEMS_ARTICULOS ([IDN_DESPACHO], [NRO_ITEM], [FechaCarga])
SELECT [IDN_DESPACHO], [NRO_ITEM], [FechaCarga] FROM PROCESOXML_VIEJO.dbo.ITEMS_ARTICULOS
GO
CREATE PROCEDURE [dbo].[sp_MigrarSIMUP_CUIT]
AS
INSERT INTO dbo.SIMUP_CUIT ([CuitDespachante], [CuitImpoExpo], [NombreImpoExpo], [Despacho], [TimeStamp])
SELECT [CuitDespachante], [CuitImpoExpo], [NombreImpoExpo], [Despacho], [TimeStamp] FROM PROCESOXML_VIEJO.dbo.SIMUP_CUIT
GO
CREATE PROCEDURE [dbo].[sp_MigrarMovimientoEstadosDJAI]
AS
INSERT INTO dbo.MovimientoEstadosDJAI ([NROOFICIALIZACION], [ESTADODJAI_RAW], [ESTADODJAI], [CANAL], [FECHA], [MANIFIESTO], [IDARCHIVOORIGEN], [cuitimpoexpo], [cuitdespadu], [fechaoficializado])
SELECT [NROOFICIALIZACION], [ESTADODJAI_RAW], [ESTADODJAI], [CANAL], [FECHA], [MANIFIESTO], [IDARCHIVOORIGEN], [cuitimpoexpo], [cuitdespadu], [fechaoficializado] FROM PROCESOXML_VIEJO.dbo.MovimientoEstadosDJAI
GO
CREATE PROCEDURE [dbo].[sp_MigrarMovimientoVencimientosDJAI]
AS
INSERT INTO dbo.MovimientoVencimientosDJAI ([NroOficializacion], [FECHAOFICIALIZADO], [FECHAVENCIMIENTO], [IdArchivoOrigen])
SELECT [NroOficializacion], [FECHAOFICIALIZADO], [FECHAVENCIMIENTO], [IdArchivoOrigen] FROM PROCESOXML_VIEJO.dbo.MovimientoVencimientosDJAI
GO
CREATE PROCEDURE [dbo].[sp_MigrarMovimientoTerceros]
AS
INSERT INTO dbo.MovimientoTerceros ([idDecla], [cuitImEx], [cuitDsp], [codEstado], [descEstado], [objAnulacion], [fOficializacion], [fvencimiento], [DeclaRectif], [FechaRectif], [codBloqueo], [descBloqueo], [codEstadoInt], [descEstadoInt], [fInterv], [mostrarMotivo], [descRech_part], [descRech], [entidadbloq], [FechaCarga], [ArchivoOrigen])
SELECT [idDecla], [cuitImEx], [cuitDsp], [codEstado], [descEstado], [objAnulacion], [fOficializacion], [fvencimiento], [DeclaRectif], [FechaRectif], [codBloqueo], [descBloqueo], [codEstadoInt], [descEstadoInt], [fInterv], [mostrarMotivo], [descRech_part], [descRech], [entidadbloq], [FechaCarga], [ArchivoOrigen] FROM PROCESOXML_VIEJO.dbo.MovimientoTerceros
GO
