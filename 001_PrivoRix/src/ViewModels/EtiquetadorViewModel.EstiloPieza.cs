/*
 * Edits the style and content of the selected label piece: colors through a modal that keeps hex,
 * RGB and CMYK fields in step, the text or code content, number format warnings, font style,
 * alignment and rotation. Changes to the piece go through APieza, which applies the change, refits
 * and contains the piece, then rereads its measures, raises property notifications and calls
 * Tocar. LeerPieza copies the selected piece into the editor properties with _cargando set, and
 * APieza and AlElegirContenido do nothing while that flag is on. A separate flag, _sincColor,
 * stops the color fields from feeding back into one another.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels;

// ViewModel del editor de etiquetas: trabaja sobre la Plantilla y la pieza seleccionada.
public partial class EtiquetadorViewModel : ViewModelBase
{
    [RelayCommand]
    private void DibujarDegradado()
    {
        // Editing can only be switched on when HayDireccion holds; switching off always works,
        // because !true is false whatever HayDireccion is.
        EditaDegradado = !EditaDegradado && HayDireccion;
    }

    /// <summary>
    /// The "0" format rounds to whole numbers, so the result reads like "0 % → 100 %".
    /// </summary>
    public string GradRango => $"{GradInicioPct:0} % → {GradFinPct:0} %";

    [RelayCommand]
    private void DireccionDegradado(string? cual)
    {
        // A parameter that is not a number is ignored. The value is not range-checked here;
        // LeerPieza clamps it to 0..2 when it picks the entry in Direcciones.
        if (!int.TryParse(cual, out int d))
            return;
        APieza(p => p.Degradado = d);
    }

    public List<EtqColor> Paleta { get; }
    public List<EtqColor> PaletaRelleno { get; }
    public List<EtqColor> PaletaDegradado { get; }

    public List<EtqOpcion> Direcciones { get; }

    /// <summary>
    /// Reduces any color that ColorDe can read to uppercase #RRGGBB, without alpha. It returns an
    /// empty string when there is no color.
    /// </summary>
    private static string Hex(string? t)
    {
        var c = ColorDe(t);
        return c is { } d ? $"#{d.R:X2}{d.G:X2}{d.B:X2}" : "";
    }

    /// <summary>
    /// Once the second fill is gone there is no direction, so gradient editing mode is switched off
    /// rather than left on with nothing to edit.
    /// </summary>
    private void AvisarRelleno()
    {
        OnPropertyChanged(nameof(HayDegradado));
        OnPropertyChanged(nameof(HayDireccion));
        if (!HayDireccion)
            EditaDegradado = false;
    }

    /// <summary>
    /// A missing or unreadable color gives a transparent brush instead of null.
    /// </summary>
    private static IBrush Pincel(string? hex) =>
        ColorDe(hex) is { } c ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c) : Brushes.Transparent;

    public IBrush PincelTinta => Pincel(PiezaSel?.Tinta);
    public IBrush PincelRelleno => Pincel(PiezaSel?.Relleno);
    public IBrush PincelRelleno2 => Pincel(PiezaSel?.Relleno2);

    private void AvisarPinceles()
    {
        OnPropertyChanged(nameof(PincelTinta));
        OnPropertyChanged(nameof(PincelRelleno));
        OnPropertyChanged(nameof(PincelRelleno2));
    }

    /// <summary>
    /// Any other destination, "tinta" included, is titled "Color".
    /// </summary>
    public string ColorTitulo => _colorDestino switch
    {
        "relleno" => "Relleno",
        "relleno2" => "Degradado hasta",
        _ => "Color"
    };

    /// <summary>
    /// ColorModelo 0, 1 and 2 show the hex, RGB and CMYK fields; any other value shows none of
    /// them.
    /// </summary>
    public bool ModeloHex => ColorModelo == 0;
    public bool ModeloRgb => ColorModelo == 1;
    public bool ModeloCmyk => ColorModelo == 2;

    [RelayCommand]
    private void ModeloColor(string? m)
    {
        if (int.TryParse(m, out int k)) ColorModelo = k;
    }

    [RelayCommand]
    private void AbrirColor(string? destino)
    {
        var p = PiezaSel;
        if (p == null)
            return;
        // A null destination means the ink color.
        _colorDestino = destino ?? "tinta";
        OnPropertyChanged(nameof(ColorTitulo));
        var hex = _colorDestino switch
        {
            "relleno" => p.Relleno,
            "relleno2" => p.Relleno2,
            _ => p.Tinta
        };
        // Any ColorElegido call made while the fields are being filled from the piece returns at
        // once, so opening the modal never writes a color back.
        _sincColor = true;
        try
        {
            var h = Hex(hex);
            // The origin "" matches no model, so all three are written. A piece with no readable
            // color opens the modal at white.
            EscribirModelos(h is { Length: > 0 } ? h : "#FFFFFF", "");
        }
        finally { _sincColor = false; }
        ColorAbierto = true;
    }

    [RelayCommand]
    private void CerrarColor() => ColorAbierto = false;

    // Con el modal abierto, el color que llega de la pantalla se escribe como #RRGGBB.
    public void ColorDesdePantalla(string? hex)
    {
        // Screen colors count only while the modal is open; unreadable values are dropped.
        if (!ColorAbierto)
            return;
        var h = Hex(hex);
        if (h is { Length: > 0 })
            CHex = h;
    }

    /// <summary>
    /// Writes every model except the origin, so the field the user is typing in is not overwritten
    /// while they type.
    /// </summary>
    private void EscribirModelos(string hex, string origen)
    {
        decimal Pct(double v) => (decimal)Math.Round(v * 100);
        var c = ColorDe(hex);
        if (c is not { } rgb) return;
        // RGB en 0..255; CMYK por la fórmula de conversión habitual, en %.
        if (origen != "hex") CHex = hex;
        if (origen != "rgb")
        {
            CR = rgb.R; CG = rgb.G; CB = rgb.B;
        }
        if (origen != "cmyk")
        {
            double r = rgb.R / 255.0, g1 = rgb.G / 255.0, b = rgb.B / 255.0;
            // Example for #FF8000: r=1, g≈0.502, b=0, so K=0, C=0, M=round(49.8)=50 and Y=100.
            double k = 1 - Math.Max(r, Math.Max(g1, b));
            CK = Pct(k);
            // Pure black gives k=1, which would divide by zero, so C, M and Y are set to 0.
            if (k < 1)
            {
                CC = Pct((1 - r - k) / (1 - k));
                CM = Pct((1 - g1 - k) / (1 - k));
                CY = Pct((1 - b - k) / (1 - k));
            }
            else
            {
                CC = CM = CY = 0;
            }
        }
    }

    private void ColorElegido(string hex, string origen)
    {
        // Returns on re-entry while another color update is running, and on an empty hex.
        if (_sincColor || hex.Length == 0)
            return;
        _sincColor = true;
        try
        {
            EscribirModelos(hex, origen);
            // The other models are updated first, then the color destination chosen in AbrirColor.
            PonerColor(_colorDestino, hex);
        }
        finally { _sincColor = false; }
    }

    private void DesdeRgb()
    {
        // Does nothing if any channel is empty. Each channel is clamped to 0..255 and truncated,
        // so 300 becomes FF.
        if (CR is { } r && CG is { } g && CB is { } b)
            ColorElegido(
                $"#{(int)Math.Clamp(r, 0, 255):X2}{(int)Math.Clamp(g, 0, 255):X2}{(int)Math.Clamp(b, 0, 255):X2}",
                "rgb");
    }

    private void DesdeCmyk()
    {
        double F(decimal? v) => (double)Math.Clamp(v ?? 0, 0, 100) / 100;
        if (CC is not { } c || CM is not { } m || CY is not { } y || CK is not { } k)
            return;
        // Each channel is 255·(1−ink)·(1−K), rounded. C0 M50 Y100 K0 gives 255, 127.5→128 and 0,
        // which is #FF8000, the value the CMYK example above came from.
        int Canal(decimal? tinta) => (int)Math.Round(255 * (1 - F(tinta)) * (1 - F(k)));
        ColorElegido($"#{Canal(c):X2}{Canal(m):X2}{Canal(y):X2}", "cmyk");
    }

    /// <summary>
    /// The fill values may be set to null or empty to clear them, but the ink is only replaced by a
    /// non-empty value. An unknown destination goes to the ink.
    /// </summary>
    public void PonerColor(string? cual, string? hex)
    {
        if (cual == "relleno")
            Prelleno = hex;
        else if (cual == "relleno2")
            Prelleno2 = hex;
        else if (hex is { Length: > 0 })
            Ptinta = hex;
    }

    public List<EtqOpcion> Simbologias { get; }

    // Las tipografías del pintor.
    public List<EtqOpcion> Fuentes { get; }

    // El desplegable de contenidos: los campos del motor y las columnas del archivo.

    public List<EtqOpcion> ContenidosTexto { get; private set; } = [];
    public List<EtqOpcion> ContenidosCodigo { get; private set; } = [];

    /// <summary>
    /// Text pieces list fields and columns, barcode and QR pieces list codes and columns, and every
    /// other type gets SinContenidos.
    /// </summary>
    public List<EtqOpcion> Contenidos => PiezaSel?.Tipo switch
    {
        "texto" => ContenidosTexto,
        "barras" or "qr" => ContenidosCodigo,
        _ => SinContenidos
    };

    /// <summary>
    /// Each piece type keeps its own selection; the setter ignores types that have no contents.
    /// </summary>
    public EtqOpcion? ContenidoSel
    {
        get => PiezaSel?.Tipo switch
        {
            "texto" => ContenidoTextoSel,
            "barras" or "qr" => ContenidoCodigoSel,
            _ => null
        };
        set
        {
            if (PiezaSel?.Tipo == "texto")
                ContenidoTextoSel = value;
            else if (PiezaSel?.Tipo is "barras" or "qr")
                ContenidoCodigoSel = value;
        }
    }

    public bool EsFijo
    {
        // True when the piece carries data and the chosen option has an empty key, meaning the
        // user writes the text; with no option chosen it is false.
        get { var c = ContenidoSel; return PiezaLlevaDato && c?.Clave?.Length == 0; }
    }

    /// <summary>
    /// Only a text piece bound to a field has text before and after that field.
    /// </summary>
    public bool PiezaConAntes => PiezaSel is { Tipo: "texto" } && ContenidoSel?.Clave?.Length > 0;

    // Lo que va antes y después del campo se guarda sin llaves.
    private static string SinLlaves(string? s) => (s ?? "").Replace("{", "").Replace("}", "");

    /// <summary>
    /// Rebuilds the text as before{field}after. The braces are stripped so the surrounding text
    /// cannot add another placeholder. The piece may only widen here, never shrink.
    /// </summary>
    private void PonerPartes()
    {
        if (_cargando || PiezaSel is not { Tipo: "texto" } p || Actual is not { } pl)
            return;
        var campo = CampoDe(p);
        if (campo == null || campo.Length == 0)
            return;
        APieza(x =>
        {
            x.Texto = SinLlaves(Pantes) + "{" + campo + "}" + SinLlaves(Pdespues);
            if (x.AnchoFijo) return;
            // The measured width plus 0.6 is rounded up to a half unit: 10.2 gives ceil(21.6)/2 =
            // 11. The result is capped at the space left from X to the template edge, but never
            // below 3.
            double need = Math.Ceiling((MedirTexto(x, Datos).w + 0.6) * 2) / 2;
            if (need > x.W)
                x.W = Math.Min(need, Math.Max(3, pl.Ancho - Math.Max(0, x.X)));
        });
    }

    [RelayCommand]
    private void ModoGirar() => Girando = !Girando && HayPieza;

    public bool EnNegrita => PiezaSel?.Negrita ?? false;
    public bool EnCursiva => PiezaSel?.Cursiva ?? false;
    public bool Subrayada => PiezaSel?.Subrayado ?? false;
    public bool AlIzquierda => PiezaSel?.Alinear == 0;
    public bool AlCentro => PiezaSel?.Alinear == 1;
    public bool ALaDerecha => PiezaSel?.Alinear == 2;

    private void AvisarEstilo()
    {
        // These properties are all read from the selected piece, so they must be raised again
        // after any change to it.
        foreach (var n in new[] { nameof(EnNegrita), nameof(EnCursiva), nameof(Subrayada),
            nameof(AlIzquierda), nameof(AlCentro), nameof(ALaDerecha),
            nameof(ConFormatoNumero), nameof(AvisoFormato) })
            OnPropertyChanged(n);
    }

    // El formato del número, en dos desplegables: el formato y los decimales.

    public List<EtqOpcion> FormatosNumero { get; }
    public List<EtqOpcion> DecimalesNumero { get; }

    public bool ConFormatoNumero
    {
        get => PiezaSel is { Tipo: "texto" } p && p.Formato is { Length: > 0 };
    }

    // El aviso de que el formato no se está aplicando: el texto no tiene número.
    public string AvisoFormato
    {
        get
        {
            var p = PiezaSel;
            // The warning shows only for a text piece with a format whose text, resolved against
            // Datos, holds no number.
            return p is { Tipo: "texto" } && p.Formato is { Length: > 0 } && !HayNumero(p, Datos)
                ? "Aquí no hay un número: el texto queda tal cual."
                : "";
        }
    }

    public bool HayDegradado
    {
        get => PiezaConRelleno && !string.IsNullOrEmpty(PiezaSel!.Relleno);
    }

    public bool HayDireccion
    {
        // This needs HayDegradado, so a second color without a first gives no direction.
        get => HayDegradado && !string.IsNullOrEmpty(PiezaSel!.Relleno2);
    }

    /// <summary>
    /// Columns named by pieces that are neither engine fields nor columns of the loaded file are
    /// kept in _columnasSueltas. That way a piece bound to such a column still finds its option.
    /// They are removed once the file supplies them.
    /// </summary>
    private void ArmarContenidos(Pieza? p)
    {
        var motor = Campos.Select(c => c.campo).Concat(ArchivoTitulos ?? new List<string>()).ToHashSet();
        foreach (var q in (Actual?.Piezas ?? []).Append(p))
        {
            // The appended p may be null; the type pattern skips it.
            if (q is { Tipo: "texto" or "barras" or "qr" } )
            {
                var c = CampoDe(q);
                if (c is { Length: > 0 } && !motor.Contains(c) && !_columnasSueltas.Contains(c))
                    _columnasSueltas.Add(c);
            }
        }
        _columnasSueltas.RemoveAll(ArchivoTitulos.Contains);
        // The "\r" separates the two lists, so moving a name from one list to the other changes
        // the key. An unchanged key skips the rebuild.
        var clave = string.Join("\n", ArchivoTitulos) + "\r" + string.Join("\n", _columnasSueltas);
        if (clave == _contenidosDe) return;
        _contenidosDe = clave;
        var extra = ArchivoTitulos.Concat(_columnasSueltas).Select(t => new EtqOpcion(t, "Columna «" + t + "»")).ToList();
        var prev = _cargando;
        // Clearing the selections while _cargando is set makes AlElegirContenido return early. The
        // earlier value is restored afterwards, because this can run during a load.
        _cargando = true;
        ContenidoTextoSel = null;
        ContenidoCodigoSel = null;
        ContenidosTexto =
        [
            new("", "Texto que yo escribo"),
            .. Campos.Select(c => new EtqOpcion(c.campo, c.nombre)),
            .. extra
        ];
        ContenidosCodigo =
        [
            new("codigo", "El código de lo que se etiqueta"),
            new("", "Un código que yo escribo"),
            .. extra
        ];
        OnPropertyChanged(nameof(ContenidosTexto));
        OnPropertyChanged(nameof(ContenidosCodigo));
        OnPropertyChanged(nameof(Contenidos));
        _cargando = prev;
    }

    /// <summary>
    /// Editor fields show two decimals.
    /// </summary>
    private static decimal D(double v) => (decimal)Math.Round(v, 2);

    private void LeerMedidas(Pieza p)
    {
        Px = D(p.X); Py = D(p.Y); Pw = D(p.W); Ph = D(p.H);
        Ppt = D(p.Pt); Pangulo = (decimal)Math.Round(p.Angulo, 1);
        // El grosor de una línea es su lado corto.
        Pgrosor = D(p.Tipo == "linea" ? Math.Min(p.W, p.H) : p.Grosor);
    }

    private void LeerPieza()
    {
        var prev = _cargando;
        _cargando = true;
        if (PiezaSel is { } p)
        {
            LeerMedidas(p);
            var campo = CampoDe(p);
            // Contenidos is chosen by the piece type, so this comes after PiezaSel is set. An
            // unlisted field falls back to the fixed-text option.
            ContenidoSel = Contenidos.FirstOrDefault(c => c.Clave == campo)
                ?? Contenidos.FirstOrDefault(c => c.Clave.Length == 0);
            // A bound piece shows no fixed text.
            Ptexto = campo.Length > 0 ? "" : p.Texto;
            if (p.Tipo != "texto") { Pantes = ""; Pdespues = ""; }
            else (Pantes, _, Pdespues) = Partes(p);
            // Unknown values fall back to the first entry, which assumes each list is non-empty.
            Pformato = FormatosNumero.FirstOrDefault(f => f.Clave == p.Formato) ?? FormatosNumero[0];
            Pdecimales = DecimalesNumero.FirstOrDefault(d => d.Clave == p.Decimales.ToString()) ?? DecimalesNumero[0];
            PconNumero = p.ConNumero;
            Psimbologia = Simbologias.FirstOrDefault(s => s.Clave == p.Simbologia) ?? Simbologias[0];
            Pfuente = Fuentes.FirstOrDefault(f => f.Clave == p.Fuente) ?? Fuentes[0];
            Ptinta = p.Tinta;
            Prelleno = p.Relleno;
            Prelleno2 = p.Relleno2;
            Pradio = D(p.Radio);
            // The direction is clamped to 0..2 so it can index Direcciones.
            Pdireccion = Direcciones[Math.Clamp(p.Degradado, 0, 2)];
            GradInicioPct = Math.Round(p.GradInicio * 100);
            // An end at or before the start is shown as 100 %: start 0.3 and end 0.2 show 30 % →
            // 100 %.
            GradFinPct = Math.Round((p.GradFin <= p.GradInicio ? 1 : p.GradFin) * 100);
        }
        _cargando = prev;
        OnPropertyChanged(nameof(EsFijo));
        AvisarEstilo();
        AvisarPinceles();
    }

    /// <summary>Ajusta la pieza de barras o de texto a su contenido; si está girada,
    /// no la limita el ancho de la plantilla.</summary>
    private void Cenir(Pieza p, Plantilla pl)
    {
        // Tilts above 0.05 count as rotated. A rotated barcode may widen up to 600 rather than the
        // template width, and rotated text up to its current right edge.
        bool diagonal = Math.Abs(p.Angulo) > 0.05;
        if (p.Tipo == "barras")
            AjustarBarras(p, Datos, diagonal ? 600 : pl.Ancho, false);
        else if (p.Tipo == "texto")
            AjustarTexto(p, Datos, diagonal ? p.X + p.W : pl.Ancho, false);
    }

    private void APieza(Action<Pieza> cambio)
    {
        // Does nothing during a load or without a piece and template. Then it applies the change,
        // fits the piece to its content, keeps it inside the template and rereads the measures, so
        // the fields show the corrected geometry.
        if (_cargando || PiezaSel is not { } p || Actual is not { } pl)
            return;
        _cargando = true;
        try { cambio(p); Cenir(p, pl); Contener(p, pl); LeerMedidas(p); }
        finally { _cargando = false; }
        AvisarEstilo();
        AvisarPinceles();
        Tocar();
    }

    private void AlElegirContenido(EtqOpcion? value)
    {
        // These notifications are raised even during a load, before the guard.
        OnPropertyChanged(nameof(ContenidoSel));
        OnPropertyChanged(nameof(EsFijo));
        OnPropertyChanged(nameof(PiezaConAntes));
        if (_cargando || value == null || PiezaSel is not { } p)
            return;
        // Only an option object from the current list is accepted; one left over from a replaced
        // list is ignored.
        if (!Contenidos.Any(c => ReferenceEquals(c, value)))
            return;
        string fijo;
        if (value.Clave.Length == 0)
        {
            var resuelto = Resolver(p.Texto, Datos);
            // Switching to fixed text keeps the value the user was seeing, resolved with Datos. If
            // that is empty, a text piece gets "Texto" and a code gets an empty string.
            fijo = resuelto is { Length: > 0 } ? resuelto : (p.Tipo == "texto" ? "Texto" : "");
        }
        else fijo = "";
        string pre, post;
        // A text piece keeps its existing text around the field.
        if (p.Tipo == "texto") (pre, _, post) = Partes(p);
        else (pre, post) = ("", "");
        APieza(x => x.Texto = value.Clave.Length == 0 ? fijo : pre + "{" + value.Clave + "}" + post);
        var prev = _cargando;
        // The fields are filled with _cargando set, so this does not trigger another change to the
        // piece.
        _cargando = true;
        Ptexto = fijo;
        if (value.Clave.Length == 0) { Pantes = ""; Pdespues = ""; }
        _cargando = prev;
    }

    [RelayCommand]
    private void Alinear(string? cual)
    {
        // 0, 1 and 2 mean left, center and right, matching AlIzquierda, AlCentro and ALaDerecha.
        if (int.TryParse(cual, out int a))
            APieza(p => p.Alinear = a);
    }

    [RelayCommand]
    private void AlternarNegrita() => APieza(p => p.Negrita = !p.Negrita);

    [RelayCommand]
    private void AlternarCursiva() => APieza(p => p.Cursiva = !p.Cursiva);

    [RelayCommand]
    private void AlternarSubrayado() => APieza(p => p.Subrayado = !p.Subrayado);

    /// <summary>Gira la pieza los grados del botón; 90 si no se entienden.</summary>
    [RelayCommand]
    private void Girar(string? grados)
    {
        if (Actual is { } pl)
            APieza(p => { Etiquetador.Girar(p, pl, int.TryParse(grados, out int g) ? g : 90); });
    }

    /// <summary>Lo que baja del lienzo al escribir de verdad en el texto de la pieza.</summary>
    public void EscribirTexto(Pieza p, string texto)
    {
        // Only text pieces accept typing; the piece becomes the selection first if it is not
        // already.
        if (Actual is not { } pl || p.Tipo != "texto")
            return;
        if (!ReferenceEquals(PiezaSel, p))
            PiezaSel = p;
        _cargando = true;
        try { p.Texto = texto ?? ""; AjustarTexto(p, Datos, pl.Ancho, true); }
        finally { _cargando = false; }
        // The fields are refreshed from the piece after AjustarTexto has changed its size.
        LeerPieza();
        Tocar();
    }

    /// <summary>
    /// A text piece bound to a field cannot be typed into on the canvas; AvisarDato explains why.
    /// </summary>
    public bool SePuedeEscribir(Pieza p) => p.Tipo == "texto" && CampoDe(p).Length == 0;

    public void AvisarDato(Pieza p) => Aviso(
        "Este texto muestra el dato «" + p.NombrePorDefecto + "» de lo que se etiqueta. " +
        "Para escribir uno fijo, elige «Texto que yo escribo» a la derecha.", false);
}
