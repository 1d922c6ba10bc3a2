/*
 * Calls the static readers of the 003 library directly on files written to a temporary folder,
 * with no database involved. Each test reads one good file and checks its records, then gives a
 * bad file and expects exactly System.Exception, since Assert.Throws does not accept subclasses.
 */
using System;
using System.IO;
using ProcesoRETCargador.Lectura;
using Xunit;

namespace ProcesoRET.Tests
{
    /// <summary>
    /// Los lectores de 003 que no usan la base de datos: un archivo bueno y uno que rechazan.
    /// </summary>
    public class LectoresTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes to its own fresh
        /// folder.
        /// </summary>
        private readonly string carpeta = Rutas.CarpetaNueva();

        private FileInfo Archivo(string Nombre, params string[] Lineas)
        {
            return new FileInfo(Rutas.ArchivoNuevo(carpeta, Nombre, Lineas));
        }

        [Fact]
        public void ArchivoEstadoLeeCadaLineaYRechazaLaIncompleta()
        {
            ArchivoEstado estado = ArchivoEstado.LeerArchivoEstado(Archivo("1.ESTADO",
                "21001IC04000123K\tOFIC\tR\t01/02/2021\tM1\t20111111112\t20222222223\t01/02/2021",
                "21001IC04000124L\tCANC\tV\t03/02/2021\tM2\t20111111112\t20222222223\t03/02/2021"));
            Assert.Equal(2, estado.Registros.Count);
            // Each record is the line split on tabs; index 1 of the second line is "CANC".
            Assert.Equal("CANC", estado.Registros[1][1]);

            // A line with only three fields makes the whole file fail.
            Assert.Throws<Exception>(() => ArchivoEstado.LeerArchivoEstado(Archivo("2.ESTADO",
                "21001IC04000123K\tOFIC\tR\t01/02/2021\tM1\t20111111112\t20222222223\t01/02/2021",
                "21001IC04000124L\tCANC\tV")));
        }

        [Fact]
        public void ArchivoVencimientoLeeCadaLineaYRechazaLaSinVencimiento()
        {
            // The second line has an empty first date and is still accepted; the next check
            // rejects a blank last field.
            ArchivoVencimiento vencimiento = ArchivoVencimiento.LeerArchivoVencimiento(Archivo("1.VENCIMIENTO",
                "21001IC04000123K\t01/02/2021\t01/08/2021",
                "21001IC04000124L\t\t03/08/2021"));
            Assert.Equal(2, vencimiento.Registros.Count);
            Assert.Equal("03/08/2021", vencimiento.Registros[1][2]);

            Assert.Throws<Exception>(() => ArchivoVencimiento.LeerArchivoVencimiento(Archivo("2.VENCIMIENTO",
                "21001IC04000123K\t01/02/2021\t ")));
        }

        [Fact]
        public void ArchivoTercerosLeeCadaLineaYRechazaLaCorta()
        {
            string linea = string.Join("\t", new[] { "D1", "20111111112", "20222222223", "E1", "Estado", "", "01/02/2021", "01/08/2021", "", "", "B1", "Bloqueo", "EI", "Interno", "02/02/2021", "S", "parcial", "rechazo", "AFIP" });
            ArchivoTerceros terceros = ArchivoTerceros.LeerArchivoTerceros(Archivo("1.TERCEROS", linea, linea.Replace("D1", "D2")));
            Assert.Equal(2, terceros.Registros.Count);
            // All 19 fields are kept, including the empty ones.
            Assert.Equal(19, terceros.Registros[0].Length);
            Assert.Equal("D2", terceros.Registros[1][0]);

            // A line with only three fields is rejected.
            Assert.Throws<Exception>(() => ArchivoTerceros.LeerArchivoTerceros(Archivo("2.TERCEROS", "D1\t20111111112\t20222222223")));
        }

        [Fact]
        public void ArchivoSimupLeeLosCuitYElNombreYRechazaUnCuitQueNoEsNumero()
        {
            // A fourth line ("sobra") is read past without error.
            ArchivoSIMUP simup = ArchivoSIMUP.LeerSIMUP(Rutas.ArchivoNuevo(carpeta, "21001IC04000123K.SIMUP", "20111111112", "30222222223", "O'Brien SA", "sobra"));
            Assert.Equal("20111111112", simup.CuitDespachante);
            Assert.Equal("30222222223", simup.CuitImpoExpo);
            // The apostrophe in the name is replaced with a backtick.
            Assert.Equal("O`Brien SA", simup.NombreImpoExpo);

            // A CUIT with dashes is rejected, and the message names the field "Cuit Impo Expo".
            Exception error = Assert.Throws<Exception>(() => ArchivoSIMUP.LeerSIMUP(Rutas.ArchivoNuevo(carpeta, "21001IC04000124L.SIMUP", "20111111112", "30-22222222-3", "Nombre")));
            Assert.Contains("Cuit Impo Expo", error.Message);
        }
    }
}
