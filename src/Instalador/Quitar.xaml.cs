using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace DalviTix.Instalador {
    /// <summary>
    /// «Quitar DalviTix» con ventana: pregunta qué quitar, lo quita con
    /// <see cref="Desinstalacion"/> mostrando sus pasos y dice cómo fue.
    /// </summary>
    public partial class Quitar : Window {
        private readonly ListaDePasos _pasos;

        public Quitar() {
            InitializeComponent();
            _pasos = new ListaDePasos(ListaPasos,
                "Quitarlo del portal", "Quitar el programa y el servicio", "Borrar la identidad del equipo", "Red de administración");
            var deSerie = new Desinstalacion.Opciones();
            CasillaIdentidad.IsChecked = deSerie.BorrarIdentidad;
            CasillaRed.IsChecked = deSerie.QuitarRed;
        }

        private void Mostrar(UIElement pagina) {
            foreach (UIElement p in new UIElement[] { PaginaPreguntar, PaginaPasos, PaginaFinal })
                p.Visibility = p == pagina ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void AlQuitar(object sender, RoutedEventArgs e) {
            var opciones = new Desinstalacion.Opciones {
                BorrarIdentidad = CasillaIdentidad.IsChecked == true,
                QuitarRed = CasillaRed.IsChecked == true,
            };
            Mostrar(PaginaPasos);
            var desinstalacion = new Desinstalacion();
            // Cambio llega desde el hilo que quita: pasa al de la ventana.
            desinstalacion.Cambio += (paso, estado, detalle)
                => Dispatcher.BeginInvoke(new Action(() => MostrarPaso(paso, estado, detalle)));
            // Ejecutar bloquea: va fuera del hilo de la ventana.
            MostrarResultado(await Task.Run(() => desinstalacion.Ejecutar(opciones)));
        }

        private void MostrarPaso(Desinstalacion.Paso paso, EstadoDePaso estado, string detalle)
            => _pasos.Poner((int)paso, estado, detalle);

        private void MostrarResultado(Desinstalacion.Resultado r) {
            Mostrar(PaginaFinal);
            var reiniciar = r.HayQueReiniciar
                ? "\n\nReinicia Windows cuando puedas: así se borra lo que estaba en uso." : "";
            if (!r.Ok) {
                TituloFinal.Text = "No se pudo quitar DalviTix";
                TextoFinal.Text = r.Error + "\n\nEl detalle quedó guardado en:\n" + r.Registro;
            } else if (r.Avisos.Count > 0) {
                TituloFinal.Text = "DalviTix quitado, con avisos";
                TextoFinal.Text = "DalviTix ya no está en este equipo, pero quedó algo por hacer:\n\n• "
                    + string.Join("\n• ", r.Avisos) + reiniciar;
            } else {
                TituloFinal.Text = "DalviTix quitado";
                TextoFinal.Text = "DalviTix ya no está en este equipo." + reiniciar;
            }
        }

        private void AlCerrar(object sender, RoutedEventArgs e) => Close();

        /// <summary>Mientras se ven los pasos, se está quitando: cerrar la ventana terminaría el
        /// programa y dejaría el equipo a medio quitar.</summary>
        private void AlCerrarLaVentana(object sender, CancelEventArgs e)
            => e.Cancel = PaginaPasos.Visibility == Visibility.Visible;

        /// <summary>Deja la ventana en la pantalla que se pide, con valores de muestra y por los mismos
        /// métodos que en el uso real, sin quitar nada.</summary>
        public void Posar(string puesto) {
            switch (puesto) {
                case "q1-preguntar":
                    Mostrar(PaginaPreguntar);
                    break;
                case "q2-quitando":
                    Mostrar(PaginaPasos);
                    MostrarPaso(Desinstalacion.Paso.Portal, EstadoDePaso.Hecho, "Ya no aparece en el portal.");
                    MostrarPaso(Desinstalacion.Paso.Programa, EstadoDePaso.EnCurso, "");
                    break;
                case "q3-listo":
                    MostrarResultado(new Desinstalacion.Resultado { Ok = true });
                    break;
                case "q4-con-aviso":
                    var conAviso = new Desinstalacion.Resultado { Ok = true };
                    conAviso.Avisos.Add("No se pudo quitar del portal (" + Desinstalacion.MotivoDeLaBaja("sin-conexion") + "). "
                        + "Quítalo desde el portal: Equipos → abre el equipo → Eliminar.");
                    MostrarResultado(conAviso);
                    break;
                case "q5-error":
                    MostrarResultado(new Desinstalacion.Resultado {
                        Error = "Windows no pudo desinstalar el programa (código 1603).", Registro = Desinstalacion.RutaDelRegistro,
                    });
                    break;
            }
        }

        public void Fotografiar(string ruta) => ListaDePasos.Fotografiar(this, ruta);
    }
}
