using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using IOPath = System.IO.Path;
using SysEnvironment = System.Environment;
using System.Threading;
using System.Text;

namespace DalviTix.Accesos {
    /// <summary>
    /// El acceso directo de «Todos los programas» —el que se busca
    /// con la tecla de Windows, el que ven los técnicos para abrir
    /// DalviTix—. Se crea el día de la instalación, y se recrea
    /// si alguien lo borró o apunta a otro sitio.
    /// </summary>
    public static class AccesosDirectos {
        /// <summary>Cómo se llama el acceso directo en el menú Inicio.</summary>
        public const string Nombre = "DalviTix.lnk";

        /// <summary>
        /// Together with the service, this file's presence is what counts as an installation.
        /// </summary>
        public const string NombreDelPrograma = "DalviTix.App.exe";

        /// <summary>El ejecutable del servicio.</summary>
        public const string NombreDelServicio = "DalviTix.Service.exe";

        /// <summary>
        /// El acceso va en «CommonPrograms», y aparece para todos los
        /// que entren en este equipo.
        /// </summary>
        public static string MenuInicio
            => IOPath.Combine(SysEnvironment.GetFolderPath(SysEnvironment.SpecialFolder.CommonPrograms), Nombre);

        /// <summary>El icono del escritorio, el mismo para todos los
        /// que entran en este equipo.</summary>
        public static string Escritorio
            => IOPath.Combine(SysEnvironment.GetFolderPath(SysEnvironment.SpecialFolder.CommonDesktopDirectory), Nombre);

