// Pruebas de la instalación contra el servidor de pruebas de stubs/: la comprobación del código, la
// descarga, la respuesta del servidor, los reintentos de msiexec, la vinculación y el registro de fallos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalviTix.Pruebas;
using Microsoft.Win32;
using Xunit;

namespace DalviTix.Instalador.Tests
{
    /// <summary>
    /// These tests share the DALVITIX_SERVIDOR variable, the machine data and install folders and a
    /// registry key, and they clean these up themselves. They rely on the assembly running tests
    /// one at a time.
    /// </summary>
    public class InstalacionTests
    {
        /// <summary>Arranca el servidor de pruebas en un puerto libre, apunta el instalador a él, y hace la prueba.</summary>
        private static async Task ConServidor(Func<Task> prueba, byte[] paquete = null)
        {
            // The test server answers from altas.txt beside the test binaries, and the optional
            // bytes replace the package it serves. The variable is cleared in finally, so later
            // tests, such as the one without a server, start from a clean setting.
            using var servidor = new ServidorDeAltas(PuertoLibre(), Path.Combine(AppContext.BaseDirectory, "altas.txt"), paquete);
            Environment.SetEnvironmentVariable("DALVITIX_SERVIDOR", servidor.Direccion);
            try { await prueba(); }
            finally { Environment.SetEnvironmentVariable("DALVITIX_SERVIDOR", null); }
        }

        private static int PuertoLibre()
        {
            // Port 0 lets the system pick a free port, which is read back and released so the
            // server can bind it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            return puerto;
        }

        [Fact]
        public Task ComprobarCodigo_ContraElServidor() => ConServidor(async () =>
        {
            // Lowercase with spaces still comes back valid, with the client's name.
            var valido = await Instalacion.ComprobarCodigoAsync("7m42 9kqt 3mva", CancellationToken.None);
            Assert.True(valido.Valido);
            Assert.Equal("Ferretería López", valido.Nombre);

            var malo = await Instalacion.ComprobarCodigoAsync("ZZZZ-ZZZZ-ZZZZ", CancellationToken.None);
            Assert.False(malo.Valido);

            // With a machine ID, given here with hyphens, the answer also says whose machine it
            // is, and the name keeps its inner quotes.
            var deOtro = await Instalacion.ComprobarCodigoAsync("4HXR-8PQD-2WNE", CancellationToken.None, "730-793-362");
            Assert.Equal("otro", deOtro.Equipo);
            Assert.Equal("Talleres \"El Ruiz\"", deOtro.Nombre);
        });

        [Fact]
        public async Task ComprobarCodigo_SinServidor_NoSabeNada()
        {
            // Points at a free port that nothing listens on: the check finishes with no verdict
            // instead of throwing.
            Environment.SetEnvironmentVariable("DALVITIX_SERVIDOR", "http://127.0.0.1:" + PuertoLibre());
            try
            {
                var c = await Instalacion.ComprobarCodigoAsync("7M42-9KQT-3MVA", CancellationToken.None);
                Assert.Null(c.Valido);
                Assert.Equal("", c.Nombre);
            }
            finally { Environment.SetEnvironmentVariable("DALVITIX_SERVIDOR", null); }
        }

        [Fact]
        public void LeerRespuesta_LeeValidoEquipoYNombre()
        {
            var r = new Comprobacion();
            Instalacion.LeerRespuesta("{\"valido\": TRUE, \"equipo\":\"tuyo\", \"nombre\":\"Mu\\u00f1oz\\nS.L. \\\"2\\\"\"}", r);
            Assert.True(r.Valido);
            Assert.Equal("tuyo", r.Equipo);
            Assert.Equal("Muñoz S.L. \"2\"", r.Nombre);

            var desconocido = new Comprobacion();
            // An unknown equipo value such as "raro" is read as empty, while valido is still read.
            Instalacion.LeerRespuesta("{\"valido\":false,\"equipo\":\"raro\"}", desconocido);
            Assert.False(desconocido.Valido);
            Assert.Equal("", desconocido.Equipo);

            var sinValido = new Comprobacion();
            // A page that is not JSON leaves Valido null, the same no-verdict state as an
            // unreachable server.
            Instalacion.LeerRespuesta("<html>portal</html>", sinValido);
            Assert.Null(sinValido.Valido);
        }

        /// <summary>Instala y devuelve el resultado con cada aviso de Cambio.</summary>
        private static async Task<Resultado> Instalar(Opciones o, List<(Paso, EstadoDePaso, string, double)> avisos,
            CancellationToken ct = default)
        {
            var instalacion = new Instalacion();
            // Cambio fires from other threads, so each addition to the list takes a lock.
            instalacion.Cambio += (p, e, d, a) => { lock (avisos) avisos.Add((p, e, d, a)); };
            return await instalacion.EjecutarAsync(o, ct);
        }

