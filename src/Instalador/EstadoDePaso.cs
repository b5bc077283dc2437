namespace DalviTix.Instalador
{
    /// <summary>Cómo va un paso de la instalación o de la desinstalación.</summary>
    public enum EstadoDePaso { EnCurso, Hecho, Aviso, Fallo }
}
