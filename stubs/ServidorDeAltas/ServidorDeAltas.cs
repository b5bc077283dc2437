// Servidor de pruebas (stand-in, no es el de verdad): hace de servidor de descargas y altas de DalviTix en
// 127.0.0.1, para que el instalador se pruebe sin él. Sirve /update/DalviTix.msi y contesta /alta/comprobar
// con los códigos y equipos de un archivo de datos (altas.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalviTix.Pruebas
{
    public sealed class ServidorDeAltas : IDisposable
    {
        private readonly HttpListener _oyente = new HttpListener();
        /// <summary>Cada código, con el nombre de su cliente.</summary>
        private readonly Dictionary<string, string> _codigos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Cada equipo, con el código al que está vinculado ("" si a ninguno).</summary>
        private readonly Dictionary<string, string> _equipos = new Dictionary<string, string>();
        private readonly byte[] _paquete;

        /// <summary>La dirección a la que apuntar DALVITIX_SERVIDOR.</summary>
        public string Direccion { get; }

        /// <summary>
        /// Escucha en 127.0.0.1 en el puerto dado. <paramref name="altas"/> tiene una línea por dato:
        /// «codigo CÓDIGO Nombre del cliente» o «equipo ID [CÓDIGO]»; las que empiezan por # no cuentan.
        /// Sin <paramref name="paquete"/>, sirve uno de relleno con la firma de un MSI.
        /// </summary>
        public ServidorDeAltas(int puerto, string altas, byte[] paquete = null)
        {
            foreach (var linea in File.ReadAllLines(altas, Encoding.UTF8))
            {
                var partes = linea.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length < 2 || partes[0].StartsWith("#")) continue;
                if (partes[0] == "codigo") _codigos[partes[1]] = partes.Length > 2 ? partes[2].Trim() : "";
                else if (partes[0] == "equipo") _equipos[partes[1]] = partes.Length > 2 ? partes[2].Trim() : "";
            }
            _paquete = paquete ?? PaqueteDeRelleno();
            Direccion = "http://127.0.0.1:" + puerto;
            _oyente.Prefixes.Add(Direccion + "/");
            _oyente.Start();
            new Thread(Escuchar) { IsBackground = true, Name = "servidor-de-altas" }.Start();
        }

        /// <summary>No es un MSI de verdad: la firma de un archivo compuesto OLE y un mega en blanco.</summary>
        public static byte[] PaqueteDeRelleno()
        {
            var paquete = new byte[1048576];
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(paquete, 0);
            return paquete;
        }

        private void Escuchar()
        {
            while (_oyente.IsListening)
            {
                HttpListenerContext peticion;
                try { peticion = _oyente.GetContext(); }
                catch { return; }    // parado
                try { Atender(peticion); }
                catch { try { peticion.Response.Abort(); } catch { } }
            }
        }

        private void Atender(HttpListenerContext peticion)
        {
            var respuesta = peticion.Response;
            var ruta = peticion.Request.Url.AbsolutePath;
            byte[] cuerpo;
            if (peticion.Request.HttpMethod == "GET" && ruta == "/update/DalviTix.msi")
            {
                respuesta.ContentType = "application/octet-stream";
                cuerpo = _paquete;
            }
            else if (peticion.Request.HttpMethod == "POST" && ruta == "/alta/comprobar")
            {
                string pedido;
                using (var lector = new StreamReader(peticion.Request.InputStream, Encoding.UTF8)) pedido = lector.ReadToEnd();
                respuesta.ContentType = "application/json; charset=utf-8";
                cuerpo = Encoding.UTF8.GetBytes(Comprobar(Campo(pedido, "codigo"), Campo(pedido, "equipo")));
            }
            else
            {
                respuesta.StatusCode = 404;
                cuerpo = new byte[0];
            }
            respuesta.ContentLength64 = cuerpo.Length;
            respuesta.OutputStream.Write(cuerpo, 0, cuerpo.Length);
            respuesta.Close();
        }

        /// <summary>La respuesta a un código y, si viene, a un equipo: de quién es el equipo frente a ese código.</summary>
        private string Comprobar(string codigo, string equipo)
        {
            if (!_codigos.TryGetValue(codigo, out var nombre)) return "{\"valido\":false}";
            var json = new StringBuilder("{\"valido\":true");
            if (equipo.Length > 0)
            {
                var deQuien = !_equipos.TryGetValue(equipo, out var suyo) ? "nuevo"
                    : suyo.Length == 0 ? "libre"
                    : string.Equals(suyo, codigo, StringComparison.OrdinalIgnoreCase) ? "tuyo" : "otro";
                json.Append(",\"equipo\":\"").Append(deQuien).Append('"');
            }
            json.Append(",\"nombre\":\"").Append(nombre.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"}");
            return json.ToString();
        }

        /// <summary>El texto de un campo del JSON que manda el instalador, o "" si no viene.</summary>
        private static string Campo(string json, string nombre)
        {
            var m = Regex.Match(json, "\"" + nombre + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        public void Dispose() => _oyente.Close();

        /// <summary>ServidorDeAltas PUERTO [ALTAS] [PAQUETE]: escucha hasta que se cierre.</summary>
        public static void Main(string[] args)
        {
            var altas = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "altas.txt");
            var paquete = args.Length > 2 ? File.ReadAllBytes(args[2]) : null;
            using var servidor = new ServidorDeAltas(int.Parse(args[0]), altas, paquete);
            Console.WriteLine("Servidor de pruebas en " + servidor.Direccion + " (DALVITIX_SERVIDOR=" + servidor.Direccion + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
