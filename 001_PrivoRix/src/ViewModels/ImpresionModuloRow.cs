using System;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila de la sección "Impresión por módulo": tipo de documento + medio fijo.
/// Al cambiar el medio llama a <see cref="AlCambiar"/> con la fila para que la
/// pantalla persista su estado.</summary>
public partial class ImpresionModuloRow : ObservableObject
{
    public string Clave    { get; init; } = "";
    public string Titulo   { get; init; } = "";
    public string Subtitulo{ get; init; } = "";

    /// <summary>Llave de recurso del ícono (StreamGeometry) para la fila.</summary>
    public string IconoKey { get; init; } = "IconImprimir";
    /// <summary>
    /// Looked up on every read, so it reflects whatever resource is current for IconoKey; it is
    /// null when the key is missing or the resource is not a StreamGeometry.
    /// </summary>
    public Avalonia.Media.StreamGeometry? Icono =>
        Avalonia.Application.Current!.TryGetResource(IconoKey, null, out var r)
            ? r as Avalonia.Media.StreamGeometry : null;

    /// <summary>Medios que ofrece este módulo (etiquetas).</summary>
    public string[] Medios => ImpresionAjustes.MediosTextoPara(Clave);

    /// <summary>Mientras la fila se construye se ponen los valores; no se notifica.
    /// En false, cualquier cambio lo reporta <see cref="AlCambiar"/>.</summary>
    public bool Cargando { get; set; }
    public Action<ImpresionModuloRow>? AlCambiar { get; set; }

    [ObservableProperty]
    private string _medioSel = "";

    /// <summary>
    /// Runs only when the value actually differs, so reassigning the same medium never calls
    /// AlCambiar.
    /// </summary>
    partial void OnMedioSelChanged(string value)
    {
        // Callers set Cargando true before filling MedioSel so construction is not reported as a
        // user change.
        if (!Cargando) AlCambiar?.Invoke(this);
    }
}
