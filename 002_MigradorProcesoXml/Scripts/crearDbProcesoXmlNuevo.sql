-- Crea la base nueva; CreadorDbProcesoXml la renombra PROCESOXML al final.
CREATE DATABASE PROCESOXML_NUEVO
GO
