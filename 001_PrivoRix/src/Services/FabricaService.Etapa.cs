namespace PrivoRix.Services;

public class FabricaService
{
    /// <summary>Etapa del camino de fabricacion.</summary>
    public class Etapa
    {
        /// <summary>
        /// Defaults to empty so a stage name is never null when shown or bound.
        /// </summary>
        public string Nombre { get; set; } = "";
    }
}