        [Fact]
        public Task Instalar_DescargaConAvance_YSinMsiexecFallaAlInstalar() => ConServidor(async () =>
        {
            var avisos = new List<(Paso, EstadoDePaso, string, double)>();
            // Default options: the package comes from the test server and is 1 MB long.
            var r = await Instalar(new Opciones(), avisos);

            // Progress events carry a fraction above 0 and at most 1 with an "N de 1 MB" detail,
            // and the finished download reports exactly 1.0.
            Assert.Contains(avisos, a => a.Item1 == Paso.Descargar && a.Item2 == EstadoDePaso.EnCurso && a.Item4 > 0 && a.Item4 <= 1 && a.Item3.EndsWith(" de 1 MB"));
            Assert.Contains((Paso.Descargar, EstadoDePaso.Hecho, "1 MB", 1.0), avisos);
            // Aquí no hay msiexec: falla el paso Instalar, y el detalle queda anotado.
            Assert.Contains(avisos, a => a.Item1 == Paso.Instalar && a.Item2 == EstadoDePaso.Fallo);
            // Without msiexec the install step fails, and the result points to the detail log.
            Assert.False(r.Instalado);
            Assert.Equal("No se pudo terminar la instalación en este equipo.", r.Error);
            Assert.Equal(Instalacion.RutaDelDetalle, r.Registro);
        });

        [Fact]
        public Task Instalar_LoDescargadoNoEsUnMsi_DiceElMotivo() => ConServidor(async () =>
        {
            var avisos = new List<(Paso, EstadoDePaso, string, double)>();
            var r = await Instalar(new Opciones(), avisos);

            // Serving an HTML page instead of a package fails the download with an empty detail
            // and -1, the same event that makes the window choose its offline page.
            Assert.Contains((Paso.Descargar, EstadoDePaso.Fallo, "", -1.0), avisos);
            Assert.StartsWith("No se pudo descargar DalviTix.", r.Error);
            Assert.Contains("(Lo que se descargó no es el instalador", r.Error);
        }, Encoding.UTF8.GetBytes("<html>Inicia sesión para navegar</html>"));

        [Fact]
        public async Task Instalar_ConElMsiIndicado_NoDescarga_YCancelarAntesDeInstalar()
        {
            // An existing temporary file serves as the local package, and the token is cancelled
            // before the run begins.
            var msi = Path.GetTempFileName();
            using var cancelar = new CancellationTokenSource();
            cancelar.Cancel();
            var avisos = new List<(Paso, EstadoDePaso, string, double)>();
            var r = await Instalar(new Opciones { MsiLocal = msi }, avisos, cancelar.Token);

            // A local package skips the download and reports it done at 1.0. The cancellation is
            // seen before installing, and the last event reports Descargar as failed with
            // "Cancelado".
            Assert.Contains((Paso.Descargar, EstadoDePaso.Hecho, "Se usa el paquete indicado", 1.0), avisos);
            Assert.True(r.Cancelado);
            Assert.Equal((Paso.Descargar, EstadoDePaso.Fallo, "Cancelado", -1.0), avisos[avisos.Count - 1]);
            Assert.True(File.Exists(msi));    // el paquete indicado no se borra
            File.Delete(msi);
        }

        /// <summary>
        /// Only exit code 1618 waits, and only while the attempt number is 12 or less; any other
        /// code, including 0, never waits.
        /// </summary>
        [Theory]
        [InlineData(1618, 1, true)]
        [InlineData(1618, 12, true)]
        [InlineData(1618, 13, false)]
        [InlineData(1625, 1, false)]
        [InlineData(0, 1, false)]
        public void EsperaPorOtraInstalacion_SoloCon1618YIntentosQueQuedan(int salida, int intento, bool espera)
            => Assert.Equal(espera, Instalacion.EsperaPorOtraInstalacion(salida, intento));

        /// <summary>Deja algo instalado: una DalviTix.App.dll con versión en la carpeta de instalación.</summary>
        private static void PonerAlgoInstalado()
        {
            Directory.CreateDirectory(Instalacion.CarpetaDeInstalacion);
            // Copies the test assembly itself under the program's DLL name, so VersionInstalada
            // finds a versioned DLL to read. Overwriting lets the test run again.
            File.Copy(typeof(Instalacion).Assembly.Location, Path.Combine(Instalacion.CarpetaDeInstalacion, "DalviTix.App.dll"), true);
        }

        [Fact]
        public void TocaVincular_ConAlgoInstaladoYCodigoCompleto_SalvoParaCliente()
        {
            Assert.False(Instalacion.TocaVincular("7M42-9KQT-3MVA", ""));    // nada instalado
            PonerAlgoInstalado();
            try
            {
                Assert.NotNull(Instalacion.VersionInstalada());
                // Something installed plus a complete code means linking; an incomplete code or
                // the Cliente profile does not.
                Assert.True(Instalacion.TocaVincular("7M42-9KQT-3MVA", ""));
                Assert.False(Instalacion.TocaVincular("7M42-9KQT", ""));
                Assert.False(Instalacion.TocaVincular("7M42-9KQT-3MVA", "Cliente"));
            }
            finally { Directory.Delete(Instalacion.CarpetaDeInstalacion, true); }
        }

