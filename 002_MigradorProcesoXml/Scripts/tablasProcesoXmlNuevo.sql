-- Tablas que 003 lee o actualiza antes de crear las suyas; ITEMS_SUBITEMS ya con IDN_ITEM, que
-- Estructura.CrearClavePrimaria indexa al chequear la tabla.
USE PROCESOXML_NUEVO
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

CREATE TABLE [dbo].[ITEMS_SUBITEMS] (
    [ID] int NOT NULL IDENTITY(1,1),
    [IDN_DESPACHO] nvarchar(200),
    [IDN_ITEM] nvarchar(20),
    [NRO_SUBITEM] nvarchar(200),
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
