using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DalviTix.Instalador {
    /// <summary>
    /// Instala la aplicación en este equipo. Baja el paquete o usa uno indicado, lo instala con msiexec,
    /// arranca el servicio y espera a que el equipo entre en línea. También puede limitarse a vincular un
    /// equipo ya instalado con su código de alta. No toca la interfaz: avisa de cada paso por
    /// <see cref="Cambio"/>.
    /// </summary>
    public sealed class Instalacion {

        /// <summary>Servidor del que baja la aplicación y el paquete de actualización.</summary>
        public const string Servidor = "https://descargas.proveedor.example";

        private static readonly HttpClient Http = CrearHttp();

        /// <summary>El servidor que manda la variable de entorno DALVITIX_SERVIDOR (por ejemplo, el de pruebas de
        /// stubs/), o nulo si no está puesta. Si está, ocupa el lugar de <see cref="Servidor"/> y de su respaldo.</summary>
        private static string? ServidorElegido =>
            Environment.GetEnvironmentVariable("DALVITIX_SERVIDOR") is { Length: > 0 } s ? s.TrimEnd('/') : null;

        /// <summary>Segunda dirección del mismo servidor, por si la primera no llega.</summary>
        private const string ServidorDeRespaldo = "https://descargas2.proveedor.example";

        private const string RutaDelPaquete = "/update/DalviTix.msi";
        private const string NombreDelServicio = "DalviTixSvc";

        /// <summary>Veces que se reintenta cuando Windows dice que tiene otra instalación en marcha (1618). Con
        /// <see cref="SegundosEntreEsperas"/> suman dos minutos.</summary>
        public const int EsperasPorOtraInstalacion = 12;
        public const int SegundosEntreEsperas = 10;

        /// <summary>Para seguir lo que va pasando: (paso, estado, detalle, avanceDescarga).</summary>
        public event Action<Paso, EstadoDePaso, string, double>? Cambio;

        /// <summary>Avisa del estado de un paso a quien siga <see cref="Cambio"/>.</summary>
        /// <param name="p">Paso.</param>
        /// <param name="e">Estado del paso.</param>
        /// <param name="detalle">Texto que acompaña al estado.</param>
        /// <param name="avance">Avance de la descarga entre 0 y 1, o -1 si no aplica.</param>
        private void Avisar(Paso p, EstadoDePaso e, string detalle = "", double avance = -1) => Cambio?.Invoke(p, e, detalle, avance);

        /// <summary>Carpeta en la que queda la aplicación.</summary>
        public static string CarpetaDeInstalacion => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalviTix");

        /// <summary>Carpeta de datos del equipo, común a todos los usuarios.</summary>
        private static string CarpetaDelEquipo => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviTix");

        /// <summary>Registro que escribe el servicio del equipo.</summary>
        private static string RegistroDelHost => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "crd-host.log");

        /// <summary>Versión de lo instalado o nulo si no hay nada.</summary>
        /// <returns>La versión de la aplicación.</returns>
        public static string? VersionInstalada()
        {
            try
            {
                var dll = System.IO.Path.Combine(CarpetaDeInstalacion, "DalviTix.App.dll");
                if (!File.Exists(dll)) return null;
                var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(dll);
                return $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}";
            }
            catch { return null; }
        }

        /// <summary>El número de este equipo, de nueve dígitos, o vacío si aún no tiene.</summary>
        /// <returns>El número de este equipo o vacío.</returns>
        public static string IdDelEquipo()
        {
            try
            {
                var ruta = System.IO.Path.Combine(CarpetaDelEquipo, "host-id.txt");
                if (!File.Exists(ruta)) return "";
                var id = new string(File.ReadAllText(ruta).Where(char.IsDigit).ToArray());
                return id.Length == 9 ? id : "";
            }
            catch { return ""; }
        }

        /// <summary>Si quien está usando el instalador es administrador.</summary>
        /// <returns>Si quien está usando el instalador es administrador.</returns>
        public static bool EsAdministrador()
        {
            try
            {
                using WindowsIdentity i = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(i).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
            
        }

        /// <summary>Donde se anota, con tiempos, lo que no se pudo hacer en esta instalación. Es el archivo que
        /// hay que mandar cuando algo sale mal. Queda en la carpeta temporal porque ahí siempre se puede
        /// escribir.</summary>
        public static string RutaDelDetalle => System.IO.Path.Combine(Path.GetTempPath(), "DalviTix-Instalar.log");

        /// <summary>
        /// Anota qué no se pudo hacer, con las versiones de Windows y de .NET Framework y la excepción. Si el
        /// resultado no tiene un registro que exista, pasa a apuntar a este.
        /// </summary>
        /// <param name="r">Resultado de la instalación, si lo hay.</param>
        /// <param name="que">Lo que no se pudo hacer.</param>
        /// <param name="e">La excepción.</param>
        internal static void AnotarDetalle(Resultado? r, string que, Exception? e)
        {
            try
            {
                var net = Requisitos.NetRelease();
                var ruta = RutaDelDetalle;
                File.AppendAllText(ruta,
                    $"{DateTime.Now:dd-MM-yyyy HH:mm:ss}  No se pudo {que}\r\n" +
                    $"  Windows: {Environment.OSVersion.VersionString} · .NET Framework: {Requisitos.NetEnPalabras(net)} ({net})\r\n" +
                    $"{e}\r\n\r\n",
                    System.Text.Encoding.UTF8);
                if (r != null && (r.Registro is null || !File.Exists(r.Registro)))
                    r.Registro = RutaDelDetalle;
            }
            catch { /* anotar no debe tumbar la instalación */ }
        }

        /// <summary>Cliente HTTP para la tarea de instalación y descarga.</summary>
        /// <returns>Cliente HTTP para la tarea de instalación y descarga.</returns>
        private static HttpClient CrearHttp()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var cliente = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd("DalviTix-Instalar");
            return cliente;
        }

        /// <summary>Comprueba el código en el servidor sin instalar nada, con ocho segundos de plazo. Si se da el
        /// equipo, el servidor dice además de quién es.</summary>
        /// <param name="codigo">Código de alta.</param>
        /// <param name="ct">Token de cancelación.</param>
        /// <param name="equipo">Número del equipo; sólo cuentan sus dígitos.</param>
        /// <returns>Lo que contestó el servidor; sin respuesta, una comprobación vacía.</returns>
        public static async Task<Comprobacion> ComprobarCodigoAsync(string codigo, CancellationToken ct, string equipo = "")
        {
            var r = new Comprobacion();
            var equipoLimpio = new string((equipo ?? "").Where(char.IsDigit).ToArray());
            try
            {
                using var acotado = CancellationTokenSource.CreateLinkedTokenSource(ct);
                acotado.CancelAfter(TimeSpan.FromSeconds(8));
                var cuerpo = "{\"codigo\":\"" + CodigoDeAlta.Formatear(codigo) + "\"" +
                             (equipoLimpio.Length > 0 ? ",\"equipo\":\"" + equipoLimpio + "\"" : "") + "}";
                using var content = new System.Net.Http.StringContent(cuerpo, System.Text.Encoding.UTF8, "application/json");
                using HttpResponseMessage resp = await Http.PostAsync((ServidorElegido ?? Servidor) + "/alta/comprobar", content,
                    acotado.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return r;
                LeerRespuesta(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), r);
            }
            catch { /* sin red o caído: el asistente no lo sabe y el sitio queda como estaba */ }
            return r;
        }

        /// <summary>Lee de la respuesta del servidor si el código es válido, de quién es el equipo y el nombre.</summary>
        /// <param name="json">Respuesta del servidor.</param>
        /// <param name="r">Donde se deja lo leído.</param>
        public static void LeerRespuesta(string json, Comprobacion r)
        {
            var valido = System.Text.RegularExpressions.Regex.Match(json ?? "", @"""valido""\s*:\s*(true|false)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!valido.Success) return;
            r.Valido = string.Equals(valido.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
            var equipo = System.Text.RegularExpressions.Regex.Match(json, @"""equipo""\s*:\s*""(nuevo|libre|tuyo|otro)""");
            if (equipo.Success) r.Equipo = equipo.Groups[1].Value;
            var nombre = System.Text.RegularExpressions.Regex.Match(json, @"""nombre""\s*:\s*""((?:[^""\\]|\\.)*)""");
            if (nombre.Success)
                r.Nombre = System.Text.RegularExpressions.Regex.Replace(nombre.Groups[1].Value, @"\\(u[0-9a-fA-F]{4}|.)",
                    m => { var v = m.Groups[1].Value; return v.Length == 5 ? ((char)Convert.ToInt32(v.Substring(1), 16)).ToString()
                                        : (v is "n" or "r" or "t" ? " " : v); }).Trim();
            
        }

        /// <summary>Si basta con vincular: ya hay algo instalado, el código está completo y el perfil no es
        /// "cliente".</summary>
        /// <param name="codigo">Código de alta.</param>
        /// <param name="perfil">Perfil del equipo.</param>
        /// <returns>Si basta con vincular.</returns>
        public static bool TocaVincular(string codigo, string perfil) =>
            VersionInstalada() != null && CodigoDeAlta.EstaCompleto(codigo ?? "") && !string.Equals(perfil, "cliente", StringComparison.OrdinalIgnoreCase);

        /// <summary>Con la aplicación ya instalada, guarda el código para el servicio y lo reinicia; después
        /// espera a que el equipo entre en línea y pregunta al servidor si quedó vinculado o si es de otro.
        /// </summary>
        /// <param name="o">Opciones de la instalación.</param>
        /// <returns>Cómo quedó el equipo.</returns>
        public async Task<Resultado> VincularAsync(Opciones o)
        {
            var r = new Resultado { Version = VersionInstalada() ?? "", Id = IdDelEquipo() };
            var codigo = CodigoDeAlta.Formatear(o.Codigo);
            Avisar(Paso.Descargar, EstadoDePaso.Hecho, r.Version.Length > 0 ? "Versión " + r.Version : "", 1);

            try
            {
                Avisar(Paso.Instalar, EstadoDePaso.EnCurso, "Guardando el código en este equipo…");
                EscribirCodigo(codigo);
                r.Instalado = true;
                Avisar(Paso.Instalar, EstadoDePaso.Hecho, "Guardado");
            }
            catch (Exception ex)
            {
                Avisar(Paso.Instalar, EstadoDePaso.Fallo);
                AnotarDetalle(r, "guardar el código", ex);
                r.Error = "No se pudo guardar el código en este equipo.";
                return r;
            }

            try
            {
                Avisar(Paso.Arrancar, EstadoDePaso.EnCurso, "Reiniciando el servicio…");
                var registroAntes = Largo(RegistroDelHost);
                var corriendo = await Task.Run(ReiniciarServicio).ConfigureAwait(false);
                Avisar(Paso.Arrancar, corriendo ? EstadoDePaso.Hecho : EstadoDePaso.Aviso,
                    corriendo ? "El servicio está corriendo" : "El servicio todavía no responde; arrancará solo con Windows");

                Avisar(Paso.Conectar, EstadoDePaso.EnCurso, "Esperando a que el equipo se presente con su código…");
                // Con el servicio corriendo se espera más a verlo en línea en su registro.
                var limite = DateTime.UtcNow + TimeSpan.FromSeconds(corriendo ? 150 : 20);
                while (DateTime.UtcNow < limite && !r.EnLinea)
                    if (ApareceEnElRegistro(registroAntes, "En línea como")) r.EnLinea = true;
                    else await Task.Delay(1000).ConfigureAwait(false);
                if (r.Id.Length == 0) r.Id = IdDelEquipo();

                // Confirmar en el servidor que el equipo quedó vinculado.
                for (var i = 0; r.EnLinea && r.Id.Length > 0 && i < 7 && !r.Vinculado && !r.DeOtro; i++)
                {
                    await Task.Delay(i == 0 ? 2000 : 4000).ConfigureAwait(false);
                    var c = await ComprobarCodigoAsync(codigo, CancellationToken.None, r.Id).ConfigureAwait(false);
                    if (c.Equipo == "tuyo") r.Vinculado = true;
                    else if (c.Equipo == "otro") r.DeOtro = true;
                    else if (c.Valido == false)       // código no válido
                    {
                        r.Error = "El servidor dice que el código " + codigo + " no es válido. Revisa que esté bien escrito o pide uno nuevo en el portal.";
                        break;
                    }
                }

                Avisar(Paso.Conectar, r.Vinculado ? EstadoDePaso.Hecho : EstadoDePaso.Aviso,
                    r.Vinculado ? "El servidor lo confirmó" : r.DeOtro ? "El equipo ya era de otra persona" :
                    r.Error.Length > 0 ? "El servidor dice que el código no es válido" :
                    r.EnLinea ? "En línea; el servidor todavía no lo confirma" : "Todavía no contesta el servidor; se conectará solo");
            }
            catch { Avisar(Paso.Conectar, EstadoDePaso.Aviso, "No se pudo comprobar; el código quedó guardado"); }
            return r;
        }

        /// <summary>Guarda el código de alta en el registro del equipo, donde lo lee el servicio.</summary>
        /// <param name="codigo">Código de alta.</param>
        private static void EscribirCodigo(string codigo)
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var clave = hklm.CreateSubKey("SOFTWARE\\DalviTix")!;
            clave.SetValue("CodigoAlta", codigo, RegistryValueKind.String);
        }

        /// <summary>Para el servicio y espera a que vuelva a estar corriendo.</summary>
        private static bool ReiniciarServicio()
        {
            try
            {
                using var s = new ServiceController(NombreDelServicio);
                if (s.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)) s.Stop();
                s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
            }
            catch { /* no está registrado o no se pudo parar */ }
            return EsperarServicio(TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// Instala la aplicación: usa el paquete indicado si existe o lo baja del servidor, lo instala con
        /// msiexec (reintentando mientras Windows tenga otra instalación en marcha), arranca el servicio y
        /// espera a que el equipo tenga su número y entre en línea.
        /// </summary>
        /// <param name="o">Opciones de la instalación.</param>
        /// <param name="ct">Token de cancelación.</param>
        /// <returns>Cómo quedó la instalación.</returns>
        public async Task<Resultado> EjecutarAsync(Opciones o, CancellationToken ct)
        {
            var r = new Resultado();
            var trabajo = Path.Combine(Path.GetTempPath(), "DalviTix-instalar");
            var msi = ""; var descargado = false;
            // El paso que está en curso cuando algo se rompe, para marcar como fallido sólo ese y no los que
            // nunca llegaron a empezar.
            var enCurso = Paso.Descargar;

            try
            {
                Directory.CreateDirectory(trabajo);

                Avisar(Paso.Descargar, EstadoDePaso.EnCurso, "Conectando…", 0);
                if (!string.IsNullOrEmpty(o.MsiLocal) && File.Exists(o.MsiLocal))
                {
                    msi = o.MsiLocal;
                    Avisar(Paso.Descargar, EstadoDePaso.Hecho, "Se usa el paquete indicado", 1);
                }
                else
                {
                    msi = Path.Combine(trabajo, "DalviTix.msi");
                    await DescargarAsync(msi, ct).ConfigureAwait(false);
                    descargado = true;
                    Avisar(Paso.Descargar, EstadoDePaso.Hecho, Megas(new FileInfo(msi).Length) + " MB", 1);
                }
                ct.ThrowIfCancellationRequested();

                enCurso = Paso.Instalar;
                Avisar(Paso.Instalar, EstadoDePaso.EnCurso, "Copiando archivos y registrando el servicio…");

                // Lo que ya había en el registro no es de esta instalación y no debe contar como confirmado.
                var registroAntes = Largo(RegistroDelHost);
                if (string.Equals(o.Perfil, "cliente", StringComparison.OrdinalIgnoreCase))
                    EscribirPerfil("cliente");
                r.Registro = Path.Combine(trabajo, "instalacion.log");

                // Un 1618 es Windows diciendo que sigue con otra instalación y no admite dos a la vez: se espera
                // y se vuelve a intentar.
                int codigo;
                for (var intento = 1; ; intento++)
                {
                    codigo = await Task.Run(() => CorrerMsi(msi, o, r.Registro!)).ConfigureAwait(false);
                    if (!EsperaPorOtraInstalacion(codigo, intento)) break;
                    Avisar(Paso.Instalar, EstadoDePaso.EnCurso,
                        "Windows está terminando otra instalación; espero y lo intento de nuevo (" +
                        intento + " de " + EsperasPorOtraInstalacion + ")…");
                    await Task.Delay(TimeSpan.FromSeconds(SegundosEntreEsperas)).ConfigureAwait(false);
                }

                // 3010: instalado, pero Windows pide reiniciar cuando se pueda.
                if (codigo is 0 or 3010)
                {
                    r.Instalado = true;
                    r.Version = VersionInstalada() ?? "";
                    PonerAccesos(o.IconoEnEscritorio);
                    Avisar(Paso.Instalar, EstadoDePaso.Hecho, r.Version.Length > 0 ? "Versión " + r.Version : "");

                    enCurso = Paso.Arrancar;
                    Avisar(Paso.Arrancar, EstadoDePaso.EnCurso, "Arrancando el servicio…");
                    var corriendo = await Task.Run(() => EsperarServicio(TimeSpan.FromSeconds(60))).ConfigureAwait(false);
                    Avisar(Paso.Arrancar, corriendo ? EstadoDePaso.Hecho : EstadoDePaso.Aviso,
                        corriendo ? "El servicio está corriendo" : "El servicio todavía no responde; arrancará solo con Windows");

                    enCurso = Paso.Conectar;
                    Avisar(Paso.Conectar, EstadoDePaso.EnCurso, "Esperando a que el equipo se presente…");
                    // Esperar a que el equipo tenga su número y aparezca en línea en el registro del servicio.
                    var limite = DateTime.UtcNow + TimeSpan.FromSeconds(corriendo ? 150 : 20);
                    while (DateTime.UtcNow < limite)
                    {
                        if (r.Id.Length == 0) { r.Id = IdDelEquipo(); if (r.Id.Length > 0) Avisar(Paso.Conectar, EstadoDePaso.EnCurso, "Ya tiene su ID; entrando en línea…"); }
                        if (r.Id.Length > 0 && ApareceEnElRegistro(registroAntes, "En línea como"))
                        {
                            r.EnLinea = true;
                            break;
                        }
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                    if (r.Id.Length == 0) r.Id = IdDelEquipo();
                    Avisar(Paso.Conectar, r.EnLinea ? EstadoDePaso.Hecho : EstadoDePaso.Aviso,
                        r.EnLinea ? "En línea" : "Todavía no contesta el servidor; se conectará solo");
                    return r;
                }

                Avisar(Paso.Instalar, EstadoDePaso.Fallo);
                r.Error = MotivoDelMsi(codigo);
                return r;
            }
            catch (OperationCanceledException)
            {
                r.Cancelado = true;
                Avisar(enCurso, EstadoDePaso.Fallo, "Cancelado");
                return r;
            }
            catch (Exception ex)
            {
                Avisar(enCurso, EstadoDePaso.Fallo);
                AnotarDetalle(r, enCurso == Paso.Descargar ? "descargar" : "instalar", ex);
                var causa = Raiz(ex);    // el HttpRequestException suele llevar el aviso dentro
                r.Error = enCurso == Paso.Descargar
                    ? "No se pudo descargar DalviTix. Revisa la conexión a internet de este equipo e inténtalo otra vez." +
                      (causa is AvisoDeDescarga ? "\n\n(" + causa.Message + ")" : "")
                    : "No se pudo terminar la instalación en este equipo.";
                return r;
            }
            finally
            {
                if (descargado) { try { File.Delete(msi); } catch { } }
            }
        }

        /// <summary>Último eslabón de la cadena de excepciones, donde suele estar el motivo de fondo.</summary>
        /// <param name="e">La excepción.</param>
        private static Exception Raiz(Exception e)
        {
            while (e.InnerException is not null) e = e.InnerException;
            return e;
        }


        /// <summary>Bytes en megas, sin decimales, para el paso de la descarga.</summary>
        /// <param name="bytes">Número de bytes.</param>
        private static string Megas(long bytes) => (bytes / 1048576.0).ToString("0");

        private static long Largo(string ruta)
        {
            try { return File.Exists(ruta) ? new FileInfo(ruta).Length : 0; }
            catch { return 0; }
        }

        /// <summary>La descarga del MSI. Se intenta en las dos direcciones del servidor: si en una falla, se
        /// borra lo bajado y se prueba la siguiente.</summary>
        /// <param name="destino">Archivo en el que queda el paquete.</param>
        /// <param name="ct">El token que cancela la descarga.</param>
        public async Task DescargarAsync(string destino, CancellationToken ct)
        {
            Exception? ultimo = null;
            foreach (var donde in ServidorElegido is { } elegido ? new[] { elegido } : new[] { Servidor, ServidorDeRespaldo })
            {
                try { await DescargarDeAsync(donde + RutaDelPaquete, destino, ct).ConfigureAwait(false); return; }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) { ultimo = e; try { File.Delete(destino); } catch { } }
            }
            throw ultimo ?? new IOException("No hay de dónde descargar el paquete.");
        }

        /// <summary>Baja el paquete de una dirección, avisando del avance, y comprueba que llegó entero y que es
        /// un MSI.</summary>
        /// <param name="url">Dirección del paquete.</param>
        /// <param name="destino">Archivo en el que queda el paquete.</param>
        /// <param name="ct">El token que cancela la descarga.</param>
        private async Task DescargarDeAsync(string url, string destino, CancellationToken ct)
        {
            using (HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? -1;
                using (Stream origen = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var archivo = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                {
                    var buf = new byte[65536];
                    long leido = 0;
                    var reloj = Stopwatch.StartNew();
                    var ultimoAviso = -1000L;
                    while (true)
                    {
                        int n;
                        using (var corte = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            corte.CancelAfter(TimeSpan.FromSeconds(45));
                            try { n = await origen.ReadAsync(buf, 0, buf.Length, corte.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                            { throw new AvisoDeDescarga("La descarga se quedó sin recibir datos."); }
                        }
                        if (n <= 0) break;
                        await archivo.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        leido += n;
                        if (reloj.ElapsedMilliseconds - ultimoAviso >= 120)
                        {
                            ultimoAviso = reloj.ElapsedMilliseconds;
                            Avisar(Paso.Descargar, EstadoDePaso.EnCurso,
                                total > 0 ? Megas(leido) + " de " + Megas(total) + " MB" : Megas(leido) + " MB",
                                total > 0 ? (double)leido / total : -1);
                        }
                    }
                    if (total > 0 && leido != total)
                        throw new AvisoDeDescarga("La descarga llegó incompleta.");    // en vez de instalar un MSI mordido
                }
            }

            // Un MSI es un archivo compuesto OLE (su cabecera empieza por d0 cf 11 e0): si no la tiene, lo
            // descargado es un portal o una página de error.
            using (var inicio = File.OpenRead(destino))
            {
                var firma = new byte[4];
                if (inicio.Read(firma, 0, 4) != 4 || firma[0] != 0xD0 || firma[1] != 0xCF || firma[2] != 0x11 || firma[3] != 0xE0)
                    throw new AvisoDeDescarga("Lo que se descargó no es el instalador (¿la red pide iniciar sesión en una página?).");
            }
        }

        /// <summary>Instala el paquete con msiexec en silencio, sin reiniciar, y espera a que termine.</summary>
        /// <param name="msi">Paquete a instalar.</param>
        /// <param name="o">Opciones de la instalación; si el código está completo, se le pasa al paquete.</param>
        /// <param name="registro">Archivo en el que msiexec deja su registro.</param>
        /// <returns>El código de salida de msiexec.</returns>
        private static int CorrerMsi(string msi, Opciones o, string registro)
        {
            var args = new System.Text.StringBuilder();
            args.Append("/i \"").Append(msi).Append("\" /qn /norestart /l*v \"").Append(registro).Append('"');
            if (CodigoDeAlta.EstaCompleto(o.Codigo))
                args.Append(" CODIGOALTA=").Append(o.Codigo);

            var p = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), args.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proceso = Process.Start(p)!;
            proceso.WaitForExit();
            return proceso.ExitCode;
        }

        /// <summary>Si el código de salida es 1618 (otra instalación en marcha) y aún quedan intentos, se
        /// vuelve a intentar. En ningún otro fallo merece la pena: 1625 no se resuelve esperando y 1633/1638
        /// responderían igual un minuto después.</summary>
        /// <param name="salida">Código que devuelve la instalación del paquete.</param>
        /// <param name="intento">Número de intento.</param>
        public static bool EsperaPorOtraInstalacion(int salida, int intento) =>
            salida == 1618 && intento <= EsperasPorOtraInstalacion;

        private static string MotivoDelMsi(int codigo) => codigo switch
        {
            1602 => "La instalación se canceló.",
            1618 => "Windows sigue instalando otra cosa y no terminó en dos minutos. Cierra o termina esa otra instalación (o reinicia el equipo) y vuelve a abrir este instalador.",
            1625 => "Una directiva de este equipo no permite instalar programas. Pide a quien lo administra que lo autorice.",
            1638 => "Ya hay una versión de DalviTix instalada en este equipo.",
            1633 => "Este instalador es para Windows de 64 bits y este equipo no lo es.",
            _    => "Windows no pudo completar la instalación (código " + codigo + "). El registro tiene el detalle.",
        };

        /// <summary>Asegura los accesos directos en el menú Inicio y, si se pide, en el escritorio.</summary>
        private static void PonerAccesos(bool escritorio)
        {
            try { DalviTix.Accesos.AccesosDirectos.Asegurar(DalviTix.Accesos.AccesosDirectos.MenuInicio, RutaDeLaApp); }
            catch { /* el menú Inicio es lo de menos */ }
            if (!escritorio) return;
            try { DalviTix.Accesos.AccesosDirectos.Asegurar(DalviTix.Accesos.AccesosDirectos.Escritorio, RutaDeLaApp); }
            catch { }
        }

        /// <summary>El programa a abrir desde los accesos directos.</summary>
        public static string RutaDeLaApp => System.IO.Path.Combine(CarpetaDeInstalacion, "DalviTix.App.exe");

        /// <summary>Guarda el perfil del equipo en el registro.</summary>
        /// <param name="perfil">Perfil del equipo.</param>
        private static void EscribirPerfil(string perfil)
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var clave = hklm.CreateSubKey("SOFTWARE\\DalviTix")!;
            clave.SetValue("Perfil", perfil, RegistryValueKind.String);
        }

        /// <summary>Espera a que el servicio esté corriendo y sale en cuanto lo está. Si lo encuentra parado,
        /// lo arranca una vez.</summary>
        /// <param name="cuanto">Tiempo máximo de espera.</param>
        private static bool EsperarServicio(TimeSpan cuanto)
        {
            var limite = DateTime.UtcNow + cuanto;
            var arrancado = false;
            while (DateTime.UtcNow < limite)
            {
                try
                {
                    using var s = new ServiceController(NombreDelServicio);
                    if (s.Status == ServiceControllerStatus.Running) return true;
                    if (s.Status == ServiceControllerStatus.Stopped && !arrancado)
                    {
                        // Parado: se pide que arranque, una sola vez.
                        arrancado = true;
                        s.Start();
                    }
                }
                catch { /* todavía no está registrado si es la 1ª instalación. */ }
                Thread.Sleep(1000);
            }
            return false;
        }

        /// <summary>Si después de <c>desde</c> aparece la frase en el registro del servicio.</summary>
        /// <param name="desde">Posición del registro a partir de la que se busca.</param>
        /// <param name="frase">Frase que se busca, sin distinguir mayúsculas.</param>
        private static bool ApareceEnElRegistro(long desde, string frase)
        {
            try
            {
                var ruta = RegistroDelHost;
                if (!File.Exists(ruta)) return false;
                using var archivo = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                if (archivo.Length < desde) desde = 0;     // el registro se reemplaza empezando de cero
                archivo.Seek(desde, SeekOrigin.Begin);
                using var lector = new StreamReader(archivo, System.Text.Encoding.UTF8);
                return lector.ReadToEnd().IndexOf(frase, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
        
        /// <summary>Fallo de la descarga con un motivo que se puede mostrar al operario.</summary>
        private sealed class AvisoDeDescarga : IOException
        {
            public AvisoDeDescarga(string mensaje) : base(mensaje) { }
        }
    }
}