        /// <summary>
        /// ¿Hay que escribir el acceso? Solo si falta, o si apunta a
        /// otro sitio. Es lo que lo hace idempotente: un acceso al día
        /// no se vuelve a tocar.
        /// </summary>
        public static bool HayQueEscribir(bool existe, string apuntaA, string programa)
            => !existe || !string.Equals((apuntaA ?? "").Trim(), (programa ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// ¿De verdad hay una instalación en esta carpeta? Sin el
        /// programa y el servicio no se hace ni un acceso.
        /// </summary>
        public static bool EsUnaInstalacion(string carpeta)
            => File.Exists(IOPath.Combine(carpeta, NombreDelPrograma))
            && File.Exists(IOPath.Combine(carpeta, NombreDelServicio));

        /// <summary>
        /// Crea el acceso si falta, o lo repara si apunta a otro
        /// sitio. Con el acceso bien puesto no hace nada. Devuelve
        /// si lo escribió.
        /// </summary>
        public static bool Asegurar(string acceso, string programa) {
            // With no program to point at, an existing shortcut is left untouched and nothing is
            // written.
            if (!File.Exists(programa)) return false;
            var existe = File.Exists(acceso);
            // The target is read only when the file exists. If the read fails, the null compares
            // as an empty path, so the shortcut counts as pointing elsewhere and gets rewritten.
            if (!HayQueEscribir(existe, existe ? AdondeApunta(acceso) : null, programa)) return false;
            Escribir(acceso, programa);
            return true;
        }

        /// <summary>
        /// Lo que se pide al instalar. Si la carpeta no es una
        /// instalación, o el acceso ya estaba al día, devuelve null;
        /// si lo escribió, el aviso para mostrar.
        /// </summary>
        public static string AsegurarMenuInicio(string carpeta) {
            // A null folder becomes empty, and trailing separators are dropped, so "C:\CRD\" and
            // "C:\CRD" are treated the same.
            carpeta = (carpeta ?? "").TrimEnd('\\', '/');
            if (!EsUnaInstalacion(carpeta)) return null;
            if (!Asegurar(MenuInicio, IOPath.Combine(carpeta, NombreDelPrograma))) return null;
            // Null covers two cases, not an installation and already up to date, so callers cannot
            // tell them apart. A failure while writing comes out of here as an IOException.
            return "DalviTix ya está en el menú Inicio de este equipo.";
        }

        /// <summary>
        /// Quita el acceso si existe.
        /// </summary>
        public static bool Quitar(string acceso) {
            // A shortcut that cannot be deleted, because it is locked or access is denied, also
            // gives false, the same as one that is not there.
            try {
                if (!File.Exists(acceso)) return false;
                File.Delete(acceso);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A qué programa apunta un acceso que ya existe, o null si no
        /// se pudo leer: para repararlo cuando algo lo movió, sin
        /// tocarlo cuando está bien.
        /// </summary>
        public static string AdondeApunta(string acceso) {
            // Every failure, from a missing COM class to an unreadable .lnk, comes back as null
            // rather than an exception.
            try {
                return EnSuHilo(() => {
                    var enlace = (IShellLinkW)new ShellLink();
                    try {
                        ((System.Runtime.InteropServices.ComTypes.IPersistFile)enlace).Load(acceso, 0);
                        var buffer = new StringBuilder(1_024);
                        enlace.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
                        return buffer.ToString();
                    } finally { Marshal.FinalReleaseComObject(enlace); }
                });
            } catch { return null; }
        }

        private static void Escribir(string acceso, string programa) {
            var carpeta = IOPath.GetDirectoryName(acceso);
            // The .lnk file is written into this folder, so the folder is created first; an
            // existing folder is left as it is.
            Directory.CreateDirectory(carpeta);
            EnSuHilo(() => {
                var enlace = (IShellLinkW)new ShellLink();
                try {
                    enlace.SetPath(programa);
                    // Sin carpeta de trabajo, el programa arranca donde
                    // le da la gana Windows.
                    enlace.SetWorkingDirectory(IOPath.GetDirectoryName(programa));
                    enlace.SetDescription("DalviTix");
                    // El icono es el del propio programa.
                    enlace.SetIconLocation(programa, 0);
                    ((System.Runtime.InteropServices.ComTypes.IPersistFile)enlace).Save(acceso, true);
                } finally { Marshal.FinalReleaseComObject(enlace); }
                // The return value exists only because EnSuHilo needs a result type.
                return true;
            });
        }

        /// <summary>
        /// La interfaz COM de los accesos directos es de un solo hilo
        /// (STA): se usa en un hilo propio, y un fallo dentro de él se
        /// devuelve como IOException.
        /// </summary>
        private static T EnSuHilo<T>(Func<T> que) {
            T resultado = default(T);
            Exception fallo = null;
            // Any exception is caught inside the thread and carried out in fallo, because an
            // exception thrown on a worker thread never reaches the code that calls Join.
            var hilo = new Thread(() => { try { resultado = que(); } catch (Exception e) { fallo = e; } }) { IsBackground = true, Name = "crd-acceso-directo" };
            // The apartment state has to be set before Start; after that it can no longer change.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            hilo.Join();
            // The original exception stays as InnerException, so callers of Escribir and
            // AdondeApunta only ever see an IOException.
            if (fallo != null) throw new IOException("No se pudo manejar el acceso directo: " + fallo.Message, fallo);
            return resultado;
        }

        // --- Las interfaces de los accesos directos --------------------

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink {
        }

        /// <summary>
        /// La interfaz de los accesos directos, en su versión Unicode.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW {
            /// <summary>
            /// COM calls these methods by position, so they must keep the exact slot order of
            /// IShellLinkW; removing or reordering one, even an unused one, would make every later
            /// call hit the wrong method.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder archivo, int largo, IntPtr datos, int banderas);
            void GetIDList(out IntPtr lista);
            void SetIDList(IntPtr lista);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder texto, int largo);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string texto);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder carpeta, int largo);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string carpeta);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder argumentos, int largo);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string argumentos);
            void GetHotkey(out short tecla);
            void SetHotkey(short tecla);
            void GetShowCmd(out int como);
            void SetShowCmd(int como);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder icono, int largo, out int indice);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string icono, int indice);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativa, int reservado);
            void Resolve(IntPtr ventana, int banderas);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string archivo);
        }
    }
}
