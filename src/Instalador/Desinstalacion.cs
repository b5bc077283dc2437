using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace DalviTix.Instalador
{
    /// <summary>
    /// Cómo se quita DalviTix de un equipo: baja en el portal, desinstalación del MSI
    /// (con el código que se lee de HKLM), limpieza de carpetas, claves y accesos directos, y,
    /// si se pide, la red de administración.
    /// 
    /// Si no se borra la identidad, al reinstalar el equipo vuelve con el mismo ID.
    /// </summary>
    internal sealed class Desinstalacion
    {
        private const string NombreDelServicio = "DalviTixSvc";
        public const string NombreDelPaquete = "DalviTix Host";
        public const string ClaveDeLaEntrada = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DalviTix";
        private const string ClaveDeDesinstalar = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string TareaDeArranque = "CRD-Levantar-Servicio";

        /// <summary>
        /// The defaults keep the network and drop the identity. A caller that sets nothing gets a
        /// full removal except for the network.
        /// </summary>
        public sealed class Opciones
        {
            /// <summary>Quitar también la red de administración. De serie, no.</summary>
            public bool QuitarRed;

            /// <summary>Borrar también la identidad del equipo y darlo de baja en el portal. Por defecto, sí.</summary>
            public bool BorrarIdentidad = true;
        }

        /// <summary>
        /// Ok is only set after every step has run. Error is only filled by an msiexec failure or
        /// an exception. Warnings never clear Ok.
        /// </summary>
        public sealed class Resultado
        {
            public bool Ok;
            /// <summary>El MSI contestó 3010: hay que reiniciar (había ficheros en uso al cortarlo).</summary>
            public bool HayQueReiniciar;
            public string Error = "";
            /// <summary>Lo que se fue quedando a medias. No es un fallo: se cuenta al final.</summary>
            public readonly List<string> Avisos = new List<string>();
            /// <summary>El registro detallado: c:\windows\temp\crd-quitar.log</summary>
            public string Registro = "";
        }

        /// <summary>Se llama con cada cambio de paso.</summary>
        public event Action<Paso, EstadoDePaso, string> Cambio;

        public enum Paso { Portal, Programa, Datos, Red }

        private void Avisar(Paso p, EstadoDePaso e, string detalle = "")
            => Cambio?.Invoke(p, e, detalle);

        // --- el registro de lo que pasa ---

        private readonly List<string> _lineas = new List<string>();

        /// <summary>
        /// Data shared by all users (CommonApplicationData). Both host-id.txt and the
        /// deregistration files live here.
        /// </summary>
        private static string CarpetaDelEquipo => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviTix");

        private static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        /// <summary>
        /// Fixed path. Each run rewrites it from its own lines, so an earlier run's log is
        /// replaced.
        /// </summary>
        public static string RutaDelRegistro =>
            Path.Combine(Windows, "Temp", "crd-quitar.log");

        /// <summary>
        /// The whole file is rewritten on every line, so the log on disk stays complete even if the
        /// process dies mid-step. Write errors are swallowed so logging can never stop the removal.
        /// </summary>
        private void Anota(string t)
        {
            _lineas.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + t);
            try { File.WriteAllLines(RutaDelRegistro, _lineas, Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Any one trace is enough: an installed version, an MSI entry, or an identity file left
        /// behind.
        /// </summary>
        public static bool HayAlgoQueQuitar() =>
            Instalacion.VersionInstalada() != null
            || CodigoDelPaquete() != null
            || File.Exists(Path.Combine(CarpetaDelEquipo, "host-id.txt"));

        /// <summary>
        /// The steps run in a fixed order: portal, program, data, network. An MSI failure returns
        /// before data or network are touched.
        /// </summary>
        public Resultado Ejecutar(Opciones o)
        {
            var resultado = new Resultado { Registro = RutaDelRegistro };
            Anota("Quitar DalviTix de " + Environment.MachineName
                + " · borrar identidad y portal: " + o.BorrarIdentidad
                + " · quitar la red de administración: " + o.QuitarRed);
            try
            {
                // 1. El portal, primero: con el programa parado no hay quien le pida la baja.
                if (o.BorrarIdentidad)
                {
                    Avisar(Paso.Portal, EstadoDePaso.EnCurso);
                    // At most 15 seconds. After that the step is only a warning with instructions
                    // to remove the PC by hand.
                    var como = PedirLaBaja(TimeSpan.FromSeconds(15));
                    Anota("portal: " + como);
                    if (como == "ok")
                        Avisar(Paso.Portal, EstadoDePaso.Hecho, "Ya no aparece en el portal.");
                    else
                    {
                        var motivo = MotivoDeLaBaja(como);
                        resultado.Avisos.Add("No se pudo quitar del portal (" + motivo + "). "
                            + "Quítalo desde el portal: Equipos → abre el equipo → Eliminar.");
                        Avisar(Paso.Portal, EstadoDePaso.Aviso, "No se pudo: " + motivo + ".");
                    }
                }
                else
                    Avisar(Paso.Portal, EstadoDePaso.Hecho, "Se queda en el portal, como pediste.");

                // 2. Programa y servicio.
                Avisar(Paso.Programa, EstadoDePaso.EnCurso);
                // Stopping before msiexec reduces files in use. Files still in use make the MSI
                // answer 3010.
                PararTodo();

                var codigo = CodigoDelPaquete();
                if (codigo != null)
                {
                    var regMsi = Path.Combine(Windows, "Temp", "crd-quitar-msi.log");
                    // /qn runs silently and /norestart stops Windows rebooting mid-run. A timeout
                    // makes Correr return -1, which falls into the error branch.
                    int msi = Correr(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                        "/x " + codigo + " /qn /norestart /l*v \"" + regMsi + "\"",
                        TimeSpan.FromMinutes(6));
                    Anota("msiexec /x " + codigo + " → " + msi);
                    // 3010 counts as success and only records the pending restart. 1605 means the
                    // product was already gone.
                    if (msi == 3010) resultado.HayQueReiniciar = true;
                    else if (msi != 0 && msi != 1605)       // 1605: ya no estaba
                    {
                        resultado.Error = "Windows no pudo desinstalar el programa (código " + msi
                            + "). El detalle está en " + regMsi + ".";
                        Avisar(Paso.Programa, EstadoDePaso.Fallo, "Código " + msi + ".");
                        return resultado;
                    }
                }
                else Anota("no hay paquete instalado; se limpia lo que quede");

                // Se vuelve a parar todo por si algo se levantó durante la desinstalación.
                PararTodo();
                // If the folder resists after the retries, a delayed cmd finishes the job once
                // this process has exited.
                if (!BorrarCarpeta(Instalacion.CarpetaDeInstalacion))
                {
                    // Algún fichero sigue abierto: se borra solo cuando Windows lo suelta.
                    BorrarLuego(Instalacion.CarpetaDeInstalacion);
                    Anota("la carpeta del programa queda con algún archivo en uso: se borra sola en unos segundos");
                }
                BorrarClave(ClaveDeLaEntrada);
                // Counts 0 to 2, one for each shortcut location that was actually removed.
                var accesos = (Accesos.AccesosDirectos.Quitar(Accesos.AccesosDirectos.MenuInicio) ? 1 : 0)
                    + (Accesos.AccesosDirectos.Quitar(Accesos.AccesosDirectos.Escritorio) ? 1 : 0);
                Anota("accesos directos quitados: " + accesos);
                Avisar(Paso.Programa, EstadoDePaso.Hecho, "Programa y servicio quitados.");

                // 3. La identidad. Si no se pide borrarla, se conserva a propósito.
                if (o.BorrarIdentidad)
                {
                    Avisar(Paso.Datos, EstadoDePaso.EnCurso);
                    int borradas = 0;
                    foreach (var carpeta in CarpetasDeDatos())
                        if (Directory.Exists(carpeta))
                        {
                            if (BorrarCarpeta(carpeta)) borradas++;
                            else resultado.Avisos.Add("No se pudo borrar del todo " + carpeta + ".");
                        }
                    BorrarClave(@"SOFTWARE\DalviTix");
                    try
                    {
                        // Only crd-host*.log files are deleted. This run's crd-quitar.log does not
                        // match the pattern, so it survives.
                        foreach (var log in Directory.GetFiles(Path.Combine(Windows, "Temp"), "crd-host*.log"))
                            File.Delete(log);
                    }
                    catch { }
                    Anota("carpetas de datos borradas: " + borradas);
                    Avisar(Paso.Datos, EstadoDePaso.Hecho, "Si se vuelve a instalar, nacerá como un equipo nuevo.");
                }
                else
                    Avisar(Paso.Datos, EstadoDePaso.Hecho, "Se conservan: al reinstalar vuelve con el mismo ID.");

                // 4. La red de administración: la de la empresa, no DalviTix.
                if (o.QuitarRed)
                {
                    Avisar(Paso.Red, EstadoDePaso.EnCurso);
                    var como = QuitarLaRed();
                    Anota("red de administración: " + como);
                    if (como == "ok") Avisar(Paso.Red, EstadoDePaso.Hecho, "Quitada de este equipo.");
                    else if (como == "no-estaba") Avisar(Paso.Red, EstadoDePaso.Hecho, "Este equipo no la tenía.");
                    else
                    {
                        resultado.Avisos.Add("No se pudo quitar la red de administración (" + como + ").");
                        Avisar(Paso.Red, EstadoDePaso.Aviso, "No se pudo: " + como + ".");
                    }
                }
                else Avisar(Paso.Red, EstadoDePaso.Hecho, "No se toca.");

                // Reached even with warnings from the portal, data or network. Those are reported
                // in Avisos, not as failure.
                resultado.Ok = true;
                Anota("terminado" + (resultado.HayQueReiniciar ? " (falta reiniciar para borrar lo que estaba en uso)" : ""));
                return resultado;
            }
            catch (Exception x)
            {
                // The user sees the short message, while the log keeps the full exception with its
                // stack.
                resultado.Error = x.Message;
                Anota("ERROR: " + x);
                return resultado;
            }
        }

        /// <summary>
        /// Dejar el aviso de baja y esperar la respuesta del programa, como mucho el tiempo dado.
        /// </summary>
        private static string PedirLaBaja(TimeSpan cuanto)
        {
            try
            {
                // Without the folder the program was never installed. This is reported the same
                // way as getting no answer.
                if (!Directory.Exists(CarpetaDelEquipo))
                    return "sin-respuesta";          // nunca se instaló: no hay a quién pedírselo

                var aviso = Path.Combine(CarpetaDelEquipo, "baja-request.flag");    // lo que lee el programa
                var respuesta = Path.Combine(CarpetaDelEquipo, "baja-resultado.txt"); // lo que pone la respuesta
                // Removes an earlier answer so a stale result is not taken as this request's
                // reply.
                try { if (File.Exists(respuesta)) File.Delete(respuesta); } catch { }

                var puesto = DateTime.UtcNow;
                File.WriteAllText(aviso, puesto.Ticks.ToString());

                try
                {
                    while (DateTime.UtcNow - puesto < cuanto)
                    {
                        Thread.Sleep(300);
                        try
                        {
                            // Allows 2 seconds of slack on the write time. An answer clearly older
                            // than the request is ignored.
                            if (File.Exists(respuesta) &&
                                File.GetLastWriteTimeUtc(respuesta) >= puesto.AddSeconds(-2))
                            {
                                var texto = File.ReadAllText(respuesta).Trim();
                                // An empty file is taken as still being written, and polling
                                // continues.
                                if (texto.Length > 0) return texto;
                            }
                        }
                        catch { }                     // está entrando: se vuelve a mirar
                    }
                    return "sin-respuesta";
                }
                finally
                {
                    // The flag is removed in every case, so the program cannot act on it after
                    // this wait has given up.
                    try { File.Delete(aviso); } catch { }           // si aún no fue, pues ya no se quiere
                    try { File.Delete(respuesta); } catch { }
                }
            }
            catch (Exception x) { return "error: " + x.Message; }
        }

        /// <summary>
        /// Unknown answers pass through unchanged. Any answer starting with "error", as PedirLaBaja
        /// returns on an exception, becomes a generic message.
        /// </summary>
        public static string MotivoDeLaBaja(string como)
        {
            switch (como)
            {
                case "sin-respuesta": return "DalviTix no estaba en marcha en este equipo, o es una versión anterior";
                case "sin-conexion":  return "el equipo no tiene conexión con el servidor";
                case "respaldo":      return "el equipo está conectado al servidor de respaldo";
                case "sin-panel":     return "ese servidor no tiene portal";
                case "sin-firma":     return "el servidor no reconoció al equipo";
                case "espera":        return "ya se pidió varias veces; espera una hora";
                default:
                    return como.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                        ? "falló la comunicación con el servidor" : como;
            }
        }

        /// <summary>
        /// El código del MSI (HKLM, vista de 64 bits), o null si no hay paquete que quitar.
        /// </summary>
        public static string CodigoDelPaquete()
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same entries
                // as msiexec. Only subkeys starting with "{" (product codes) are considered.
                using (var vista = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var desinstalar = vista.OpenSubKey(ClaveDeDesinstalar))
                {
                    if (desinstalar == null) return null;
                    foreach (var codigo in desinstalar.GetSubKeyNames())
                    {
                        if (!codigo.StartsWith("{", StringComparison.Ordinal)) continue;
                        using (var entrada = desinstalar.OpenSubKey(codigo))
                        {
                            if (entrada == null) continue;
                            if (EsElPaquete(entrada.GetValue("DisplayName") as string,
                                            entrada.GetValue("WindowsInstaller")))
                                return codigo;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The name compares case-insensitively. WindowsInstaller must be the DWORD 1, which
        /// arrives as an int; any other type fails.
        /// </summary>
        public static bool EsElPaquete(string nombre, object deWindowsInstaller) =>
            string.Equals(nombre, NombreDelPaquete, StringComparison.OrdinalIgnoreCase)
            && deWindowsInstaller is int instalacion && instalacion == 1;

        /// <summary>
        /// The start task is deleted first so it cannot bring the service back while it is being
        /// stopped.
        /// </summary>
        private void PararTodo()
        {
            // Sin el programa, la tarea de levantarlo no tendría adónde llamar.
            try { Correr(Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                         "/delete /tn \"" + TareaDeArranque + "\" /f", TimeSpan.FromSeconds(20)); } catch { }

            // Primero el servicio.
            try
            {
                using (var servicio = new ServiceController(NombreDelServicio))
                {
                    if (servicio.Status != ServiceControllerStatus.Stopped)
                    {
                        servicio.Stop();
                        // Waits up to 25 seconds. A timeout throws, is swallowed, and the process
                        // kill below still runs.
                        servicio.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
                    }
                }
            }
            catch { }

            // Luego los procesos que quedaran: no se para este mismo proceso.
            int yo = Process.GetCurrentProcess().Id;
            foreach (var nombre in new[] { "DalviTix.App", "DalviTix.Service" })
                foreach (var proceso in Process.GetProcessesByName(nombre))
                    try
                    {
                        // Keeps the kill from taking down this process if it shares one of these
                        // names.
                        if (proceso.Id == yo) continue;
                        proceso.Kill();
                        proceso.WaitForExit(5000);
                    }
                    catch { }
                    finally { proceso.Dispose(); }
        }

        /// <summary>
        /// Un programa, esperado con su tiempo. Devuelve su código, o -1 si tardó de más (y lo
        /// mata: que una desinstalación no pueda colgarse).
        /// </summary>
        private static int Correr(string exe, string args, TimeSpan cuanto)
        {
            var inicio = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            using (var proceso = Process.Start(inicio))
            {
                // On timeout the child is killed and -1 is returned. Callers treat -1 as just
                // another failure code.
                if (!proceso.WaitForExit((int)cuanto.TotalMilliseconds))
                {
                    try { proceso.Kill(); } catch { }
                    return -1;
                }
                return proceso.ExitCode;
            }
        }

        /// <summary>
        /// Borrar una carpeta que se puede resistir: Windows suelta los ficheros unos segundos
        /// después, y alguno puede ser de solo lectura.
        /// </summary>
        private static bool BorrarCarpeta(string ruta)
        {
            // Up to 6 attempts, 700 ms apart, so about 4.2 seconds of waiting. Read-only flags are
            // cleared because Directory.Delete fails on them.
            for (int i = 0; i < 6; i++)
                try
                {
                    if (!Directory.Exists(ruta)) return true;
                    foreach (var f in Directory.EnumerateFiles(ruta, "*", SearchOption.AllDirectories))
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                    Directory.Delete(ruta, true);
                    return true;
                }
                catch
                {
                    Thread.Sleep(700);
                }
            // After the last failed attempt, the result only says whether the folder still exists.
            return !Directory.Exists(ruta);
        }

        /// <summary>
        /// Lo que no se puede borrar con el programa en marcha —el propio ejecutable— se deja
        /// para cuando se haya ido: un cmd que espera unos segundos y lo tira.
        /// </summary>
        private static void BorrarLuego(string ruta)
        {
            try
            {
                // ping -n 8 waits about 7 seconds before rd. The working directory is System32 so
                // cmd does not hold the folder it is deleting.
                var inicio = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                    "/c ping -n 8 127.0.0.1 >nul & rd /s /q \"" + ruta + "\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory };
                Process.Start(inicio)?.Dispose();
            }
            catch { }
        }

        private static void BorrarClave(string clave)
        {
            try
            {
                // With false, a missing key is not an error.
                using (var vista = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    vista.DeleteSubKeyTree(clave, false);
            }
            catch { }
        }

        private static IEnumerable<string> CarpetasDeDatos()
        {
            yield return CarpetaDelEquipo;
            // El host corriendo como LocalSystem: su identidad vive en el perfil del sistema.
            yield return Path.Combine(Windows, "System32", "config", "systemprofile", "AppData", "Local", "DalviTix");
            // The parent of the current profile is taken as the users folder, with C:\Users if
            // there is none.
            var usuarios = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\Users";
            string[] perfiles;
            // If the users folder cannot be listed, only the machine and system-profile folders
            // are tried.
            try { perfiles = Directory.GetDirectories(usuarios); } catch { perfiles = new string[0]; }
            foreach (var perfil in perfiles)
                yield return Path.Combine(perfil, "AppData", "Local", "DalviTix");
        }

        /// <summary>
        /// Quitar Tailscale: cerrar su sesión y desinstalarlo, sea con su MSI o con su desinstalador.
        /// </summary>
        private string QuitarLaRed()
        {
            try
            {
                // Looked for in both Program Files folders. Without the executable, logout is
                // skipped but the uninstall can still run.
                var exe = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                    .Select(c => Path.Combine(Environment.GetFolderPath(c), "Tailscale", "tailscale.exe"))
                    .FirstOrDefault(File.Exists);

                // Se busca su entrada de desinstalación en la vista de 64 y en la de 32 bits. Un MSI
                // se desinstala por su código; si no, se usa el QuietUninstallString o el UninstallString.
                string desinstalador = null;
                bool enMsi = false;
                string codigoMsi = "";
                foreach (var vista in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                    using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, vista))
                    using (var desinstalar = hklm.OpenSubKey(ClaveDeDesinstalar))
                    {
                        if (desinstalar == null) continue;
                        foreach (var nombre in desinstalar.GetSubKeyNames())
                            using (var entrada = desinstalar.OpenSubKey(nombre))
                            {
                                if (entrada == null || !string.Equals(entrada.GetValue("DisplayName") as string, "Tailscale", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // An MSI entry is kept by its product code, and continue skips the
                                // uninstall-string read for it.
                                if (entrada.GetValue("WindowsInstaller") is int instalacion && instalacion == 1 && nombre.StartsWith("{", StringComparison.Ordinal))
                                { enMsi = true; codigoMsi = nombre; continue; }
                                // With several non-MSI entries, the last one read wins. An MSI
                                // entry found anywhere takes precedence over it.
                                desinstalador = (entrada.GetValue("QuietUninstallString") ?? entrada.GetValue("UninstallString")) as string;
                            }
                    }

                // "no-estaba" only when there is no executable, no MSI and no uninstall string.
                if (exe == null && !enMsi && desinstalador == null) return "no-estaba";

                if (exe != null)
                {
                    // The session is closed while the executable still exists. Its exit code is
                    // only logged and does not change the result.
                    int cierre = Correr(exe, "logout", TimeSpan.FromSeconds(20));
                    Anota("tailscale logout → " + cierre);
                }

                if (enMsi)
                {
                    int msi = Correr(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                        "/x " + codigoMsi + " /qn /norestart", TimeSpan.FromMinutes(4));
                    // As with the main package, 3010 and 1605 count as done.
                    return (msi == 0 || msi == 3010 || msi == 1605) ? "ok" : "código " + msi;
                }
                else if (!string.IsNullOrWhiteSpace(desinstalador))
                {
                    // Los desinstaladores .exe se callan con /S, si no lo llevan ya.
                    int salida = Correr(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                        "/c \"" + desinstalador + (desinstalador.IndexOf("/S", StringComparison.Ordinal) >= 0 ? "" : " /S") + "\"",
                        TimeSpan.FromMinutes(4));
                    return salida == 0 ? "ok" : "código " + salida;
                }
                // Reached when only the executable was found. Its logout counts as the whole
                // removal.
                return "ok";
            }
            catch (Exception x) { return x.Message; }
        }
    }
}
