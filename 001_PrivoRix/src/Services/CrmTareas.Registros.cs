namespace PrivoRix.Services;

/// <summary>Tipo (carpeta) de tarea del catálogo tareas_tipos.</summary>
public sealed record TipoTarea(long Id, string Nombre, string Icono, string Color, bool Activo, long Orden);

/// <summary>Comentario de una tarea (tareas_comentarios).</summary>
public sealed record ComentarioTarea(long Id, long TareaId, string Usuario, string Mensaje, DateTime? CreatedAt);

/// <summary>Archivo adjunto a una tarea (tareas_adjuntos; el contenido se lee aparte).</summary>
public sealed record AdjuntoTarea(long Id, long TareaId, string Filename, string OriginalName, string MimeType,
    long SizeBytes, DateTime? CreatedAt);
