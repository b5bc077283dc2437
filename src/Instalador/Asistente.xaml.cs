/*
 * Picks one of three pages when opened (link an already installed machine, report it as installed,
 * or ask for the code), and afterwards only shows what Instalacion reports. While the code box
 * changes, the text is reformatted and, once complete, checked against the server, and each
 * keystroke cancels the previous check through _comprobando. Installing and linking each build an
 * Instalacion, subscribe to Cambio, whose events are moved onto the window thread to fill the step
 * list, and await the final Resultado to choose a notice page. MostrarPasos resets
 * _descargaFallida before each run, and MostrarResultado reads it at the end. Posar drives the
 * same display methods with sample values.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalviTix.Instalador {
    /// <summary>
    /// El asistente: pide el código de alta y lo comprueba mientras se escribe, instala DalviTix
    /// mostrando sus pasos, o vincula con el código un equipo que ya lo tiene. Todo el trabajo lo
    /// hace <see cref="Instalacion"/>; esta ventana solo lo enseña.
    /// </summary>
    public partial class Asistente : Window {
        // Valores de muestra para las fotos de las pantallas.
        private const string CodigoDeMuestra = "7M42-9KQT-3MVA";
        private const string NombreDeMuestra = "Ferretería López";
        private const string VersionDeMuestra = "3.2.0";
        /// <summary>
        /// Nine digits, the only form IdDelEquipo accepts; TextoDelId shows it grouped as "730 793
        /// 362".
        /// </summary>
        private const string IdDeMuestra = "730793362";

        /// <summary>
        /// Launch options: the constructor reads them to pick the page, AlInstalar reads Perfil and
        /// MsiLocal, and AlVincular takes its code from here rather than from the text box.
        /// </summary>
        private readonly Arranque _arranque;
        /// <summary>
        /// Four rows that MostrarPaso addresses by the numeric value of Paso, so the labels go in
        /// that order.
        /// </summary>
        private readonly ListaDePasos _pasos;
        /// <summary>La comprobación del código en marcha: una tecla nueva la cancela.</summary>
        private CancellationTokenSource _comprobando;
        /// <summary>
        /// Created for each install and cancelled by AlCancelar; it stays null until the first
        /// install, hence the null-conditional call there.
        /// </summary>
        private CancellationTokenSource _instalando;
        /// <summary>El paso Descargar acabó en fallo: el resultado es la página «sin conexión».</summary>
        private bool _descargaFallida;
        /// <summary>Mientras se pone el código ya formateado en la caja, o la ventana posa para una
        /// foto: no se comprueba nada.</summary>
        private bool _poniendo, _posando;

        public Asistente(Arranque arranque) {
            InitializeComponent();
            _arranque = arranque;
            _pasos = new ListaDePasos(ListaPasos,
                "Descargar DalviTix", "Instalar el programa", "Arrancar el servicio", "Conectar con el servidor");

            // A non-null version means something is already installed.
            var version = Instalacion.VersionInstalada();
            // Order matters: linking wins over the "already installed" notice, and Forzar skips
            // both and goes to the code page. Per the tests: installed, complete code, no Cliente
            // profile gives the link page; installed with no code gives the already-installed
            // page; nothing installed gives the code page.
            if (!arranque.Forzar && Instalacion.TocaVincular(arranque.Codigo, arranque.Perfil))
                MostrarVincular(CodigoDeAlta.Formatear(arranque.Codigo));
            else if (version != null && !arranque.Forzar)
                MostrarYaInstalado(version, Instalacion.IdDelEquipo());
            else
                MostrarCodigo(arranque.Codigo, arranque.CodigoVeniaEnLaDescarga);
        }

        /// <summary>
        /// Exactly one of the three pages is visible afterwards, and the others are Collapsed so
        /// they take no layout space. Hiding PaginaPasos is also what lets the window close again.
        /// </summary>
        private void Mostrar(UIElement pagina) {
            foreach (UIElement p in new[] { PaginaCodigo, PaginaPasos, PaginaAviso })
                p.Visibility = p == pagina ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- El código de alta ---

        private void MostrarCodigo(string codigo, bool veniaEnLaDescarga) {
            Mostrar(PaginaCodigo);
            // The note appears only when the code came with the download.
            NotaCodigo.Visibility = veniaEnLaDescarga ? Visibility.Visible : Visibility.Collapsed;
            // Antes de poner el texto: si cambia, AlEscribirCodigo lo formatea y lo comprueba.
            MostrarComprobacion(CodigoDeAlta.Formatear(codigo), null);
            // A null code becomes empty. Assigning Text raises TextChanged only when it differs
            // from what the box already holds, which is why the status and button were set just
            // above. When it does differ, AlEscribirCodigo reformats the raw code.
            CajaCodigo.Text = codigo ?? "";
        }

        private void AlEscribirCodigo(object sender, TextChangedEventArgs e) {
            // Re-entry guard: assigning Text below raises TextChanged again, so that nested call
            // returns here while the outer call goes on with the formatted code.
            if (_poniendo) return;
            var codigo = CodigoDeAlta.Formatear(CajaCodigo.Text);
            // Example: typing " 7m42 9kqt" formats to "7M42-9KQT", which differs, so the box is
            // rewritten and the caret is put at the end so typing continues after the last
            // character.
            if (codigo != CajaCodigo.Text) {
                _poniendo = true;
                CajaCodigo.Text = codigo;
                CajaCodigo.CaretIndex = codigo.Length;
                _poniendo = false;
            }
            // A check still waiting is cancelled, so its late answer cannot overwrite the state
            // for the new text.
            _comprobando?.Cancel();
            // Clears the status and sets the button from the text alone until an answer arrives.
            MostrarComprobacion(codigo, null);
            // Only complete codes go to the server, and never while posing.
            if (_posando || !CodigoDeAlta.EstaCompleto(codigo)) return;
            Comprobar(codigo);
        }

        private async void Comprobar(string codigo) {
            // The source is also kept in a local because a later keystroke may replace
            // _comprobando before the await returns, and the test below must look at this call's
            // own source.
            var esta = _comprobando = new CancellationTokenSource();
            EstadoCodigo.Text = "Comprobando el código…";
            // With no server answer the result has Valido null (see the tests), so the page stays
            // neutral and installing stays allowed.
            var c = await Instalacion.ComprobarCodigoAsync(codigo, esta.Token);
            // Una tecla posterior ya dejó la página como le toca.
            if (esta.IsCancellationRequested) return;
            MostrarComprobacion(codigo, c);
        }

        /// <summary>
        /// Lo que se sabe del código: válido con el nombre del cliente, no válido, o nada (sin
        /// comprobar o sin respuesta del servidor). Se puede instalar sin código o con uno completo
        /// que el servidor no rechazó.
        /// </summary>
        private void MostrarComprobacion(string codigo, Comprobacion c) {
            // Null when c is null (not checked yet) or when the server gave no verdict.
            var valido = c?.Valido;
            // Only a rejected code is red; a valid code and an unknown one both use green, and the
            // unknown case has empty text.
            EstadoCodigo.Foreground = valido == false ? Brushes.Firebrick : Brushes.SeaGreen;
            EstadoCodigo.Text = valido == true ? (c.Nombre.Length > 0 ? "✓ Código de " + c.Nombre + "." : "✓ Código válido.")
                : valido == false ? "Este código no es válido. Revisa que esté bien escrito o pide uno nuevo en el portal."
                : "";
            // Examples: an empty box enables the button (install without a code); "7M42-9KQT"
            // disables it; a complete code with no answer yet, or no server, enables it; a
            // complete code that was rejected disables it.
            BotonInstalar.IsEnabled = codigo.Length == 0 || (CodigoDeAlta.EstaCompleto(codigo) && valido != false);
        }

        // --- La instalación ---

        private async void AlInstalar(object sender, RoutedEventArgs e) {
            _comprobando?.Cancel();
            // The box holds the formatted code, and it may be empty.
            var opciones = new Opciones {
                Codigo = CajaCodigo.Text,
                Perfil = _arranque.Perfil,
                MsiLocal = _arranque.MsiLocal,
                IconoEnEscritorio = CasillaIcono.IsChecked == true,
            };
            _instalando = new CancellationTokenSource();
            // Resets _descargaFallida and shows the cancel button. From here until a result is
            // shown, closing the window is refused.
            MostrarPasos("Instalando DalviTix", true);
            var instalacion = new Instalacion();
            // Cambio fires on other threads, and AlCambiar moves each event onto the window
            // thread.
            instalacion.Cambio += AlCambiar;
            // El icono del escritorio se da por puesto solo si está: PonerAccesos calla sus fallos.
            MostrarResultado(await instalacion.EjecutarAsync(opciones, _instalando.Token),
                opciones.IconoEnEscritorio && File.Exists(Accesos.AccesosDirectos.Escritorio));
        }

        /// <summary>
        /// Only requests cancellation; the result page appears when EjecutarAsync returns with
        /// Cancelado set.
        /// </summary>
        private void AlCancelar(object sender, RoutedEventArgs e) {
            _instalando?.Cancel();
            BotonCancelar.IsEnabled = false;
            BotonCancelar.Content = "Cancelando…";
        }

        private void MostrarPasos(string titulo, bool cancelable) {
            Mostrar(PaginaPasos);
            TituloPasos.Text = titulo;
            _pasos.Vaciar();
            // Without this reset, a download failure from an earlier run would send a later,
            // unrelated failure to the offline page.
            _descargaFallida = false;
            // Linking passes false: VincularAsync takes no token, so there is nothing to cancel.
            BotonCancelar.Visibility = cancelable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary><see cref="Instalacion.Cambio"/> llega desde otros hilos: pasa al de la ventana.</summary>
        private void AlCambiar(Paso paso, EstadoDePaso estado, string detalle, double avance)
            => Dispatcher.BeginInvoke(new Action(() => MostrarPaso(paso, estado, detalle, avance)));

        /// <summary>
        /// Runs on the window thread through AlCambiar. Every step updates its row, and only
        /// Descargar also drives the progress bar and the failure flag.
        /// </summary>
        private void MostrarPaso(Paso paso, EstadoDePaso estado, string detalle, double avance) {
            _pasos.Poner((int)paso, estado, detalle);
            if (paso != Paso.Descargar) return;
            // Each Descargar event overwrites the flag, so a later Hecho for that step clears an
            // earlier Fallo.
            _descargaFallida = estado == EstadoDePaso.Fallo;
            // Hidden rather than Collapsed keeps the bar's space, so the list does not shift when
            // the bar goes away.
            Barra.Visibility = estado == EstadoDePaso.EnCurso ? Visibility.Visible : Visibility.Hidden;
            // A negative avance means no known size, so the bar animates without a value and Value
            // keeps its last figure. Non-negative values, such as 0.4 in Posar, go straight into
            // Value.
            Barra.IsIndeterminate = avance < 0;
            if (avance >= 0) Barra.Value = avance;
        }

        /// <summary>
        /// Precedence: success, then cancellation, then a failed download, then any other failure.
        /// A cancellation also reports Descargar as Fallo (see the tests), which is why Cancelado
        /// is tested before _descargaFallida. Example: Version "3.2.0", Id "730793362", EnLinea
        /// true and icono false give the version line, the grouped ID and the online sentence, each
        /// separated by a blank line.
        /// </summary>
        private void MostrarResultado(Resultado r, bool icono) {
            if (r.Instalado)
                MostrarAviso("DalviTix está instalado",
                    (r.Version.Length > 0 ? "Versión " + r.Version + ".\n\n" : "")
                    + TextoDelId(r.Id) + "\n\n"
                    + (r.EnLinea ? "El equipo ya está en línea." : "El equipo todavía se está conectando: lo hará solo en unos minutos.")
                    + (icono ? "\n\nTienes el icono de DalviTix en el escritorio." : ""));
            else if (r.Cancelado)
                MostrarAviso("Instalación cancelada", "No se terminó de instalar DalviTix. Puedes volver a abrir el instalador cuando quieras.");
            else if (_descargaFallida)
                MostrarAviso("Sin conexión", r.Error);
            else
                MostrarAviso("No se pudo instalar DalviTix", r.Error + "\n\nEl detalle quedó guardado en:\n" + r.Registro);
        }

        // --- Ya instalado y vincular ---

        private void MostrarYaInstalado(string version, string id)
            => MostrarAviso("DalviTix ya está instalado",
                "Este equipo ya tiene DalviTix (versión " + version + ").\n\n" + TextoDelId(id));

        private void MostrarVincular(string codigo) {
            MostrarAviso("Vincular este equipo",
                "DalviTix ya está instalado en este equipo.\n\n¿Lo vinculo con el código " + codigo + "?");
            // Must come after MostrarAviso, which collapses this button on every notice page.
            BotonVincular.Visibility = Visibility.Visible;
        }

        private async void AlVincular(object sender, RoutedEventArgs e) {
            // Uses the code from the launch options, the one shown on the link page, not the text
            // box.
            var opciones = new Opciones { Codigo = _arranque.Codigo, Perfil = _arranque.Perfil };
            // Not cancelable: the steps page stays up, and closing is refused, until VincularAsync
            // returns.
            MostrarPasos("Vinculando este equipo", false);
            var instalacion = new Instalacion();
            instalacion.Cambio += AlCambiar;
            MostrarVinculado(await instalacion.VincularAsync(opciones));
        }

        private void MostrarVinculado(Resultado r) {
            // Precedence: the operation failing outright, then a confirmed link, then a machine
            // owned by another client, then a code the server rejected, and otherwise a code saved
            // but not yet confirmed. Per the tests, an unknown code still leaves Instalado true
            // and sets an error, so it lands on the "not valid" page.
            if (!r.Instalado)
                MostrarAviso("No se pudo vincular este equipo", r.Error + "\n\nEl detalle quedó guardado en:\n" + r.Registro);
            else if (r.Vinculado)
                MostrarAviso("Equipo vinculado", "El servidor confirmó que este equipo quedó vinculado.\n\n" + TextoDelId(r.Id));
            else if (r.DeOtro)
                MostrarAviso("Este equipo ya es de otro cliente",
                    "El servidor dice que este equipo está vinculado a otro cliente, así que el código no se aplicó.\n\n" + TextoDelId(r.Id));
            else if (r.Error.Length > 0)
                MostrarAviso("El código no es válido", r.Error);
            else
                MostrarAviso("Código guardado",
                    "El código quedó guardado en este equipo. Se conectará solo y aparecerá en el portal en unos minutos.");
        }

        /// <summary>
        /// IdDelEquipo returns an empty string unless the stored ID has nine digits, so an empty ID
        /// gets the sentence about receiving an ID later.
        /// </summary>
        private static string TextoDelId(string id)
            => id.Length > 0 ? "ID de este equipo: " + CodigoDeAlta.IdLegible(id) : "El equipo recibirá su ID al conectarse.";

        private void MostrarAviso(string titulo, string texto) {
            Mostrar(PaginaAviso);
            TituloAviso.Text = titulo;
            TextoAviso.Text = texto;
            // Every notice page starts with the link button hidden, and MostrarVincular shows it
            // again afterwards.
            BotonVincular.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Close still goes through AlCerrarLaVentana, which refuses only while the steps page is
        /// visible.
        /// </summary>
        private void AlCerrar(object sender, RoutedEventArgs e) => Close();

        /// <summary>Mientras se ven los pasos, se instala o se vincula: cerrar la ventana terminaría
        /// el programa a mitad (sin accesos directos, o con el servicio parado).</summary>
        private void AlCerrarLaVentana(object sender, CancelEventArgs e)
            => e.Cancel = PaginaPasos.Visibility == Visibility.Visible;

        // --- Las fotos ---

        /// <summary>Deja la ventana en la pantalla que se pide, con valores de muestra y por los mismos
        /// métodos que en el uso real, sin comprobar, bajar ni instalar nada.</summary>
        public void Posar(string puesto) {
            // Never cleared here, so once the window has posed it checks no codes.
            // AlEscribirCodigo skips the checks, and nothing below starts a download or an
            // install.
            _posando = true;
            // Sample success used by the two "listo" cases.
            var listo = new Resultado { Instalado = true, EnLinea = true, Version = VersionDeMuestra, Id = IdDeMuestra };
            // A name that matches no case leaves the window on its opening page.
            switch (puesto) {
                case "1-codigo-vacio":
                    MostrarCodigo("", false);
                    break;
                case "2-codigo-valido":
                case "13-con-icono":
                    // _posando makes AlEscribirCodigo skip the server check, and the next line
                    // supplies the answer the check would give.
                    MostrarCodigo(CodigoDeMuestra, false);
                    MostrarComprobacion(CodigoDeMuestra, new Comprobacion { Valido = true, Nombre = NombreDeMuestra });
                    // Cases 2 and 13 differ only in this checkbox.
                    CasillaIcono.IsChecked = puesto == "13-con-icono";
                    break;
                case "3-codigo-malo":
                    MostrarCodigo(CodigoDeMuestra, false);
                    MostrarComprobacion(CodigoDeMuestra, new Comprobacion { Valido = false });
                    break;
                case "4-descargando":
                    MostrarPasos("Instalando DalviTix", true);
                    MostrarPaso(Paso.Descargar, EstadoDePaso.EnCurso, "12 de 30 MB", 0.4);
                    break;
                case "5-instalando":
                    MostrarPasos("Instalando DalviTix", true);
                    MostrarPaso(Paso.Descargar, EstadoDePaso.Hecho, "30 MB", 1);
                    // Instalar is not Descargar, so the -1 leaves the bar alone; the Hecho above
                    // already hid it.
                    MostrarPaso(Paso.Instalar, EstadoDePaso.EnCurso, "Copiando archivos y registrando el servicio…", -1);
                    break;
                case "6-listo":
                case "14-listo-con-icono":
                    // The icon flag is passed directly instead of testing whether the desktop file
                    // exists.
                    MostrarResultado(listo, puesto == "14-listo-con-icono");
                    break;
                case "7-sin-conexion":
                    MostrarPasos("Instalando DalviTix", true);
                    // This Fallo sets _descargaFallida, so the result below, neither installed nor
                    // cancelled, lands on the "Sin conexión" page and shows only Error.
                    MostrarPaso(Paso.Descargar, EstadoDePaso.Fallo, "", -1);
                    MostrarResultado(new Resultado {
                        Error = "No se pudo descargar DalviTix. Revisa la conexión a internet de este equipo e inténtalo otra vez.",
                    }, false);
                    break;
                case "8-error":
                    // With no failed download recorded, the generic failure page adds the log
                    // path.
                    MostrarResultado(new Resultado {
                        Error = "No se pudo terminar la instalación en este equipo.", Registro = Instalacion.RutaDelDetalle,
                    }, false);
                    break;
                case "9-ya-instalado":
                    MostrarYaInstalado(VersionDeMuestra, IdDeMuestra);
                    break;
                case "10-vincular":
                    MostrarVincular(CodigoDeMuestra);
                    break;
                case "11-vinculando":
                    MostrarPasos("Vinculando este equipo", false);
                    // Linking reuses the same four rows with different details; the Hecho on
                    // Descargar hides the bar.
                    MostrarPaso(Paso.Descargar, EstadoDePaso.Hecho, "Versión " + VersionDeMuestra, 1);
                    MostrarPaso(Paso.Instalar, EstadoDePaso.Hecho, "Guardado", -1);
                    MostrarPaso(Paso.Arrancar, EstadoDePaso.Hecho, "El servicio está corriendo", -1);
                    MostrarPaso(Paso.Conectar, EstadoDePaso.EnCurso, "Esperando a que el equipo se presente con su código…", -1);
                    break;
                case "12-vinculado":
                    // Vinculado true together with Instalado true takes the "Equipo vinculado"
                    // branch.
                    MostrarVinculado(new Resultado { Instalado = true, Vinculado = true, Id = IdDeMuestra });
                    break;
            }
        }

        public void Fotografiar(string ruta) => ListaDePasos.Fotografiar(this, ruta);
    }
}
