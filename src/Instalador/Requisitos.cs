using System;
using Microsoft.Win32;

namespace DalviTix.Instalador
{
    /// <summary>
    /// Lo que el equipo necesita antes de instalar: el .NET Framework, que Windows anota con su número
    /// «Release» en el registro.
    /// </summary>
    public static class Requisitos
    {
        /// <summary>El Release mínimo de cada versión, de la más nueva a la más vieja.</summary>
        private static readonly (int Release, string Version)[] Versiones =
        {
            (533320, "4.8.1"), (528040, "4.8"), (461808, "4.7.2"), (461308, "4.7.1"), (460798, "4.7"),
            (394802, "4.6.2"), (394254, "4.6.1"), (393295, "4.6"), (379893, "4.5.2"), (378675, "4.5.1"),
            (378389, "4.5"),
        };

        /// <summary>El Release del .NET Framework 4 instalado (vista de 64 bits), o 0 si no está o no se puede leer.</summary>
        public static int NetRelease()
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var clave = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                return clave?.GetValue("Release") is int release ? release : 0;
            }
            catch { return 0; }
        }

        /// <summary>Si basta para instalar: 4.5 o posterior.</summary>
        public static bool NetAlcanza(int net) => net >= 378389;

        /// <summary>La versión en palabras: «4.8», o «4.0 o anterior» sin Release.</summary>
        public static string NetEnPalabras(int net)
        {
            foreach (var (release, version) in Versiones)
                if (net >= release) return version;
            return "4.0 o anterior";
        }
    }
}