        private static readonly string CarpetaDelEquipo = DesinstalacionTests.CarpetaDelEquipo;

        /// <summary>Vincula como la ventana; el servicio, que aquí no hay, se hace presente en su registro.
        /// Sin servicio espera su minuto entero antes de mirar el registro. Un código que el servidor no
        /// reconoce queda guardado, pero no se da por bueno.</summary>
        [Theory]
        [InlineData("7m42 9kqt 3mva", true, "El servidor lo confirmó")]
        [InlineData("ZZZZ-ZZZZ-ZZZZ", false, "El servidor dice que el código no es válido")]
        public Task Vincular_ElServidorConfirmaQueEsTuyoONoReconoceElCodigo(string codigo, bool vinculado, string ultimo) => ConServidor(async () =>
        {
            // Sets up an installed program, a stored nine-digit ID, and the host log folder under
            // the Windows Temp folder.
            PonerAlgoInstalado();
            Directory.CreateDirectory(CarpetaDelEquipo);
            File.WriteAllText(Path.Combine(CarpetaDelEquipo, "host-id.txt"), "730793362");
            var registroDelHost = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "crd-host.log");
            Directory.CreateDirectory(Path.GetDirectoryName(registroDelHost));
            // Opened in the 64-bit view so the test reads and deletes the same key whatever the
            // bitness of the test process.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            try
            {
                var avisos = new List<(Paso, EstadoDePaso, string, double)>();
                var instalacion = new Instalacion();
                instalacion.Cambio += (p, e, d, a) =>
                {
                    lock (avisos) avisos.Add((p, e, d, a));
                    // When the Conectar step starts, the handler appends the online line for ID
                    // 730793362 that linking looks for in the host log.
                    if (p == Paso.Conectar && e == EstadoDePaso.EnCurso) File.AppendAllText(registroDelHost, "En línea como 730793362\r\n");
                };
                // The code is passed as typed; the registry check below shows that linking stores
                // it formatted.
                var r = await instalacion.VincularAsync(new Opciones { Codigo = codigo });

                Assert.True(r.Instalado);
                Assert.Equal(vinculado, r.Vinculado);
                // A confirmed link has no error. An unrecognized code is still saved, formatted,
                // in the CodigoAlta value, but it comes back with an error and a final Aviso.
                Assert.Equal(vinculado, r.Error.Length == 0);
                using (var clave = hklm.OpenSubKey("SOFTWARE\\DalviTix")) Assert.Equal(CodigoDeAlta.Formatear(codigo), clave?.GetValue("CodigoAlta"));
                Assert.Equal((Paso.Conectar, vinculado ? EstadoDePaso.Hecho : EstadoDePaso.Aviso, ultimo, -1.0), avisos[avisos.Count - 1]);
            }
            finally
            {
                Directory.Delete(Instalacion.CarpetaDeInstalacion, true);
                Directory.Delete(CarpetaDelEquipo, true);
                File.Delete(registroDelHost);
                // False: no exception is thrown if the key was never created.
                hklm.DeleteSubKeyTree("SOFTWARE\\DalviTix", false);
            }
        });

        [Fact]
        public void IdDelEquipo_SoloConNueveDigitos()
        {
            Directory.CreateDirectory(CarpetaDelEquipo);
            try
            {
                // The hyphens and the line break are stripped, leaving nine digits; ten digits
                // give an empty string.
                File.WriteAllText(Path.Combine(CarpetaDelEquipo, "host-id.txt"), "730-793-362\r\n");
                Assert.Equal("730793362", Instalacion.IdDelEquipo());
                File.WriteAllText(Path.Combine(CarpetaDelEquipo, "host-id.txt"), "7307933620");
                Assert.Equal("", Instalacion.IdDelEquipo());
            }
            finally { Directory.Delete(CarpetaDelEquipo, true); }
        }

        [Fact]
        public void AnotarDetalle_ApuntaElFalloYElRegistro()
        {
            // Starts with an unrelated log path to show that AnotarDetalle replaces it with
            // RutaDelDetalle.
            var r = new Resultado { Registro = "/no/existe.log" };
            Instalacion.AnotarDetalle(r, "probar el detalle", new InvalidOperationException("motivo de prueba"));

            Assert.Equal(Instalacion.RutaDelDetalle, r.Registro);
            var texto = File.ReadAllText(Instalacion.RutaDelDetalle);
            Assert.Contains("No se pudo probar el detalle", texto);
            Assert.Contains("motivo de prueba", texto);
            // The detail also records the installed .NET Framework release in words, taken from
            // Requisitos.
            Assert.Contains(".NET Framework: " + Requisitos.NetEnPalabras(Requisitos.NetRelease()), texto);
        }
    }
}
