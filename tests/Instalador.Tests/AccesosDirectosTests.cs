// Pruebas de los accesos directos: cuándo hay que escribirlos, qué es una instalación y cómo se quitan.
using System.IO;
using DalviTix.Accesos;
using Xunit;

namespace DalviTix.Instalador.Tests
{
    public class AccesosDirectosTests
    {
        /// <summary>
        /// Cases: no link means write it; a link whose target differs only in case and surrounding
        /// spaces is left alone; a link to another folder is rewritten; an existing link with an
        /// unknown target (null) is rewritten.
        /// </summary>
        [Theory]
        [InlineData(false, null, @"C:\DalviTix\DalviTix.App.exe", true)]
        [InlineData(true, @" c:\dalvitix\DALVITIX.APP.EXE ", @"C:\DalviTix\DalviTix.App.exe", false)]
        [InlineData(true, @"C:\Viejo\DalviTix.App.exe", @"C:\DalviTix\DalviTix.App.exe", true)]
        [InlineData(true, null, @"C:\DalviTix\DalviTix.App.exe", true)]
        public void HayQueEscribir_SoloSiFaltaOApuntaAOtroSitio(bool existe, string apuntaA, string programa, bool escribir)
            => Assert.Equal(escribir, AccesosDirectos.HayQueEscribir(existe, apuntaA, programa));

        [Fact]
        public void AsegurarMenuInicio_SoloEnUnaInstalacion()
        {
            var carpeta = Path.Combine(Path.GetTempPath(), "DalviTix-accesos-prueba");
            Directory.CreateDirectory(carpeta);
            try
            {
                // With only the program file, the folder is not an installation, and
                // AsegurarMenuInicio returns null for it even when given with a trailing slash.
                File.WriteAllText(Path.Combine(carpeta, AccesosDirectos.NombreDelPrograma), "");
                Assert.False(AccesosDirectos.EsUnaInstalacion(carpeta));
                Assert.Null(AccesosDirectos.AsegurarMenuInicio(carpeta + "/"));

                // Adding the service file is what makes the folder count as an installation.
                File.WriteAllText(Path.Combine(carpeta, AccesosDirectos.NombreDelServicio), "");
                Assert.True(AccesosDirectos.EsUnaInstalacion(carpeta));
                // Falta el acceso: se intenta escribir, y aquí no hay COM que lo haga.
                var programa = Path.Combine(carpeta, AccesosDirectos.NombreDelPrograma);
                Assert.Throws<IOException>(() => AccesosDirectos.Asegurar(Path.Combine(carpeta, "Menu", "DalviTix.lnk"), programa));
                // When the target program does not exist, Asegurar returns false without trying to
                // write.
                Assert.False(AccesosDirectos.Asegurar(Path.Combine(carpeta, "x.lnk"), Path.Combine(carpeta, "no-esta.exe")));
            }
            finally { Directory.Delete(carpeta, true); }
        }

        [Fact]
        public void Quitar_BorraElAccesoSiExiste()
        {
            var acceso = Path.Combine(Path.GetTempPath(), "DalviTix-prueba.lnk");
            File.WriteAllText(acceso, "");
            // Quitar returns true only when it deleted the file; a second call finds nothing and
            // returns false.
            Assert.True(AccesosDirectos.Quitar(acceso));
            Assert.False(File.Exists(acceso));
            Assert.False(AccesosDirectos.Quitar(acceso));
        }
    }
}
