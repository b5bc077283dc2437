/*
 * Server's reply to a code check, filled in by LeerRespuesta.
 */
using System.Net.Http;

namespace DalviTix.Instalador
{
    public sealed class Comprobacion
    {
        /// <summary>
        /// Stays null when no reply carried a readable "valido" value.
        /// </summary>
        public bool? Valido;
        public string Nombre = "";
        public string Equipo = "";
    }
}
