using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una foto puesta a un formulario de terreno, antes de guardarse, con lo que el encargado le haya
/// marcado y anotado encima.
/// Lo que ya está marcado se ve: en el visor va la foto con todo dibujado encima (el <see cref="Mini"/>).
/// </summary>
public partial class FotoDeFormulario : ObservableObject
{
    /// <summary>La foto tal como se tomó; vacía (no nula) si no hay.</summary>
    public byte[] Original { get; init; } = Array.Empty<byte>();
    [ObservableProperty] private string _marcas = "";      // JSON de PrivoRix.Services.MarcasFoto
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TieneObservacion))] private string _observacion = "";

    /// <summary>Miniatura con todo lo que ya se marcó. Se rehace cada vez que se guardan marcas cambiadas.</summary>
    [ObservablePropertyAttribute]
    private Bitmap? _mini;

    /// <summary>
    /// TieneMarcas and Resumen are computed from Marcas, so the view only sees them change if they
    /// are raised here by hand.
    /// </summary>
    partial void OnMarcasChanged(string value)
    {
        OnPropertyChanged(nameof(TieneMarcas));
        OnPropertyChanged(nameof(Resumen));
    }

    partial void OnObservacionChanged(string value) => OnPropertyChanged(nameof(Resumen));

    public bool TieneObservacion => Observacion.Trim().Length > 0;
    public bool TieneMarcas => Marcas.Length > 0;
    public string Resumen => TieneMarcas && TieneObservacion ? "Marcada y con observación"
                           : TieneMarcas                     ? "Marcada"
                           : TieneObservacion                ? "Con observación"
                           :                                   "Toca para marcar";

    /// <summary>
    /// The note is trimmed on the way out, so a note of only spaces is saved as empty, just as
    /// TieneObservacion treats it.
    /// </summary>
    public FotoParaGuardar ParaGuardar() => new(Original, Marcas, (Observacion ?? "").Trim());

    public void RehacerMini()
    {
        // Any failure while flattening or decoding is swallowed and leaves the previous Mini in
        // place, so a bad photo never stops adding or marking.
        try
        {
            var aplanada = MarcasFoto.Aplanar(Original, Marcas);
            using var ms = new MemoryStream(aplanada);
            // Decoded to a width of 200 px rather than full size, so each photo in the list holds
            // only a small bitmap.
            Mini = Bitmap.DecodeToWidth(ms, 200, BitmapInterpolationMode.HighQuality);
        }
        catch { }
    }
}

/// <summary>
/// La lista de fotos de un formulario de visita de terreno, hasta un máximo. Cada foto se
/// puede marcar y anotar, y se guarda junto con el formulario.
/// </summary>
public partial class FotosFormulario : ObservableObject
{
    public ObservableCollection<FotoDeFormulario> Fotos { get; } = new();
    [ObservableProperty] private string _error = "";

    private readonly Func<VisorFotosViewModel> _visor;

    public FotosFormulario(int maximo, Func<VisorFotosViewModel> visor,
                           string queSeFotografia = "Foto") : base()
    {
        // At least one photo is always allowed: a maximum of 0 or less becomes 1.
        Maximo = Math.Max(1, maximo);
        _visor = visor;
        QueSeFotografia = queSeFotografia;
        // Every count-based property is raised on any add, remove or clear, because none of them
        // can notify by itself.
        Fotos.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(PuedeAgregar)); OnPropertyChanged(nameof(Cuenta)); OnPropertyChanged(nameof(HayFotos)); };
    }

    public int Maximo { get; }
    public string QueSeFotografia { get; }
    public bool PuedeAgregar => Fotos.Count < Maximo;
    public bool HayFotos => Fotos.Count > 0;
    public string Cuenta => Maximo == 1
        ? (Fotos.Count == 0 ? "Sin foto" : "1 foto")
        : $"{Fotos.Count} de {Maximo} fotos";

    public void Limpiar() { Fotos.Clear(); Error = ""; }

    /// <summary>Agrega una foto desde una ruta; la escala y la pasa a jpg. false si ya están todas puestas o no se pudo leer.</summary>
    public bool Sumar(string ruta)
    {
        // Checked before reading the file, so when the limit is reached no photo is scaled or
        // converted.
        if (!PuedeAgregar)
        {
            Error = Maximo == 1 ? "Lleva una foto: quita la que está para poner otra." : $"Lleva hasta {Maximo} fotos.";
            return false;
        }
        var bytes = TerrenoComun.PrepararFoto(ruta);
        if (bytes == null) { Error = "No se pudo leer esa foto."; return false; }
        return Sumar(bytes);
    }

    /// <summary>Agrega una foto ya lista (por ejemplo desde la cámara, ya convertida a bytes).</summary>
    public bool Sumar(byte[] bytes, string marcas = "", string observacion = "")
    {
        // The byte overload checks the limit again because camera callers reach it directly; an
        // empty array is also refused, with no error message.
        if (!PuedeAgregar || bytes.Length == 0) return false;
        var f = new FotoDeFormulario { Original = bytes, Marcas = marcas ?? "", Observacion = observacion ?? "" };
        // The thumbnail is built before the photo joins the list, so it already has its Mini when
        // it shows up.
        f.RehacerMini();
        Fotos.Add(f);
        Error = "";
        return true;
    }

    [RelayCommand]
    private async Task Agregar()
    {
        try
        {
            // A camera, where the platform has one, is used in place of the file picker; a null
            // path means the user cancelled and nothing changes.
            var ruta = Plataforma.TomarFoto != null
                ? await Plataforma.TomarFoto()
                : await Plataforma.ElegirArchivo(QueSeFotografia, "jpg,jpeg,png,heic,webp");
            if (ruta != null) Sumar(ruta);
        }
        catch (Exception ex) { Error = "No se pudo agregar la foto: " + ex.Message; }
    }

    [RelayCommand]
    private void Quitar(FotoDeFormulario? f) { if (f != null) Fotos.Remove(f); }

    [RelayCommand]
    private void Marcar(FotoDeFormulario? f)
    {
        if (Fotos.Count == 0) return;
        // Works on a snapshot, so the indexes given to the viewer stay valid even if Fotos changes
        // while it is open.
        var lista = Fotos.ToList();
        _visor().AbrirParaMarcar(QueSeFotografia,
            "Dibuja sobre la foto y anota lo que se ve. Se guarda junto con el formulario.",
            lista.Select((x, k) => new FotoParaMarcar(
                lista.Count == 1 ? "Foto" : $"Foto {k + 1}", "",
                x.Original, x.Marcas, x.Observacion, x)),
            f == null ? 0 : Math.Max(0, lista.IndexOf(f)),
            fotos =>
            {
                foreach (var x in fotos)
                    if (x.Clave is FotoDeFormulario fo)
                    {
                        var g = x.ParaGuardar();
                        fo.Marcas = g.Marcas; fo.Observacion = g.Observacion;
                        fo.RehacerMini();
                    }
                return null;
            });
    }

    public System.Collections.Generic.List<FotoParaGuardar> ParaGuardar()
        => Fotos.Select(f => f.ParaGuardar()).ToList();
}
