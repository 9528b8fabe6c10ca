namespace PrivoRix.ViewModels;

/// <summary>
/// Una línea de un documento plantilla.
/// </summary>
public class LineaDocumento
{
	public long Id { get; init; }
	public int Numero { get; init; }
	public string Titulo { get; init; } = "";
	public string Texto { get; init; } = "";
	public string Grupo { get; init; } = "";
	public string Repite { get; init; } = "";
	public bool SeRepite { get; init; }

	public bool TieneTexto => Texto.Length > 0;
	public bool TieneGrupo => Grupo.Length > 0;
	/// <summary>
	/// Empty when SeRepite is false, whatever Repite holds; otherwise Repite is lowercased, e.g.
	/// "Piso" gives "En cada piso".
	/// </summary>
	public string RepiteTexto => SeRepite ? "En cada " + Repite.ToLowerInvariant() : "";
}

/// <summary>
/// Una tarjeta de la lista de documentos plantilla o de instrucción.
/// </summary>
public class DocumentoTarjeta
{
	public long Id { get; init; }
	public bool EsProtocolo { get; init; }
	public string Titulo { get; init; } = "";
	public string Referencia { get; init; } = "";
	public string Autor { get; init; } = "";
	public string Detalle { get; init; } = "";
	/// <summary>
	/// Defaults to true, so a card built without Activo counts as active and Inactivo is false.
	/// </summary>
	public bool Activo { get; init; } = true;

	public bool TieneReferencia => Referencia.Length > 0;
	public bool TieneAutor => Autor.Length > 0;
	public bool Inactivo => !Activo;
}
