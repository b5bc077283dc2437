using System;
using System.Net.Http;

namespace DalviTix.Instalador
{
    /// <summary>
    /// With MsiLocal null the package is downloaded. Codigo and Perfil start empty, not null.
    /// </summary>
    public sealed class Opciones
    {
        /// <summary>Si no es null, se usa ese MSI y no se baja nada (instalador sin conexión).</summary>
        public string MsiLocal;
        public bool IconoEnEscritorio;
        public string Codigo = "";
        public string Perfil = "";
    }

    /// <summary>
    /// Every text field starts empty except Registro, which stays null until set.
    /// </summary>
    public sealed class Resultado
    {
        public bool Instalado;
        public bool EnLinea;
        public bool Cancelado;
        public string Registro;
        /// <summary>El equipo quedó vinculado al portal.</summary>
        public bool Vinculado;
        /// <summary>El código era de otro cliente: no se puso (y avisa).</summary>
        public bool DeOtro;
        public string Id = "";
        public string Version = "";
        public string Error = "";
    }
}
