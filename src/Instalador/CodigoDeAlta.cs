using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DalviTix.Instalador
{
    /// <summary>
    /// El código de alta, con la forma 7M42-9KQT-3MVA, que el portal da con cada instalador.
    /// </summary>
    public static class CodigoDeAlta
    {
        // Sin I, O, 0 ni 1. Así el cliente lo lee y lo copia sin confundirse.
        private const string Grupo = "[A-HJKMNP-Z2-9]{4}";

        /// <summary>
        /// Anchored at both ends, so a code with surrounding spaces or extra text fails. IgnoreCase
        /// lets a lowercase entry pass.
        /// </summary>
        private static readonly Regex Entero = new Regex(
            "^" + Grupo + "-" + Grupo + "-" + Grupo + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // El nombre del instalador puede llevar el código (así va ya escrito, y no hay que
        // pedírselo al cliente): "DalviTix-Cliente-7M42-9KQT-3MVA.exe". Para reconocerlo
        // no vale cualquier secuencia: tiene que ir separada de letras y números.
        private static readonly Regex EnNombre = new Regex(
            "(?<![A-Za-z0-9])(" + Grupo + "-" + Grupo + "-" + Grupo + ")(?![A-Za-z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>El código que lleva el nombre del archivo, o null si no lleva ninguno.</summary>
        public static string DeNombreDeArchivo(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return null;
            var m = EnNombre.Match(nombre);
            // Upper-cased so that a code taken from the file name has the same form as one typed
            // and run through Formatear.
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
        }

        /// <summary>Si el nombre lleva la palabra "cliente" suelta.</summary>
        public static bool NombreEsDeCliente(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return false;
            return Regex.IsMatch(nombre, @"(?<![A-Za-z0-9])cliente(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Lo que se va tecleando, en mayúsculas y con los guiones puestos solos. Quita todo lo
        /// que no sea letra o número ASCII y se queda con los 12 primeros.
        /// </summary>
        public static string Formatear(string texto)
        {
            var sb = new StringBuilder(14);
            int letras = 0;
            foreach (var c in texto ?? "")
            {
                // The ASCII limit drops accented letters and non-Latin digits that
                // char.IsLetterOrDigit accepts. I, O, 0 and 1 still get through here; only
                // EstaCompleto rejects them.
                if (char.IsLetterOrDigit(c) && c <= '\u007F')
                {
                    // Anything after the twelfth character is ignored. For example, "7m42 9kqt
                    // 3mva x" gives "7M42-9KQT-3MVA", which is 14 characters and matches the
                    // builder's capacity.
                    if (letras == 12) break;
                    // A dash goes before the 5th and the 9th character, never at the end. Eight
                    // characters give "ABCD-EFGH" with no trailing dash.
                    if (letras > 0 && letras % 4 == 0) sb.Append('-');
                    sb.Append(char.ToUpperInvariant(c));
                    letras++;
                }
            }
            return sb.ToString();
        }

        /// <summary>Si ya está completo, en el formato con guiones.</summary>
        public static bool EstaCompleto(string texto) => texto != null && Entero.IsMatch(texto);

        /// <summary>
        /// El ID de Dalvitix, legible para leerlo por teléfono: 730793362 se dice mal de
        /// corrido, se dice como "730 793 362". No toca los IDs que no son de este sistema.
        /// </summary>
        public static string IdLegible(string id)
        {
            var digitos = new StringBuilder();
            foreach (var c in id ?? "")
                if (char.IsDigit(c)) digitos.Append(c);
            // Non-digits are dropped first, so "730-793-362" also gives "730 793 362". Any count
            // other than 9 returns the input trimmed, and null returns "".
            if (digitos.Length != 9) return (id ?? "").Trim();
            return digitos.ToString(0, 3) + " " + digitos.ToString(3, 3) + " " + digitos.ToString(6, 3);
        }
    }
}
