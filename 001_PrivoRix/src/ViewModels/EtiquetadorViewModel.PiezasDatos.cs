/*
 * Edits the pieces of the current label template and manages the data the label is filled from.
 * Commands add, duplicate, centre, reorder and remove pieces in Actual.Piezas, place dropped
 * images or open label files, and run exports through Exportar, which reports the saved file or
 * logs the failure. The data source is chosen by Origen (0 catalogue products, 1 typed values, 2 a
 * spreadsheet file, -1 none), and MostrarRegistro turns the current record into the Datos
 * dictionary, then refreshes counters and warnings. Each label's data connection is stored in
 * preferences as JSON keyed by label name and cached in _conexiones, so opening or renaming a
 * label must add or move its entry.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Platform.Storage;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels;

public partial class EtiquetadorViewModel : ViewModelBase
{
    [RelayCommand]
    private void AgregarPieza(string? tipo)
    {
        // Nothing is added without a current template and a type; "imagen" also yields no piece
        // here because images need a file and come through InsertarImagen.
        if (Actual is not { } plantilla || tipo is null)
            return;
        // The margin is 6% of the shorter side, held between 1.5 and 4 mm: a 50×30 label gives
        // 1.8, a 100×80 label gives 4.8, clamped to 4. The default width leaves that margin on
        // both sides.
        double margen = Math.Clamp(Math.Min(plantilla.Ancho, plantilla.Alto) * 0.06, 1.5, 4);
        double ancho = plantilla.Ancho - 2 * margen;
        // Most sizes are capped by both a fixed size and a share of the label height, so small
        // labels still fit them; any unknown type becomes a text piece.
        Pieza? pieza = tipo switch
        {
            "barras" => new Pieza { Tipo = tipo, W = ancho, H = Math.Min(16, plantilla.Alto * 0.4), Texto = "{codigo}", Pt = 8 },
            "qr" => new Pieza { Tipo = tipo, W = Math.Min(18, plantilla.Alto * 0.5), H = Math.Min(18, plantilla.Alto * 0.5), Texto = "{codigo}" },
            "linea" => new Pieza { Tipo = tipo, W = ancho, H = 0.5 },
            "caja" => new Pieza { Tipo = tipo, W = ancho, H = Math.Min(12, plantilla.Alto * 0.3) },
            "elipse" => new Pieza { Tipo = tipo, W = Math.Min(16, plantilla.Alto * 0.45), H = Math.Min(16, plantilla.Alto * 0.45) },
            "logo" => new Pieza { Tipo = tipo, W = Math.Min(20, ancho), H = Math.Min(10, plantilla.Alto * 0.3) },
            "imagen" => null,
            _ => new Pieza { Tipo = "texto", W = ancho, H = 5, Texto = "Texto", Pt = 10 },
        };
        if (pieza is null)
            return;
        // Barcode and text pieces are adjusted against the current Datos and label width before
        // centring, so the centring below uses their adjusted size.
        if (pieza.Tipo == "barras")
            Etiquetador.AjustarBarras(pieza, Datos, plantilla.Ancho, true);
        if (pieza.Tipo == "texto")
            Etiquetador.AjustarTexto(pieza, Datos, plantilla.Ancho, true);
        // X is centred and rounded to 0.01; Y is centred and snapped to 0.5 (12.3 becomes 12.5).
        // Both floor at 0 for pieces larger than the label. The loop then moves the new piece down
        // 2 mm at a time while another piece sits at the same spot, stopping once the next step
        // would cross the bottom edge.
        pieza.X = Math.Round(Math.Max(0, (plantilla.Ancho - pieza.W) / 2), 2);
        pieza.Y = Math.Round(Math.Max(0, (plantilla.Alto - pieza.H) / 2) * 2) / 2;
        // si ya hay otra en el mismo lugar, la nueva se corre hacia abajo
        while (plantilla.Piezas.Any(o => Math.Abs(o.X - pieza.X) < 0.1 && Math.Abs(o.Y - pieza.Y) < 0.1)
               && pieza.Y + pieza.H + 2 <= plantilla.Alto)
            pieza.Y += 2;
        // Selecting the new piece makes it the target of the later edit commands and of
        // AgregarDatoEn.
        plantilla.Piezas.Add(pieza);
        PiezaSel = pieza;
    }

    /// <summary>
    /// Puts an image file on the current label, centred on an optional drop point in millimetres;
    /// returns false after showing a warning when there is no label or the image can't be read.
    /// </summary>
    public bool InsertarImagen(string ruta, double? xMm = null, double? yMm = null)
    {
        if (Actual is not { } plantilla)
        {
            Aviso("Crea o elige una etiqueta para poner la imagen.", true);
            return false;
        }
        var (imagen, ancho, alto, error) = Etiquetador.LeerImagen(ruta);
        if (error is not null)
        {
            Aviso(error, true);
            return false;
        }
        // The image fills at most 60% of the label in each direction while keeping its
        // proportions: a 400×200 image on a 50×30 label gives min(30/400, 18/200) = 0.075, so
        // 30×15.
        double escala = Math.Min(plantilla.Ancho * 0.6 / ancho, plantilla.Alto * 0.6 / alto);
        var pieza = new Pieza
        {
            Tipo = "imagen",
            Imagen = imagen,
            W = Math.Round(ancho * escala, 2),
            H = Math.Round(alto * escala, 2),
            Nombre = Path.GetFileNameWithoutExtension(ruta),
        };
        // The piece is centred on the drop point or the label centre, then clamped inside the
        // label; if it is larger than the label the upper bound becomes 0 and it sits at the edge.
        pieza.X = Math.Round(Math.Clamp((xMm ?? plantilla.Ancho / 2) - pieza.W / 2, 0, Math.Max(0, plantilla.Ancho - pieza.W)), 2);
        pieza.Y = Math.Round(Math.Clamp((yMm ?? plantilla.Alto / 2) - pieza.H / 2, 0, Math.Max(0, plantilla.Alto - pieza.H)), 2);
        plantilla.Piezas.Add(pieza);
        PiezaSel = pieza;
        Aviso("Imagen «" + pieza.Nombre + "» puesta en la etiqueta. En una impresora térmica saldrá en blanco y negro.", false);
        return true;
    }

    /// <summary>
    /// Runs one export routine on the current template; the routine returns the saved path, whose
    /// file name goes into the message. Exceptions are logged and shown instead of leaving the
    /// command.
    /// </summary>
    private void Exportar(Func<Plantilla, string> guardar, string que)
    {
        if (Actual is not { } plantilla)
            return;
        try
        {
            string ruta = guardar(plantilla);
            Aviso($"{que} guardado en {PrivoRix.Services.Carpetas.DescargasNombre}: {Path.GetFileName(ruta)}", false);
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: exportar", e);
            Aviso("No se pudo exportar: " + e.Message, true);
        }
    }

    [RelayCommand]
    private void ExportarImagen() =>
        Exportar(pl => Etiquetador.ExportarPng(pl, Datos, PrivoRix.Services.Carpetas.Descargas), "Imagen PNG");

    /// <summary>
    /// Unlike the image and ZPL exports, which render the current Datos record, the label file
    /// carries the data connection built by DatosParaExportar.
    /// </summary>
    [RelayCommand]
    private void ExportarArchivo() =>
        Exportar(pl => Etiquetador.ExportarArchivo(pl, PrivoRix.Services.Carpetas.Descargas, DatosParaExportar()), "Archivo de etiqueta");

    [RelayCommand]
    private void ExportarZpl() =>
        Exportar(pl => Etiquetador.ExportarZpl(pl, Datos, PrivoRix.Services.Carpetas.Descargas), "Archivo ZPL (Zebra)");

    /// <summary>Los datos conectados que viajan dentro del archivo de etiqueta.</summary>
    public DatosEtiqueta? DatosParaExportar() => Origen switch
    {
        0 => new DatosEtiqueta
        {
            Tipo = 0,
            Categoria = ImpCategoria?.Clave ?? "0",
            Subcategoria = ImpSubcategoria?.Clave ?? "0",
            Buscar = ImpBuscar.Trim(),
        },
        2 when HayArchivo => new DatosEtiqueta
        {
            Tipo = 2,
            Ruta = _archivoRuta.EndsWith(".etqdatos", StringComparison.OrdinalIgnoreCase) ? "" : _archivoRuta,
            Archivo = ArchivoNombre,
            ConTitulos = ArchivoConTitulos,
            Barras = ColumnaBarras?.Clave ?? "",
            // las planillas muy grandes no se copian dentro del archivo
            Filas = _archivoCrudo.Count <= 20000 ? _archivoCrudo : null,
        },
        _ => null,
    };

    /// <summary>
    /// Only the .etiqueta extension is read by Etiquetador.AbrirArchivo; other formats go through
    /// EtiquetasDeOtros, whose notes are appended to the final message.
    /// </summary>
    public bool AbrirEtiqueta(string ruta)
    {
        bool propia = Path.GetExtension(ruta).Equals(".etiqueta", StringComparison.OrdinalIgnoreCase);
        Plantilla? plantilla;
        string? error;
        List<string> avisos = [];
        if (propia)
            (plantilla, error) = Etiquetador.AbrirArchivo(ruta);
        else
        {
            var otra = EtiquetasDeOtros.Abrir(ruta);
            plantilla = otra.P;
            error = otra.Error;
            avisos = otra.Avisos;
        }
        if (plantilla is null)
        {
            Aviso(error ?? "No se pudo abrir.", true);
            return false;
        }
        // The opened template joins the current folder under a free name, falling back to the file
        // name when its own name is blank, and is marked dirty because it is not yet saved among
        // the labels.
        plantilla.Carpeta = CarpetaActual;
        plantilla.Nombre = NombreLibre(plantilla.Nombre.Trim().Length > 0 ? plantilla.Nombre.Trim() : Path.GetFileNameWithoutExtension(ruta));
        var fila = new EtqPlantillaFila { P = plantilla, Sucia = true };
        Plantillas.Add(fila);
        // Clearing the search before Filtrar lets the new row pass the filter so it can be
        // selected.
        Buscar = "";
        Filtrar();
        Sel = fila;
        // Only own label files carry embedded data; this runs after Sel is set because the
        // connection is stored under the current template's name.
        if (propia)
            ConectarDatosDelArchivo(Etiquetador.DatosDeArchivo(ruta));
        Aviso("«" + plantilla.Nombre + "» abierta: guárdala para dejarla entre tus etiquetas."
              + (avisos.Count > 0 ? " " + string.Join(" ", avisos) : ""), false);
        return true;
    }

    /// <summary>
    /// Handles dropped files one by one by extension: images go on the label at the drop point,
    /// label formats are opened, and spreadsheets are loaded and, when loading worked and a label
    /// is open, printed at once. Other files only show a warning and the loop continues.
    /// </summary>
    public void Soltar(IEnumerable<string> rutas, double? xMm = null, double? yMm = null)
    {
        foreach (string ruta in rutas)
        {
            // Lower-casing lets ".PNG" and ".png" match the same lists.
            string ext = Path.GetExtension(ruta).ToLowerInvariant();
            if (Etiquetador.ExtensionesImagen.Contains(ext))
                InsertarImagen(ruta, xMm, yMm);
            else if (ext is ".etiqueta" or ".zpl" or ".prn" or ".label" or ".dymo")
                AbrirEtiqueta(ruta);
            else if (ext is ".xlsx" or ".csv")
            {
                CargarArchivo(ruta);
                if (HayArchivo && Actual is not null)
                    ImprimirCommand.Execute(null);
            }
            else
                Aviso("Eso no se puede poner en la etiqueta: sirven imágenes (PNG, JPG, BMP, GIF, WebP), etiquetas de Gescom, ZPL de Zebra, etiquetas de DYMO y planillas Excel o CSV.", true);
        }
    }

    /// <summary>
    /// The selection is cleared first when it is the removed piece, so PiezaSel never points at a
    /// piece that is gone.
    /// </summary>
    public void Quitar(Pieza p)
    {
        if (Actual is not { } plantilla)
            return;
        if (PiezaSel == p)
            PiezaSel = null;
        plantilla.Piezas.Remove(p);
    }

    [RelayCommand]
    private void QuitarPieza()
    {
        if (PiezaSel is { } pieza)
            Quitar(pieza);
    }

    [RelayCommand]
    private void DuplicarPieza()
    {
        if (Actual is not { } plantilla || PiezaSel is not { } pieza)
            return;
        var copia = pieza.Copia();
        // The copy moves 2 mm right and down but is capped to stay inside: a piece already at the
        // right edge keeps its X, and a piece wider than the label gets X = 0.
        copia.X = Math.Min(Math.Max(0, plantilla.Ancho - copia.W), copia.X + 2);
        copia.Y = Math.Min(Math.Max(0, plantilla.Alto - copia.H), copia.Y + 2);
        plantilla.Piezas.Add(copia);
        PiezaSel = copia;
    }

    [RelayCommand]
    private void CentrarPieza()
    {
        if (Actual is { } plantilla && PiezaSel is { } pieza)
            pieza.X = Math.Round(Math.Max(0, (plantilla.Ancho - pieza.W) / 2), 2);
    }

    [RelayCommand]
    private void AlFrente()
    {
        if (Actual is not { } plantilla || PiezaSel is not { } pieza)
            return;
        // Moves the piece to the end of Piezas; nothing happens if it is already last or not in
        // the list.
        int i = plantilla.Piezas.IndexOf(pieza);
        if (i >= 0 && i < plantilla.Piezas.Count - 1)
            plantilla.Piezas.Move(i, plantilla.Piezas.Count - 1);
    }

    [RelayCommand]
    private void AlFondo()
    {
        if (Actual is not { } plantilla || PiezaSel is not { } pieza)
            return;
        // Moves the piece to the start of Piezas unless it is already first or absent.
        int i = plantilla.Piezas.IndexOf(pieza);
        if (i > 0)
            plantilla.Piezas.Move(i, 0);
    }

    /// <summary>
    /// Holds up to four distinct warnings, rebuilt by Revisar; HayAvisos is derived from it, so its
    /// change is raised by hand.
    /// </summary>
    public ObservableCollection<string> Avisos { get; } = [];

    public bool HayAvisos => Avisos.Count > 0;

    private void Revisar()
    {
        Avisos.Clear();
        if (Actual is { } plantilla)
            foreach (string aviso in Etiquetador.Avisos(plantilla, Datos).Distinct().Take(4))
                Avisos.Add(aviso);
        OnPropertyChanged(nameof(HayAvisos));
    }

    /// <summary>Cuántos registros tienen los datos puestos en la etiqueta.</summary>
    public int RegistroTotal => Origen switch
    {
        0 => ImpItems.Count,
        2 => _archivoFilas.Count,
        _ => 0,
    };

    [RelayCommand]
    private void RegistroAnterior()
    {
        // RegistroN is 1-based; these two commands keep it between 1 and RegistroTotal.
        if (RegistroN > 1)
            RegistroN--;
    }

    [RelayCommand]
    private void RegistroSiguiente()
    {
        if (RegistroN < RegistroTotal)
            RegistroN++;
    }

    /// <summary>Va al registro escrito a mano: solo cuentan los dígitos y se topa
    /// en el total.</summary>
    public string EscribirRegistro(string? texto)
    {
        // Only ASCII digits count, so "Nº 0012a" becomes "0012" and then "12"; all zeros trim to
        // empty and return "".
        string digitos = new(texto?.Where(char.IsAsciiDigit).ToArray() ?? []);
        digitos = digitos.TrimStart('0');
        if (digitos.Length == 0 || RegistroTotal == 0)
            return "";
        // Numbers too long for a long fail parsing and go to the last record; others are capped at
        // the total, so "99" with 40 records gives 40. The returned text is what the box should
        // show.
        int n = long.TryParse(digitos, out long o) ? (int)Math.Min(o, RegistroTotal) : RegistroTotal;
        if (n != RegistroN)
            RegistroN = n;
        return n.ToString();
    }

    /// <summary>
    /// Only a lower bound is checked; MostrarRegistro later clamps the number to the total.
    /// </summary>
    public void VerRegistro(int n)
    {
        if (n >= 1)
            RegistroN = n;
    }

    /// <summary>
    /// Builds Datos from the current record and then refreshes the record properties and warnings.
    /// </summary>
    private void MostrarRegistro()
    {
        int total = RegistroTotal;
        Dictionary<string, string> valores;
        if (total > 0)
        {
            // A RegistroN out of range (say 50 with 40 records) is corrected through the backing
            // field with a manual notification.
            int n = Math.Clamp(RegistroN, 1, total);
            if (n != RegistroN)
            {
                _registroN = n;
                OnPropertyChanged(nameof(RegistroN));
            }
            // Catalogue items give their own dictionary; file rows are mapped through the column
            // titles, passing the barcode column only when its key is non-empty.
            valores = Origen == 0
                ? ImpItems[n - 1].I.Datos()
                : Etiquetador.DeFila(ArchivoTitulos, _archivoFilas[n - 1], ColumnaBarras?.Clave is { Length: > 0 } b ? b : null);
        }
        else
        {
            // With no records, sample values are used; in typed mode a non-blank code, name or
            // price replaces them, the name filling three keys.
            valores = Etiquetador.Muestra();
            if (Origen == 1)
            {
                string codigo = ImpCodigo.Trim();
                if (codigo.Length > 0)
                    valores["codigo"] = codigo;
                string nombre = ImpNombre.Trim();
                if (nombre.Length > 0)
                    valores["texto"] = valores["gas"] = valores["nombre"] = nombre;
                string precio = ImpPrecio.Trim();
                if (precio.Length > 0)
                    valores["precio"] = precio;
            }
        }
        // Datos is set before Revisar because the warnings are computed from it.
        Datos = valores;
        AvisarRegistros();
        Revisar();
    }

    private void AvisarRegistros()
    {
        // These properties are all computed from the record count or origin, so they are notified
        // together.
        foreach (string p in new[] { nameof(RegistroTotal), nameof(HayRegistros), nameof(RegistroTexto), nameof(RegistroDe), nameof(OrigenTexto) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// One dialog serves both data choice and printing, switched by ModalDatos.
    /// </summary>
    public bool ModalEsImprimir => !ModalDatos;
    public string ModalTitulo => ModalDatos ? "Datos de la etiqueta" : "Imprimir";

    /// <summary>La app de etiquetas no tiene Gescom detrás: no se ofrecen sus
    /// productos como datos.</summary>
    public bool ConProductosGescom => !PrivoRix.Services.Session.EsAppLabel;

    /// <summary>...ni el logo de la empresa.</summary>
    public bool ConLogoEmpresa => !PrivoRix.Services.Session.EsAppLabel;

    public bool ImpDesdeGescom => ImpModo == 0;
    public bool ImpEscrito => ImpModo == 1;
    public bool ImpArchivo => ImpModo == 2;

    /// <summary>Qué datos tiene puestos la etiqueta: el nombre del archivo, o lo que
    /// acota los productos de Gescom.</summary>
    public string OrigenTexto
    {
        get
        {
            // File data shows the file name; catalogue data joins the chosen category, subcategory
            // and quoted search with " · ", where key "0" means no filter. Category "Tools" plus
            // search "drill" gives "Tools · «drill»".
            if (Origen == 2)
                return ArchivoNombre;
            if (Origen != 0)
                return "";
            var quitar = new List<string>();
            if (ImpCategoria is { Clave: not "0" } cat)
                quitar.Add(cat.Nombre);
            if (ImpSubcategoria is { Clave: not "0" } sub)
                quitar.Add(sub.Nombre);
            string texto = ImpBuscar.Trim();
            if (texto.Length > 0)
                quitar.Add("«" + texto + "»");
            return quitar.Count == 0 ? "Productos de Gescom" : string.Join(" · ", quitar);
        }
    }

    public bool HayRegistros => HayPlantilla && RegistroTotal > 0;

    /// <summary>
    /// RegistroTexto clamps the position for display, so 50 with 40 records reads "40 de 40".
    /// </summary>
    public string RegistroDe => $"de {RegistroTotal:N0}";
    public string RegistroTexto =>
        RegistroTotal == 0
            ? ""
            : $"{Math.Clamp(RegistroN, 1, RegistroTotal):N0} de {RegistroTotal:N0}";

    /// <summary>Los campos que se le pueden poner a una pieza de texto: los de
    /// Gescom o las columnas del archivo.</summary>
    public ObservableCollection<EtqOpcion> CamposDatos { get; } = [];

    private void ArmarCampos()
    {
        // Fields come from the file's column titles for file data, otherwise from the
        // Etiquetador.Campos pairs; when the keys are unchanged the collection is left alone, so
        // bound lists are not cleared and refilled.
        var nuevos = Origen == 2
            ? ArchivoTitulos.Select(t => new EtqOpcion(t, t)).ToList()
            : Etiquetador.Campos.Select(c => new EtqOpcion(c.Item1, c.Item2)).ToList();
        if (nuevos.Select(c => c.Clave).SequenceEqual(CamposDatos.Select(c => c.Clave)))
            return;
        CamposDatos.Clear();
        foreach (var c in nuevos)
            CamposDatos.Add(c);
    }

    [RelayCommand]
    private void AgregarDato(string? campo) => AgregarDatoEn(campo, null, null);

    /// <summary>
    /// Adds a text piece bound to "{campo}" by reusing AgregarPieza and then editing the selected
    /// piece; if no text piece ends up selected, it stops.
    /// </summary>
    public void AgregarDatoEn(string? campo, double? x, double? y)
    {
        if (Actual is not { } plantilla || string.IsNullOrEmpty(campo))
            return;
        AgregarPieza("texto");
        if (PiezaSel is not { Tipo: "texto" } pieza)
            return;
        pieza.Texto = "{" + campo + "}";

        // X is reset to 0 before CenirTexto fits the piece to its text.
        pieza.X = 0;
        Etiquetador.CenirTexto(pieza, Datos, plantilla.Ancho);
        if (x is { } dx && y is { } dy)
        {
            // At a drop point the piece is centred on it, clamped inside the label and snapped to
            // 0.5 mm.
            pieza.X = Math.Round(Math.Clamp(dx - pieza.W / 2, 0, Math.Max(0, plantilla.Ancho - pieza.W)) * 2) / 2;
            pieza.Y = Math.Round(Math.Clamp(dy - pieza.H / 2, 0, Math.Max(0, plantilla.Alto - pieza.H)) * 2) / 2;
        }
        else
        {
            // los datos de más quedan uno debajo de otro, hasta que ya no entran
            double libre = 2;
            // The next Y is 1 mm below the lowest bottom of the other visible pieces, or 2 mm with
            // none: a lowest bottom of 12.3 gives 13.3, snapped to 13.5. If that would come within
            // 1.5 mm of the bottom, the piece keeps the Y given by AgregarPieza and is centred
            // horizontally.
            double ultimo = plantilla.Piezas.Where(o => o != pieza && !o.Oculta).Select(o => o.Y + o.H).DefaultIfEmpty(libre - 1).Max() + 1;
            if (ultimo + pieza.H <= plantilla.Alto - 1.5)
            {
                pieza.X = libre;
                pieza.Y = Math.Round(ultimo * 2) / 2;
            }
            else
                pieza.X = Math.Round(Math.Max(0, (plantilla.Ancho - pieza.W) / 2), 2);
        }
        // After placing, the piece contents, editor fields, layer list and columns are refreshed
        // in this order.
        ArmarContenidos(pieza);
        LeerPieza();
        ArmarCapas();
        SincronizarColumnas();
    }

    /// <summary>Se abre puesto sobre el origen que esté en uso.</summary>
    [RelayCommand]
    private void AbrirDatos()
    {
        if (Actual is null)
            return;
        PrepararGescom();
        // The dialog starts on the current origin; with none it prefers a loaded file, then
        // catalogue products when offered, else typed values.
        ImpModo = (Origen >= 0) ? Origen : HayArchivo ? 2 : ConProductosGescom ? 0 : 1;
        SincronizarColumnas();
        ModalDatos = true;
        RefrescarVistaImp();
        ImprimirAbierto = true;
    }

    [RelayCommand]
    private void UsarDatos()
    {
        // File mode needs a loaded file before it can be used.
        if (ImpModo == 2 && !HayArchivo)
        {
            Aviso("Elige primero el archivo Excel o CSV.", true);
            return;
        }
        ImprimirAbierto = false;
        // When the chosen mode is already the origin, the record is redisplayed directly instead
        // of reassigning Origen; either way the connection is saved.
        if (Origen == ImpModo)
            MostrarRegistro();
        else
            Origen = ImpModo;
        GuardarConexion();
    }

    [RelayCommand]
    private void QuitarDatos()
    {
        // -1 means no data, so GuardarConexion deletes this label's entry.
        Origen = -1;
        GuardarConexion();
    }

    // ── Cada etiqueta recuerda de dónde se sacan sus datos (su Excel aparte,
    // o los productos de Gescom), ligado por el nombre de la etiqueta en prefs. ──
    private Dictionary<string, Conexion> Conexiones()
    {
        // The dictionary is loaded once and reused.
        if (_conexiones is not null)
            return _conexiones;
        try
        {
            // Unreadable JSON is logged and leaves the cache null, so an empty dictionary is
            // cached below and the next save replaces the stored text.
            _conexiones = JsonSerializer.Deserialize<Dictionary<string, Conexion>>(Prefs.GetTexto(PrefConexiones, "{}")) ?? new();
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: datos conectados", e);
        }
        return _conexiones ?? (_conexiones = new());
    }

    private void GuardarConexion()
    {
        // Nothing is saved while a connection is being applied or when the template has no name,
        // since entries are keyed by name.
        if (_aplicandoConexion || Actual is not { Nombre.Length: > 0 } plantilla)
            return;
        try
        {
            var todas = Conexiones();
            if (Origen < 0)
                todas.Remove(plantilla.Nombre);
            else
                todas[plantilla.Nombre] = new Conexion
                {
                    Tipo = Origen,
                    Categoria = ImpCategoria?.Clave ?? "0",
                    Subcategoria = ImpSubcategoria?.Clave ?? "0",
                    Buscar = ImpBuscar.Trim(),
                    Ruta = _archivoRuta,
                    ConTitulos = ArchivoConTitulos,
                    Barras = ColumnaBarras?.Clave ?? "",
                };
            // The whole dictionary is serialized each time, not just this label's entry.
            Prefs.SetTexto(PrefConexiones, JsonSerializer.Serialize(todas));
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: guardar los datos conectados", e);
        }
    }

    /// <summary>Conecta la etiqueta con los datos que trae su propio archivo.</summary>
    private void ConectarDatosDelArchivo(DatosEtiqueta? d)
    {
        // Needs embedded data and a named current template.
        if (d is null || Actual is not { Nombre.Length: > 0 } plantilla)
            return;
        try
        {
            Conexion? conexion = null;
            if (d.Tipo == 0)
            {
                PrepararGescom();
                // A catalogue connection is kept only if its category key is among the known
                // categories.
                if (ImpCategorias.Any(x => x.Clave == d.Categoria))
                    conexion = new Conexion { Tipo = d.Tipo, Categoria = d.Categoria, Subcategoria = d.Subcategoria, Buscar = d.Buscar };
            }
            else if (d.Tipo == 2)
            {
                // The original path is used if the file still exists; otherwise embedded rows are
                // saved as a copy by GuardarCopiaDeDatos; with neither, no connection is made.
                string ruta = d.Ruta.Length > 0 && File.Exists(d.Ruta)
                    ? d.Ruta
                    : d.Filas is { Count: > 0 } ? GuardarCopiaDeDatos(d) : "";
                if (ruta.Length > 0)
                    conexion = new Conexion { Tipo = d.Tipo, Ruta = ruta, ConTitulos = d.ConTitulos, Barras = d.Barras };
            }
            if (conexion is null)
                return;
            // The connection is stored and saved before AplicarConexion applies it.
            Conexiones()[plantilla.Nombre] = conexion;
            Prefs.SetTexto(PrefConexiones, JsonSerializer.Serialize(Conexiones()));
            AplicarConexion();
            // la etiqueta lleva consigo sus datos: si el Excel original ya no
            // está, se muestra el nombre del archivo del que salieron
            if (conexion.Tipo == 2
                && conexion.Ruta.EndsWith(".etqdatos", StringComparison.OrdinalIgnoreCase) && d.Archivo.Length > 0
                && Origen == 2)
            {
                // For data read from the saved copy, the original file name replaces the shown
                // name, and the dependent properties are refreshed.
                ArchivoNombre = d.Archivo;
                AvisarRegistros();
                OnPropertyChanged(nameof(ArchivoResumen));
            }
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: datos del archivo de etiqueta", e);
        }
    }

    /// <summary>Al renombrar una etiqueta, sus datos conectados pasan al nombre nuevo.</summary>
    private void RenombrarConexion(string antes, string ahora)
    {
        // Does nothing for an unchanged or empty name or when the old name has no entry; otherwise
        // the entry moves to the new name and is saved.
        if (antes == ahora || ahora.Length == 0 || !Conexiones().Remove(antes, out var c))
            return;
        Conexiones()[ahora] = c;
        try
        {
            Prefs.SetTexto(PrefConexiones, JsonSerializer.Serialize(Conexiones()));
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Etiquetador: guardar los datos conectados", e);
        }
    }
}
