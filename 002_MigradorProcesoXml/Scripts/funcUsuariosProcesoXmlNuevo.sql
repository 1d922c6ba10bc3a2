-- Funciones de usuario: las vistas y los procedimientos de esta versión no usan ninguna.
USE PROCESOXML_NUEVO
GO
