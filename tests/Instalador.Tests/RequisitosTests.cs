// Pruebas de los requisitos: el .NET Framework que Windows anota en el registro, y sus umbrales.
using DalviTix.Instalador;
using Microsoft.Win32;
using Xunit;

namespace DalviTix.Instalador.Tests
{
    /// <summary>
    /// Tests Requisitos against the 64-bit HKLM registry view. One test writes and then deletes the
    /// Release DWORD under the v4 Full key, and checks that NetRelease returns the written value,
    /// then zero. The other test checks NetAlcanza and NetEnPalabras on both sides of each
    /// threshold.
    /// </summary>
    public class RequisitosTests
    {
        private const string Clave = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        [Fact]
        public void NetRelease_LeeElReleaseDelRegistro_YCeroSinEl()
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The test writes to the machine's real registry, so it saves any existing Release
            // value here for the finally block to restore.
            var antes = hklm.OpenSubKey(Clave)?.GetValue("Release");
            try
            {
                using (var clave = hklm.CreateSubKey(Clave)) clave.SetValue("Release", 528040, RegistryValueKind.DWord);
                Assert.Equal(528040, Requisitos.NetRelease());
                // Only the value is deleted and the key stays, so this step checks that a missing
                // value gives zero.
                using (var clave = hklm.CreateSubKey(Clave)) clave.DeleteValue("Release");
                Assert.Equal(0, Requisitos.NetRelease());
            }
            finally
            {
                if (antes != null) using (var clave = hklm.CreateSubKey(Clave)) clave.SetValue("Release", antes, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The pairs 378388/378389 and 533319/533320 are one apart, which fixes each boundary
        /// exactly.
        /// </summary>
        [Theory]
        [InlineData(0, false, "4.0 o anterior")]
        [InlineData(378388, false, "4.0 o anterior")]
        [InlineData(378389, true, "4.5")]
        [InlineData(394801, true, "4.6.1")]
        [InlineData(528040, true, "4.8")]
        [InlineData(533319, true, "4.8")]
        [InlineData(533320, true, "4.8.1")]
        public void Umbrales(int release, bool alcanza, string enPalabras)
        {
            Assert.Equal(alcanza, Requisitos.NetAlcanza(release));
            Assert.Equal(enPalabras, Requisitos.NetEnPalabras(release));
        }
    }
}
