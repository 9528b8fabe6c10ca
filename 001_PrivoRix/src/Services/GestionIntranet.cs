using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Anotaciones que deja el sistema en la ficha de un postulante.</summary>
public static class GestionIntranet
{
    /// <summary>
    /// Deja una línea con fecha al final de la nota de la ficha del postulante
    /// (<c>postulantes_rrhh.nota_adicional</c>), sin borrar lo que ya había.
    /// </summary>
    public static void EstampaEnFicha(long postulanteId, string texto)
    {
        if (postulanteId <= 0 || string.IsNullOrWhiteSpace(texto)) return;
        var linea = DateTime.Now.ToString("dd-MM-yyyy HH:mm") + " " + texto.Trim();
        using var cn = Db.Open();
        Db.Execute(cn,
            "UPDATE postulantes_rrhh SET nota_adicional = CASE WHEN COALESCE(nota_adicional, '') = '' THEN $l " +
            "ELSE nota_adicional || char(10) || $l END, updated_at = datetime('now','localtime') WHERE id = $id",
            ("$l", linea), ("$id", postulanteId));
    }
}
