namespace DalviTix.Instalador
{
    /// <summary>Los pasos de la instalación, en su orden, de los que avisa <see cref="Instalacion.Cambio"/>.</summary>
    public enum Paso { Descargar, Instalar, Arrancar, Conectar }
}
