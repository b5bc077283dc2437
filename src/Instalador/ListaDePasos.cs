using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalviTix.Instalador
{
    /// <summary>
    /// Lo que comparten las ventanas Asistente y Quitar: la lista de los pasos de una tarea, cada uno
    /// con su estado y su detalle, y la foto de la ventana.
    /// </summary>
    internal sealed class ListaDePasos
    {
        private readonly TextBlock[] _marcas;
        private readonly TextBlock[] _detalles;

        /// <summary>Pone en <paramref name="donde"/> una fila por paso, todos aún por hacer.</summary>
        public ListaDePasos(Panel donde, params string[] nombres)
        {
            _marcas = new TextBlock[nombres.Length];
            _detalles = new TextBlock[nombres.Length];
            for (var i = 0; i < nombres.Length; i++)
            {
                var fila = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                _marcas[i] = new TextBlock { Width = 26, FontSize = 16, FontWeight = FontWeights.Bold };
                DockPanel.SetDock(_marcas[i], Dock.Left);
                fila.Children.Add(_marcas[i]);
                var textos = new StackPanel();
                textos.Children.Add(new TextBlock { Text = nombres[i], FontSize = 14 });
                _detalles[i] = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
                textos.Children.Add(_detalles[i]);
                fila.Children.Add(textos);
                donde.Children.Add(fila);
            }
            Vaciar();
        }

        /// <summary>Todos los pasos por hacer, sin detalle.</summary>
        public void Vaciar()
        {
            for (var i = 0; i < _marcas.Length; i++) Poner(i, null, "");
        }

        /// <summary>El estado y el detalle de un paso; sin estado, por hacer.</summary>
        public void Poner(int paso, EstadoDePaso? estado, string detalle)
        {
            _marcas[paso].Text = estado switch
            {
                EstadoDePaso.EnCurso => "▸",
                EstadoDePaso.Hecho => "✓",
                EstadoDePaso.Aviso => "!",
                EstadoDePaso.Fallo => "✗",
                _ => "·",
            };
            _marcas[paso].Foreground = estado switch
            {
                EstadoDePaso.EnCurso => Brushes.SteelBlue,
                EstadoDePaso.Hecho => Brushes.SeaGreen,
                EstadoDePaso.Aviso => Brushes.DarkOrange,
                EstadoDePaso.Fallo => Brushes.Firebrick,
                _ => Brushes.Gray,
            };
            _detalles[paso].Text = detalle ?? "";
        }

        /// <summary>Guarda en PNG lo que muestra la ventana, a su tamaño.</summary>
        public static void Fotografiar(Window ventana, string ruta)
        {
            var foto = new RenderTargetBitmap((int)ventana.ActualWidth, (int)ventana.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            foto.Render(ventana);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(foto));
            using var archivo = File.Create(ruta);
            png.Save(archivo);
        }
    }
}
