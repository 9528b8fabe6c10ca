using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Visor de fotos con una barra de miniaturas debajo y zoom.</summary>
public partial class VisorFotosViewModel : ObservableObject
{
    [ObservableProperty] private bool _abierto;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ObservacionSoloLectura))] private FotoVisor? _elegida;

    /// <summary>Pasa de fotos venidas sólo para mirar a modo de marcar: se ven
    /// las herramientas, la observación se vuelve un cuadro de escribir en vez
    /// de una etiqueta, y aparecen Descartar y Guardar en lugar de Cerrar.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ObservacionSoloLectura)), NotifyPropertyChangedFor(nameof(SoloVer))]
    private bool _editable;

    /// <summary>Pide el cierre seguro: Descartar (todo se pierde) / Seguir
    /// marcando / Guardar.</summary>
    [ObservableProperty] private bool _preguntaCerrar;

    private Func<IReadOnlyList<FotoVisor>, string?>? _alGuardar;

    /// <summary>Pedido, no property: sale a la vista y la vista ejecuta el
    /// ajuste sabiendo el tamaño del viewport.</summary>
    [ObservableProperty] private int _pedidoAjustar;

    /// Límites absolutos del zoom.
    public const double ZoomMinimo = 0.05;
    public const double ZoomMaximo = 8.0;

    /// Herramienta vacía: arrastrar mueve la foto.
    public const string Mover = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomTxt))] private double _zoom = 1.0;

    /// El coeficiente mínimo en el que entra toda la imagen al visor de la fotografía
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomTxt))] private double _zoomAjustado = 1.0;

    /// <summary>
    /// A zoom of 0.8 shows as "80 %".
    /// </summary>
    public string ZoomTxt => Math.Round(Zoom * 100).ToString("0") + " %";
    public bool VariasFotos => Fotos.Count > 1;
    /// <summary>
    /// This stays empty when there is only one photo.
    /// </summary>
    public string Posicion => Elegida != null && Fotos.Count > 1
        ? $"{Fotos.IndexOf(Elegida) + 1} de {Fotos.Count}"
        : "";
    public bool SoloVer => !Editable;
    /// <summary>
    /// The observation shows as a label only in view mode and only if the photo has one.
    /// </summary>
    public bool ObservacionSoloLectura => !Editable && (Elegida?.TieneObservacion ?? false);
    [ObservableProperty] private string _titulo = "";
    [ObservableProperty] private string _subtitulo = "";
    [ObservableProperty] private string _error = "";
    public ObservableCollection<FotoVisor> Fotos { get; } = new();

    /// <summary>Herramienta que se usa al arrastrar sobre la foto: libre, un
    /// círculo, un rectángulo, una flecha, un texto o un cuadro. Vacío = mover
    /// la foto.</summary>
    [ObservableProperty]
    private string _herramienta = "libre";

    /// <summary>La herramienta activa, o ninguna si la foto sólo se ve.</summary>
    public string HerramientaEnFoto => Editable ? Herramienta : "";
    public bool HMover => Herramienta == "";
    public bool HLibre => Herramienta == "libre";
    public bool HCirculo => Herramienta == "circulo";
    public bool HRect => Herramienta == "rect";
    public bool HFlecha => Herramienta == "flecha";
    public bool HTexto => Herramienta == "texto";
    public bool HCuadro => Herramienta == "cuadro";

    /// <summary>Color con que se hacen las marcas nuevas.</summary>
    [ObservableProperty]
    private string _colorMarca = MarcasFoto.Colores[0].Item1;

    /// <summary>Grosor de las marcas: 1 chico, 2 mediano (el de siempre), 3 grueso.</summary>
    [ObservableProperty]
    private int _tamano = 2;

    /// <summary>Colores que salen en la barra.</summary>
    public IReadOnlyList<ColorMarcaOpcion> ColoresMarca { get; }

    public bool T1 => Tamano == 1;
    public bool T2 => Tamano == 2;
    public bool T3 => Tamano == 3;

    /// <summary>Instrucciones que cambian según la herramienta elegida, para
    /// saber qué hace.</summary>
    public string AyudaHerramienta => HayMarcaElegida
        ? "Marca elegida: cámbiale el color o el grosor arriba, arrástrala o usa sus tiradores. Un texto se corrige tocándolo otra vez. El basurero la borra."
        : Herramienta switch
        {
            "libre" => "Dibuja a mano alzada sobre la foto.",
            "circulo" => "Arrastra para encerrar en un círculo.",
            "rect" => "Arrastra para encerrar en un rectángulo.",
            "flecha" => "Arrastra desde donde parte la flecha hasta lo que apunta.",
            "texto" => "Toca la foto donde va el texto y escríbelo.",
            "cuadro" => "Toca la foto donde va el cuadro y escribe lo que dice.",
            _ => "Toca una marca para elegirla: arrástrala para moverla y usa sus tiradores para cambiarle el tamaño o la dirección (Supr la quita). Fuera de las marcas, arrastra para mover la foto.",
        };

    private void PintarColores()
    {
        // This guards calls made before the constructor has filled the colour list.
        if (ColoresMarca == null) return;
        foreach (var c in ColoresMarca)
            c.Elegido = string.Equals(c.Hex, ColorMarca, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Hay una herramienta de marcado elegida (no la de mover).</summary>
    public bool ConHerramienta => Herramienta != "";

    /// <summary>Arma la barra de colores y deja resaltado el elegido.</summary>
    public VisorFotosViewModel()
    {
        ColoresMarca = MarcasFoto.Colores.Select(c => new ColorMarcaOpcion(c.Item1, c.Item2)).ToList();
        // This highlights the default colour, the first one in MarcasFoto.Colores.
        PintarColores();
    }

    /// <summary>Pide a la vista que quite la marca elegida.</summary>
    [RelayCommand] private void QuitarElegida() => PedidoQuitarElegida++;

    /// <summary>El basurero de arriba: la marca elegida, si la hay; si no, todas.</summary>
    [RelayCommand]
    private void Borrar()
    {
        // With a mark selected, only that mark goes, through the view. Otherwise every mark of the
        // current photo is removed.
        if (HayMarcaElegida)
            PedidoQuitarElegida++;
        else
            BorrarMarcas();
    }

    public string TipBorrar => HayMarcaElegida
        ? "Borrar la marca elegida (Supr)"
        : "Borrar todas las marcas de esta foto";

    /// <summary>Una marca cambió aunque quedó la misma (color, grosor,
    /// texto, tirador): sigue el cambio.</summary>
    public void MarcaModificada()
    {
        if (Elegida != null) Elegida.Cambiada = true;
    }

    /// <summary>Quita la última marca de la foto elegida.</summary>
    [RelayCommand]
    private void Deshacer()
    {
        var f = Elegida;
        if (f is { Marcas.Count: > 0 })
            f.Marcas.RemoveAt(f.Marcas.Count - 1);
    }

    [RelayCommand]
    private void BorrarMarcas()
    {
        var f = Elegida;
        if (f is { Marcas.Count: > 0 })
            f.Marcas.Clear();
    }

    /// <summary>Una marca nueva (la vista la arma al terminar de arrastrar, y el
    /// texto al confirmar lo escrito).</summary>
    public void Agregar(Marca m)
    {
        // Marks are ignored in view mode or when no photo is chosen.
        if (!Editable || Elegida == null) return;
        Elegida.Marcas.Add(m);
    }

    /// <summary>Crea un texto o un cuadro en la posición pedida (fracciones de la
    /// imagen 0-1, que es como se guardan). Un texto vacío o de puros espacios
    /// no crea nada.</summary>
    public void AgregarTexto(double x, double y, string texto, bool cuadro)
    {
        // Only trailing whitespace is removed, so leading spaces are kept as typed. Text that is
        // only whitespace creates no mark.
        texto = (texto ?? "").TrimEnd();
        if (texto.Trim().Length == 0) return;
        var m = new Marca
        {
            Tipo = cuadro ? "cuadro" : "texto",
            Color = ColorMarca,
            Tamano = Tamano,
        };
        // A point outside the image is pulled onto its edge, because positions are stored as
        // fractions from 0 to 1.
        m.Puntos.Add([Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1)]);
        m.Escrito = texto;
        Agregar(m);
    }

    /// <summary>Acerca la foto.</summary>
    [RelayCommand]
    private void ZoomMas()
    {
        // Each step multiplies by 1.25 (1.0, 1.25, 1.5625, ...) and never goes above 8.
        Zoom = Math.Min(ZoomMaximo, Zoom * 1.25);
    }

    /// <summary>Aleja la foto.</summary>
    [RelayCommand]
    private void ZoomMenos()
    {
        // The floor is the smaller of ZoomMinimo and ZoomAjustado. Each step divides by 1.25, for
        // example 1.0 to 0.8.
        Zoom = Math.Max(Math.Min(ZoomMinimo, ZoomAjustado), Zoom / 1.25);
    }

    /// <summary>Pide que se encuadre la foto entera.</summary>
    [RelayCommand]
    private void Ajustar()
    {
        // Fitting needs the viewport size, so the view watches this counter and does the work
        // itself.
        PedidoAjustar++;
    }

    /// <summary>Tamaño real: zoom al 100 %.</summary>
    [RelayCommand]
    private void TamanoReal()
    {
        Zoom = 1.0;
    }

    /// <summary>Abre el visor con todas las fotos SÓLO PARA VER, sin marcas
    /// previas. <paramref name="fotos"/> trae, para cada una, (nombre, detalle,
    /// contenido); las que vienen con bytes vacíos o que no se leen se omiten.</summary>
    public void Abrir(string titulo, string subtitulo,
        IEnumerable<(string Nombre, string Detalle, byte[] Cont)> fotos, int indice = 0)
    {
        // Entries with null or empty bytes are dropped here. The rest open with an empty
        // observation and no saved marks.
        AbrirInterno(titulo, subtitulo,
            fotos.Where(f => f.Cont?.Length > 0)
                .Select(f => new FotoParaMarcar(f.Nombre, f.Detalle, f.Cont, "", "", null)),
            indice, alGuardar: null);
    }

    /// <summary>Igual que <see cref="Abrir"/>, pero desde fotos con sus marcas
    /// guardadas incluídas ya pintadas, para que solo las vea.</summary>
    public void AbrirParaVer(string titulo, string subtitulo,
        IEnumerable<FotoParaMarcar> fotos, int indice = 0)
        => AbrirInterno(titulo, subtitulo, fotos, indice, alGuardar: null);

    /// <summary>Como <see cref="AbrirParaVer"/>, pero las fotos se pueden
    /// marcar y al guardar <paramref name="alGuardar"/> recibe las fotos con
    /// sus marcas nuevas: lo que devuelva distinto de null es el error que
    /// se muestra, y el visor sigue abierto; null cierra (y quien guarda ya
    /// refrescó lo que tenga).</summary>
    public void AbrirParaMarcar(string titulo, string subtitulo,
        IEnumerable<FotoParaMarcar> fotos, int indice,
        Func<IReadOnlyList<FotoVisor>, string?> alGuardar)
        => AbrirInterno(titulo, subtitulo, fotos, indice, alGuardar);

    private void AbrirInterno(string titulo, string subtitulo,
        IEnumerable<FotoParaMarcar> fotos, int indice,
        Func<IReadOnlyList<FotoVisor>, string?>? alGuardar)
    {
        Fotos.Clear();
        foreach (var f in fotos)
        {
            // Photos without bytes are skipped silently.
            if (f.Original == null || f.Original.Length == 0)
                continue;
            try
            {
                Bitmap grande;
                // The stream is disposed as soon as the bitmap is built. The thumbnail below
                // decodes again from the same bytes.
                using (var ms = new MemoryStream(f.Original))
                    grande = new Bitmap(ms);
                var vis = new FotoVisor
                {
                    Nombre = f.Nombre,
                    Detalle = f.Detalle,
                    Grande = grande,
                    Original = f.Original,
                    Clave = f.Clave,
                };
                foreach (var m in MarcasFoto.Leer(f.Marcas))
                    vis.Marcas.Add(m);
                vis.Observacion = f.Observacion ?? "";
                if (vis.Marcas.Count > 0)
                    vis.RehacerMini();
                else
                    using (var ms = new MemoryStream(f.Original))
                        vis.Mini = Bitmap.DecodeToWidth(ms, 220, BitmapInterpolationMode.HighQuality);
                // Loading the saved marks and building the thumbnail must not count as unsaved
                // work, so the flag is reset after them; otherwise Close would ask about
                // discarding marks nobody made.
                vis.Cambiada = false;
                Fotos.Add(vis);
            }
            catch { /* no se pudo leer: queda fuera */ }
        }
        // If no photo could be read, nothing else changes: the viewer is not opened and any
        // earlier title, mode and save callback stay as they were.
        if (Fotos.Count == 0) return;
        _alGuardar = alGuardar;
        // The presence of a save callback alone decides between markup mode and view mode.
        Editable = alGuardar != null;
        Titulo = titulo;
        Subtitulo = subtitulo;
        Error = "";
        PreguntaCerrar = false;
        // Reopening in markup mode after the move tool was left selected switches back to
        // freehand, so dragging draws by default.
        if (Editable && Herramienta == "") Herramienta = "libre";
        OnPropertyChanged(nameof(VariasFotos));
        // The start index is clamped, so an index of 5 with 3 readable photos shows the third one
        // and a negative index shows the first. Skipped photos shift the positions, so the index
        // counts readable photos, not the ones passed in.
        Elegida = Fotos[Math.Clamp(indice, 0, Fotos.Count - 1)];
        Abierto = true;
    }

    public void Elegir(FotoVisor f) => Elegida = f;

    /// <summary>Al cambiar de foto rehace la miniatura de la que se deja si
    /// tenía cambios, resalta la nueva en la barra y actualiza la posición.</summary>
    partial void OnElegidaChanged(FotoVisor? oldValue, FotoVisor? newValue)
    {
        // Thumbnails are rebuilt only when leaving a photo that has changes, not on every stroke.
        if (oldValue is { Cambiada: true })
            oldValue.RehacerMini();
        // Exactly one thumbnail is highlighted, or none when the chosen photo is cleared.
        foreach (var f in Fotos)
            f.Elegida = f == newValue;
        OnPropertyChanged(nameof(Posicion));
    }

    partial void OnEditableChanged(bool value) => OnPropertyChanged(nameof(HerramientaEnFoto));
    partial void OnHerramientaChanged(string value)
    {
        // Every flag derived from Herramienta is raised here, because none of them is a generated
        // property.
        foreach (var p in new[] { nameof(ConHerramienta), nameof(HerramientaEnFoto), nameof(HMover), nameof(HLibre),
            nameof(HCirculo), nameof(HRect), nameof(HFlecha), nameof(HTexto), nameof(HCuadro), nameof(AyudaHerramienta) })
            OnPropertyChanged(p);
    }

    partial void OnColorMarcaChanged(string value) => PintarColores();

    partial void OnTamanoChanged(int value)
    {
        OnPropertyChanged(nameof(T1));
        OnPropertyChanged(nameof(T2));
        OnPropertyChanged(nameof(T3));
    }

    partial void OnHayMarcaElegidaChanged(bool value) { OnPropertyChanged(nameof(TipBorrar)); OnPropertyChanged(nameof(AyudaHerramienta)); }

    /// <summary>Va a la foto anterior, o a la última desde la primera
    /// (queda resaltada en la barra de debajo).</summary>
    [RelayCommand]
    private void Anterior()
    {
        if (Elegida == null || Fotos.Count < 2) return;
        // Adding Count keeps the left operand non-negative before the modulo: from the first of 4
        // photos, (0 - 1 + 4) % 4 = 3, the last one.
        Elegida = Fotos[(Fotos.IndexOf(Elegida) - 1 + Fotos.Count) % Fotos.Count];
    }

    /// <summary>Igual que <see cref="Anterior"/>: a la siguiente, o a la
    /// primera desde la última.</summary>
    [RelayCommand]
    private void Siguiente()
    {
        if (Elegida == null || Fotos.Count < 2) return;
        // From the last of 4 photos, (3 + 1) % 4 = 0 wraps to the first.
        Elegida = Fotos[(Fotos.IndexOf(Elegida) + 1) % Fotos.Count];
    }

    /// <summary>Elige la herramienta (vacío = mover).</summary>
    [RelayCommand]
    private void ElegirHerramienta(string? h) => Herramienta = h ?? "";

    /// <summary>Elige el color de marca (hex).</summary>
    [RelayCommand]
    private void ElegirColor(string? hex)
    {
        // An empty or null colour keeps the current one.
        if (!string.IsNullOrEmpty(hex)) ColorMarca = hex;
    }

    /// <summary>El grosor llega como texto (1 a 3).</summary>
    [RelayCommand]
    private void ElegirTamano(string? t)
    {
        // Text that is not a number is ignored, and out-of-range values are clamped, so "5"
        // becomes 3 and "0" becomes 1.
        if (int.TryParse(t, out var x)) Tamano = Math.Clamp(x, 1, 3);
    }

    /// <summary>Hay una marca elegida en la foto (lo avisa la vista).</summary>
    [ObservableProperty]
    private bool _hayMarcaElegida;

    /// <summary>Lo pide el basurero: la selección la tiene la vista y se
    /// entera por esta señal.</summary>
    [ObservableProperty] private int _pedidoQuitarElegida;

    /// <summary>Cierra el visor, preguntando antes si había marcas que no
    /// se guardaron: un clic de cerrar era perder todo un marcado sin
    /// pensarlo siquiera.</summary>
    [RelayCommand]
    private void Cerrar()
    {
        // The first Close with unsaved marks only raises the question. A second Close while the
        // question is showing closes for real and drops the marks.
        if (Editable && HayCambios && !PreguntaCerrar)
        {
            PreguntaCerrar = true;
            return;
        }
        CerrarDeVerdad();
    }

    [RelayCommand] private void Descartar() => CerrarDeVerdad();
    [RelayCommand] private void SeguirMarcando() => PreguntaCerrar = false;

    private void CerrarDeVerdad()
    {
        // Clearing the chosen photo before emptying the list lets OnElegidaChanged rebuild the
        // thumbnail of a changed photo while it still exists.
        Abierto = false;
        PreguntaCerrar = false;
        Elegida = null;
        Fotos.Clear();
        _alGuardar = null;
        Editable = false;
        Error = "";
    }

    /// <summary>Guarda las marcas y cierra: si lo guardado da error, el
    /// mensaje de quien guarda se muestra y el visor sigue abierto.</summary>
    [RelayCommand]
    private void Guardar()
    {
        // Photos opened only for viewing have no callback, so Save just closes.
        if (_alGuardar == null) { CerrarDeVerdad(); return; }
        try
        {
            var res = _alGuardar(Fotos.ToList());
            // A returned message keeps the viewer and the marks open, and hides the close question
            // so the error is visible.
            if (res != null) { Error = res; PreguntaCerrar = false; }
            else CerrarDeVerdad();
        }
        catch (Exception ex)
        {
            // A thrown exception is handled like a returned error: the viewer stays open with the
            // message.
            Error = "No se pudieron guardar las marcas: " + ex.Message;
            PreguntaCerrar = false;
        }
    }

    /// <summary>
    /// Any changed photo, not only the one being shown, counts as unsaved.
    /// </summary>
    public bool HayCambios => Fotos.Any(f => f.Cambiada);
}
