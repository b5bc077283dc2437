// Pruebas del código de alta: cómo se escribe, cómo se lee del nombre del archivo y el ID legible.
using DalviTix.Instalador;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalviTix.Instalador.Tests
{
    /// <summary>
    /// The assembly-level attribute above turns off parallel runs for every test class in this
    /// assembly. The classes share the machine data folder, the DALVITIX_SERVIDOR variable and a
    /// registry key.
    /// </summary>
    public class CodigoDeAltaTests
    {
        /// <summary>
        /// Uppercases, drops spaces and accented letters, and puts a hyphen after every four
        /// characters. For example, " 7m42 9kqt-3mva x" ends as three groups with the trailing x
        /// gone, and null gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("7m42", "7M42")]
        [InlineData("7m429kqt", "7M42-9KQT")]
        [InlineData(" 7m42 9kqt-3mva x", "7M42-9KQT-3MVA")]
        [InlineData("7ñ4é2", "742")]
        [InlineData(null, "")]
        public void Formatear_PoneMayusculasYGuiones(string tecleado, string esperado)
            => Assert.Equal(esperado, CodigoDeAlta.Formatear(tecleado));

        /// <summary>
        /// Case does not matter, but the exact grouped form does: a missing character or a leading
        /// space fails.
        /// </summary>
        [Theory]
        [InlineData("7M42-9KQT-3MVA", true)]
        [InlineData("7m42-9kqt-3mva", true)]
        [InlineData("7M42-9KQT-3MV", false)]
        [InlineData("7M42-9KQT-3MV1", false)]   // sin 1, 0, I ni O
        [InlineData(" 7M42-9KQT-3MVA", false)]
        [InlineData(null, false)]
        public void EstaCompleto(string codigo, bool completo)
            => Assert.Equal(completo, CodigoDeAlta.EstaCompleto(codigo));

        /// <summary>
        /// Case-insensitive, and a trailing " (1)" is ignored. The code must follow the Cliente
        /// prefix directly, so an X before it gives null.
        /// </summary>
        [Theory]
        [InlineData("DalviTix-Cliente-7m42-9kqt-3mva", "7M42-9KQT-3MVA")]
        [InlineData("DalviTix-Cliente-7M42-9KQT-3MVA (1)", "7M42-9KQT-3MVA")]
        [InlineData("DalviTix-X7M42-9KQT-3MVA", null)]
        [InlineData("DalviTix-Instalar", null)]
        [InlineData("", null)]
        public void DeNombreDeArchivo(string nombre, string codigo)
            => Assert.Equal(codigo, CodigoDeAlta.DeNombreDeArchivo(nombre));

        /// <summary>
        /// Accepts a space or a hyphen between the words, in any case; a longer word such as
        /// Clientes does not match.
        /// </summary>
        [Theory]
        [InlineData("DalviTix-Cliente-7M42-9KQT-3MVA", true)]
        [InlineData("dalvitix cliente", true)]
        [InlineData("DalviTix-Clientes", false)]
        [InlineData(null, false)]
        public void NombreEsDeCliente(string nombre, bool esDeCliente)
            => Assert.Equal(esDeCliente, CodigoDeAlta.NombreEsDeCliente(nombre));

        /// <summary>
        /// Removes hyphens and spaces, then groups nine digits in threes; other lengths are only
        /// trimmed.
        /// </summary>
        [Theory]
        [InlineData("730793362", "730 793 362")]
        [InlineData("730-793-362", "730 793 362")]
        [InlineData(" 12345 ", "12345")]
        [InlineData(null, "")]
        public void IdLegible(string id, string legible)
            => Assert.Equal(legible, CodigoDeAlta.IdLegible(id));
    }
}
