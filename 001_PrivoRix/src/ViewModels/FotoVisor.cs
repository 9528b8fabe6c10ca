using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Foto del producto en el visor del backoffice, con marcas y observación editables en memoria.
// Original son los bytes de la foto; las marcas se serializan con MarcasFoto.
public partial class FotoVisor : ObservableObject
{
    public string Nombre     { get; init; } = "";
    public string Detalle    { get; init; } = "";
    public byte[] Original   { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Grande is initialised to null!, so it must be set in the object initializer or reads will
    /// get null.
    /// </summary>
    public Bitmap Grande     { get; init; } = null!;
    [ObservableProperty] private Bitmap? _mini;
    // Estado del visor para el tilde de la hilera.
    [ObservableProperty] private bool _elegida;
    // Se marca al cambiar las marcas o la observación.
    [ObservableProperty] private bool _cambiada;

    public ObservableCollection<Marca> Marcas { get; } = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneObservacion))]
    private string _observacion = "";

    public bool TieneMarcas => Marcas.Count > 0;
    /// <summary>
    /// A whitespace-only note counts as having no note, which matches the trimmed text that
    /// ParaGuardar saves.
    /// </summary>
    public bool TieneObservacion => Observacion.Trim().Length > 0;
    public bool TieneDetalle => Detalle.Length > 0;

    // Identidad de la foto; puede ser null.
    public object? Clave { get; init; }

    public FotoVisor()
    {
        // Any add, remove or clear on the marks flags the photo as changed and refreshes
        // TieneMarcas.
        Marcas.CollectionChanged += (_, _) => { Cambiada = true; OnPropertyChanged(nameof(TieneMarcas)); };
    }

    // Lo que se guarda de cada foto cambiada.
    public FotoParaGuardar ParaGuardar() => new(Original, MarcasFoto.Escribir(Marcas), (Observacion ?? "").Trim());

    // Tras re-marcar, la mini muestra la imagen ya aplanada (con marcas).
    public void RehacerMini()
    {
        // With no original bytes there is nothing to flatten, so the current thumbnail is kept.
        if (Original.Length == 0) return;
        try
        {
            // Marks are written out and flattened onto the original bytes, so the thumbnail
            // matches what gets saved.
            using var ms = new System.IO.MemoryStream(MarcasFoto.Aplanar(Original, MarcasFoto.Escribir(Marcas)));
            // Decoding to a 220-pixel width keeps thumbnails small no matter how large the
            // original is.
            Mini = Bitmap.DecodeToWidth(ms, 220, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch { /* conserva la mini anterior */ }
    }

    // Cambiar la observación también marca la foto como cambiada.
    partial void OnObservacionChanged(string value) => Cambiada = true;
}

// Datos de una foto para abrirla en el visor de marcas.
public sealed record FotoParaMarcar(string Nombre, string Detalle, byte[] Original,
                             string Marcas, string Observacion, object Clave);
