// Pruebas de la desinstalación: qué cuenta como instalado, la baja en el portal (contestada aquí por
// baja-resultado.txt, como lo haría el programa), la identidad y la entrada del MSI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DalviTix.Instalador;
using Xunit;

namespace DalviTix.Instalador.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test starts
    /// without the machine data folder.
    /// </summary>
    public class DesinstalacionTests : IDisposable
    {
        /// <summary>
        /// The machine-wide data folder under CommonApplicationData; InstalacionTests uses it too.
        /// </summary>
        internal static readonly string CarpetaDelEquipo =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviTix");

        /// <summary>Un equipo con identidad; si se da <paramref name="respuesta"/>, un hilo hace de programa y
        /// contesta al aviso de baja.</summary>
        private static void PrepararEquipo(string respuesta)
        {
            Directory.CreateDirectory(CarpetaDelEquipo);
            File.WriteAllText(Path.Combine(CarpetaDelEquipo, "host-id.txt"), "730793362");
            if (respuesta == null) return;
            // Polls for the request flag every 100 ms, up to 100 times (about 10 s), and writes
            // the answer only if the flag appeared. As a background thread, it never keeps the
            // test process alive.
            var programa = new Thread(() =>
            {
                var aviso = Path.Combine(CarpetaDelEquipo, "baja-request.flag");
                for (var i = 0; i < 100 && !File.Exists(aviso); i++) Thread.Sleep(100);
                if (File.Exists(aviso)) File.WriteAllText(Path.Combine(CarpetaDelEquipo, "baja-resultado.txt"), respuesta);
            }) { IsBackground = true };
            programa.Start();
        }

        public void Dispose()
        {
            if (Directory.Exists(CarpetaDelEquipo)) Directory.Delete(CarpetaDelEquipo, true);
        }

        private static Desinstalacion.Resultado Quitar(Desinstalacion.Opciones o, List<string> pasos)
        {
            // Creates the log folder first so the run can write its log.
            Directory.CreateDirectory(Path.GetDirectoryName(Desinstalacion.RutaDelRegistro));
            var d = new Desinstalacion();
            // Each event becomes a "Paso Estado detalle" string, the form the tests look for.
            d.Cambio += (p, e, detalle) => pasos.Add(p + " " + e + " " + detalle);
            return d.Ejecutar(o);
        }

        [Fact]
        public void HayAlgoQueQuitar_SoloConAlgunRastro()
        {
            // On a clean machine, where Dispose removed the folder, there is nothing to remove;
            // the host-id file alone counts as a trace.
            Assert.False(Desinstalacion.HayAlgoQueQuitar());
            PrepararEquipo(null);
            Assert.True(Desinstalacion.HayAlgoQueQuitar());
        }

        [Fact]
        public void Ejecutar_ConBajaEnElPortal_BorraLaIdentidad()
        {
            // An "ok" answer: the removal succeeds with no notices, the whole data folder is
            // deleted, and the last step reported is Red.
            PrepararEquipo("ok");
            var pasos = new List<string>();
            var r = Quitar(new Desinstalacion.Opciones(), pasos);

            Assert.True(r.Ok, r.Error);
            Assert.Empty(r.Avisos);
            Assert.Contains("Portal Hecho Ya no aparece en el portal.", pasos);
            Assert.Contains("Datos Hecho Si se vuelve a instalar, nacerá como un equipo nuevo.", pasos);
            Assert.Equal("Red Hecho No se toca.", pasos[pasos.Count - 1]);
            Assert.False(Directory.Exists(CarpetaDelEquipo));
            Assert.False(Desinstalacion.HayAlgoQueQuitar());
            Assert.Contains("portal: ok", File.ReadAllText(r.Registro));
        }

        [Fact]
        public void Ejecutar_SinConexionConElPortal_TerminaConAviso()
        {
            // A "sin-conexion" answer does not fail the removal. Ok stays true, and a single
            // notice says how to remove the machine by hand.
            PrepararEquipo("sin-conexion");
            var pasos = new List<string>();
            var r = Quitar(new Desinstalacion.Opciones(), pasos);

            Assert.True(r.Ok, r.Error);
            Assert.Equal("No se pudo quitar del portal (el equipo no tiene conexión con el servidor). "
                + "Quítalo desde el portal: Equipos → abre el equipo → Eliminar.", Assert.Single(r.Avisos));
            Assert.Contains("Portal Aviso No se pudo: el equipo no tiene conexión con el servidor.", pasos);
        }

        [Fact]
        public void Ejecutar_ConservandoLaIdentidad_NoPideLaBajaNiBorraDatos()
        {
            // No answering thread here: with BorrarIdentidad false no request is made, and the ID
            // is still readable afterwards.
            PrepararEquipo(null);
            var pasos = new List<string>();
            var r = Quitar(new Desinstalacion.Opciones { BorrarIdentidad = false }, pasos);

            Assert.True(r.Ok, r.Error);
            Assert.Contains("Portal Hecho Se queda en el portal, como pediste.", pasos);
            Assert.Contains("Datos Hecho Se conservan: al reinstalar vuelve con el mismo ID.", pasos);
            Assert.Equal("730793362", Instalacion.IdDelEquipo());
        }

        /// <summary>
        /// Known answers map to fixed reasons. Any answer starting with "Error:" becomes the
        /// generic communication failure, and anything else passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData("sin-respuesta", "DalviTix no estaba en marcha en este equipo, o es una versión anterior")]
        [InlineData("respaldo", "el equipo está conectado al servidor de respaldo")]
        [InlineData("sin-panel", "ese servidor no tiene portal")]
        [InlineData("sin-firma", "el servidor no reconoció al equipo")]
        [InlineData("espera", "ya se pidió varias veces; espera una hora")]
        [InlineData("Error: disco lleno", "falló la comunicación con el servidor")]
        [InlineData("otra cosa", "otra cosa")]
        public void MotivoDeLaBaja(string como, string motivo)
            => Assert.Equal(motivo, Desinstalacion.MotivoDeLaBaja(como));

        /// <summary>
        /// The name matches in any case, but the Windows Installer value must be the integer 1, so
        /// 0 and the string "1" are both rejected.
        /// </summary>
        [Theory]
        [InlineData("DalviTix Host", 1, true)]
        [InlineData("dalvitix host", 1, true)]
        [InlineData("DalviTix Host", 0, false)]
        [InlineData("DalviTix Host", "1", false)]
        [InlineData("DalviTix", 1, false)]
        [InlineData(null, 1, false)]
        public void EsElPaquete_PorNombreYWindowsInstaller(string nombre, object deWindowsInstaller, bool es)
            => Assert.Equal(es, Desinstalacion.EsElPaquete(nombre, deWindowsInstaller));
    }
}
