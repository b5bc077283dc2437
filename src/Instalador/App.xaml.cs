using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace DalviTix.Instalador {
    /// <summary>
    /// El instalador de DalviTix. Según cómo se abra, comprueba
    /// los requisitos, pide ser administrador si va a meter el
    /// programa y abre el asistente; o quita el programa; o saca las
    /// fotos de sus pantallas.
    /// </summary>
    public partial class App : Application {
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            DispatcherUnhandledException += AlFallar;

            var yo = Assembly.GetExecutingAssembly().Location;

            // El nombre del archivo puede traer el código de alta: el
            // que manda el enlace de un cliente lo lleva dentro.
            var nombre = Path.GetFileNameWithoutExtension(yo);
            var delNombre = CodigoDeAlta.DeNombreDeArchivo(nombre);
            // An explicit --codigo wins over one in the file name. CodigoVeniaEnLaDescarga is true
            // only when the name was the sole source.
            var codigoPedido = CodigoDeAlta.Formatear(Arg("--codigo", e.Args));

            var arranque = new Arranque {
                Codigo = codigoPedido.Length > 0 ? codigoPedido : delNombre ?? "",
                CodigoVeniaEnLaDescarga = codigoPedido.Length == 0 && delNombre != null,
                Perfil = Arg("--perfil", e.Args)
                    ?? (CodigoDeAlta.NombreEsDeCliente(nombre) ? "cliente" : ""),
                MsiLocal = Arg("--msi", e.Args),
                Forzar = Bandera("--forzar", e.Args),
            };

            // --foto comes before everything else, including removal and the .NET check.
            var foto = Arg("--foto", e.Args);
            if (foto != null) { Fotos(arranque, foto); Shutdown(0); return; }

            // Quitar: por la opción o por el nombre del archivo.
            if (Bandera("--quitar", e.Args)
                || nombre.IndexOf("Quitar", StringComparison.OrdinalIgnoreCase) >= 0) {
                // The full original argument list goes along, so a relaunch repeats every option.
                ArrancarQuitar(yo, e.Args,
                    Bandera("--silencio", e.Args),
                    // Sin --conservar-identidad se borra también la
                    // identidad del equipo.
                    !Bandera("--conservar-identidad", e.Args),
                    Bandera("--quitar-red", e.Args));
                return;
            }

            // Sin el .NET que hace falta, el instalador fallaría a
            // mitad con un mensaje que no sirve de nada: mejor decirlo
            // antes.
            var net = Requisitos.NetRelease();
            if (!Requisitos.NetAlcanza(net)) {
                MessageBox.Show(
                    "Para instalar DalviTix, este equipo necesita .NET Framework 4.5 o posterior " +
                    "(tiene la " + Requisitos.NetEnPalabras(net) + ").\n\n" +
                    "Instálalo con Windows Update y vuelve a abrir este instalador.",
                    "Instalar DalviTix", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(2);
                return;
            }

            // Meter un programa nuevo (el primer día, al forzar o al
            // vincular) es tarea de administrador, y se pide al
            // principio, no a mitad.
            var acabaMetiendoPrograma = arranque.Forzar
                || Instalacion.VersionInstalada() == null
                || Instalacion.TocaVincular(arranque.Codigo, arranque.Perfil);
            // The elevated instance gets the same arguments. This one always exits 0, whether or
            // not the user accepts; refusing throws Win32Exception.
            if (acabaMetiendoPrograma && !Instalacion.EsAdministrador()) {
                try {
                    Process.Start(new ProcessStartInfo(yo, Juntar(e.Args)) {
                        UseShellExecute = true, Verb = "runas",
                    });
                } catch (Win32Exception) {
                    MessageBox.Show(
                        "Para instalar DalviTix hace falta el permiso de administrador de este equipo.\n\n" +
                        "Vuelve a abrir el instalador y elige «Sí» cuando Windows lo pregunte.",
                        "Instalar DalviTix", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown(0);
                return;
            }

            var ventana = new Asistente(arranque);
            ventana.Show();
        }

        /// <summary>
        /// «Quitar DalviTix»: sin ventana (--silencio) o con la
        /// suya. Pide ser administrador y, si se ejecuta desde la
        /// carpeta instalada, se copia a temporal y se relanza desde
        /// allí.
        /// </summary>
        private void ArrancarQuitar(string yo, string[] args, bool silencio, bool borrarIdentidad, bool quitarRed) {
            // Antes que nada: si no hay nada que quitar, decirlo y
            // salir, sin pedir la contraseña y sin dejar copias sueltas.
            if (!Desinstalacion.HayAlgoQueQuitar()) {
                // Nothing to remove gives code 2 even in silent mode. This check comes before any
                // permission prompt or temporary copy.
                if (!silencio) {
                    MessageBox.Show("DalviTix no está instalado en este equipo.",
                        "Quitar DalviTix", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown(2);
                return;
            }

            // Every relaunch must come back to this path, so --quitar is added when no argument
            // contains it.
            var argumentos = Juntar(args);
            if (argumentos.IndexOf("--quitar", StringComparison.OrdinalIgnoreCase) < 0) {
                argumentos = ("--quitar " + argumentos).Trim();
            }

            if (!Instalacion.EsAdministrador()) {
                // With no window, no permission prompt can be shown, so it ends with code 5.
                if (silencio) { Shutdown(5); return; }
                try {
                    Process.Start(new ProcessStartInfo(yo, argumentos) { UseShellExecute = true, Verb = "runas" });
                } catch (Win32Exception) {
                    MessageBox.Show(
                        "Para quitar DalviTix hace falta el permiso de administrador de este equipo." +
                        "\n\nVuelve a abrirlo y elige «Sí» cuando Windows lo pregunte.",
                        "Quitar DalviTix", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown(0);
                return;
            }

            // El programa puede estar quitándose desde dentro de la
            // carpeta que va a borrar: se copia a temporal y se relanza
            // desde allí.
            if (EstaDentroDe(yo, Instalacion.CarpetaDeInstalacion)) {
                try {
                    // The name takes the first 8 hex digits of a GUID, for example
                    // "DalviTix-Quitar-1a2b3c4d.exe". Because it contains "Quitar", the copy
                    // would enter remove mode from its name alone.
                    var copia = Path.Combine(
                        Path.GetTempPath(),
                        "DalviTix-Quitar-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(yo, copia, true);
                    // Without the shell, the copy starts with this process's administrator token
                    // and no second prompt.
                    var info = new ProcessStartInfo(copia, argumentos) {
                        UseShellExecute = false,
                        // FUERA del árbol que va a borrar, para no llevarse
                        // el directorio de trabajo de la copia.
                        WorkingDirectory = Path.GetTempPath(),
                    };
                    using (var proceso = Process.Start(info)) {
                        // In silent mode the copy's exit code is passed on (0, 3 or 1). With a
                        // window, this process exits 0 at once and the copy carries on by itself.
                        if (silencio) {
                            proceso.WaitForExit();
                            Shutdown(proceso.ExitCode);
                            return;
                        }
                    }
                    Shutdown(0);
                } catch (Exception fallo) {
                    if (!silencio) {
                        MessageBox.Show("No se pudo preparar la desinstalación.\n\n" + fallo.Message,
                            "Quitar DalviTix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    Shutdown(1);
                }
                return;
            }

            if (silencio) {
                // SIN ventana. El código de salida dice cómo fue: 0 bien,
                // 3 con avisos, 1 con error.
                var desinstalacion = new Desinstalacion();
                var resultado = desinstalacion.Ejecutar(new Desinstalacion.Opciones {
                    BorrarIdentidad = borrarIdentidad,
                    QuitarRed = quitarRed,
                });
                // For example, Ok with two warnings gives 3.
                Shutdown(resultado.Ok ? (resultado.Avisos.Count > 0 ? 3 : 0) : 1);
                return;
            }

            var ventana = new Quitar();
            ventana.Show();
        }

        /// <summary>
        /// ¿Está un archivo dentro de una carpeta?
        /// </summary>
        public static bool EstaDentroDe(string archivo, string carpeta) {
            try {
                var origen = Path.GetFullPath(archivo);
                // The closing backslash stops a sibling folder from matching. Without it, "C:\CRD"
                // would match "C:\CRDatos\x.exe". Any path error gives false, so the uninstaller
                // then runs from where it is.
                var donde = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\";
                return origen.StartsWith(donde, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Arguments with spaces or tabs, and empty ones, are quoted, with inner quotes escaped.
        /// For example, ["--msi", "C:\Mis cosas\a.msi"] becomes --msi "C:\Mis cosas\a.msi".
        /// </summary>
        private static string Juntar(string[] args) {
            var s = new System.Text.StringBuilder();
            foreach (var a in args) {
                if (s.Length > 0) s.Append(' ');
                s.Append(a.IndexOfAny(new[] { ' ', '\t' }) >= 0 || a.Length == 0
                    ? "\"" + a.Replace("\"", "\\\"") + "\""
                    : a);
            }
            return s.ToString();
        }

        /// <summary>
        /// Fotografía de cada pantalla del asistente y de Quitar, en
        /// la carpeta dada.
        /// </summary>
        private static void Fotos(Arranque arranque, string carpeta) {
            Directory.CreateDirectory(carpeta);
            var pantallas = new[] {
                "1-codigo-vacio", "2-codigo-valido", "3-codigo-malo",
                "4-descargando", "5-instalando", "6-listo", "7-sin-conexion",
                "8-error", "9-ya-instalado", "10-vincular", "11-vinculando", "12-vinculado",
                "13-con-icono", "14-listo-con-icono",
            };
            foreach (var puesto in pantallas) {
                // Each screen starts from a fresh Arranque with Forzar on and no code; only
                // MsiLocal and Perfil are carried over.
                var a = new Arranque { Forzar = true, MsiLocal = arranque.MsiLocal, Perfil = arranque.Perfil };
                var ventana = new Asistente(a) {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -4000, Top = -4000,
                    ShowInTaskbar = false, ShowActivated = false,
                };
                ventana.Show();
                ventana.Posar(puesto);
                // An empty call at ApplicationIdle returns only after layout and rendering have
                // run, so the picture shows the posed state.
                ventana.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                ventana.Fotografiar(Path.Combine(carpeta, puesto + ".png"));
                // Hidden, not closed; the windows stay alive until the app shuts down.
                ventana.Hide();
            }

            // Y las pantallas de Quitar.
            var pantallasDeQuitar = new[] { "q1-preguntar", "q2-quitando", "q3-listo", "q4-con-aviso", "q5-error" };
            foreach (var puesto in pantallasDeQuitar) {
                var ventana = new Quitar {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -4000, Top = -4000,
                    ShowInTaskbar = false, ShowActivated = false,
                };
                ventana.Show();
                ventana.Posar(puesto);
                ventana.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                ventana.Fotografiar(Path.Combine(carpeta, puesto + ".png"));
                ventana.Hide();
            }
        }

        private void AlFallar(object sender, DispatcherUnhandledExceptionEventArgs e) {
            // Marking it handled stops WPF from ending the process on its own. Instead, the detail
            // is logged and the app exits with code 1.
            e.Handled = true;
            Instalacion.AnotarDetalle(null, "continuar", e.Exception);
            MessageBox.Show("El instalador tuvo un problema y no puede continuar.\n\nEl detalle quedó guardado en:\n"
                + Instalacion.RutaDelDetalle,
                "Instalar DalviTix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }

        private static string Arg(string nombre, string[] a) {
            // The first match wins, and its value is whatever follows it, even another option. A
            // name in last position gives null.
            var i = Array.FindIndex(a, x => string.Equals(x, nombre, StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= a.Length) return null;
            return a[i + 1];
        }

        /// <summary>
        /// Presence anywhere counts, in any case, even as another option's value.
        /// </summary>
        private static bool Bandera(string nombre, string[] a)
            => a.Any(x => string.Equals(x, nombre, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Lo que se le pide al instalador al abrirlo.</summary>
    public sealed class Arranque {
        /// <summary>El código de alta: o viene ya puesto (en la línea
        /// de órdenes o en el nombre del archivo) o el técnico lo
        /// escribe.</summary>
        public string Codigo = "";

        /// <summary>«Perfil» dice para quién es el instalador; un
        /// archivo con nombre de cliente lleva «cliente».</summary>
        public string Perfil = "";

        /// <summary>¿El código venía en el nombre del propio
        /// archivo?</summary>
        public bool CodigoVeniaEnLaDescarga;

        public string MsiLocal;
        public bool Forzar;
    }
}
