namespace PrivoRix.Services;

/// <summary>Tipo de un bloque de Documento (los informes armados en Bitacora.Documento.cs).</summary>
public enum TipoBloque
{
    Titulo,
    Subtitulo,
    Seccion,
    Campo,
    Parrafo,
    Vineta,
    Nota,
    Tabla,
    Espacio,
}
