CREATE VIEW [dbo].[VistaMovimientosEstados]
AS
SELECT m.NROOFICIALIZACION, m.ESTADODJAI, m.CANAL, m.fechaoficializado, m.IDARCHIVOORIGEN
FROM dbo.MovimientoEstadosDJAI m
