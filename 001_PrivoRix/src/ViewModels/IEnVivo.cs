using System.Collections.Generic;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una página que se repinta sola cuando la sincronización con la nube (o la planta) toca
/// alguna de las tablas que mira. Se repinta con el mismo <see cref="IRefrescable.Refrescar"/>
/// con que se refresca al abrirla.
/// </summary>
public interface IEnVivo : IRefrescable
{
    /// <summary>Nombres de las tablas que, si cambian, obligan a repintar la página.</summary>
    IReadOnlyCollection<string> TablasQueMira { get; }

    /// <summary>Falso mientras el usuario edita algo (un modal abierto, cambios sin guardar): el refresco queda pendiente.</summary>
    bool PuedeRefrescarSolo { get; }
}
