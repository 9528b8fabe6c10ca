using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Services.Calidad;

namespace PrivoRix.Views;

/// <summary>
/// Calidad AMFE.
///
/// Vista de Calidad / Instrumentacion. Dos pestanas, cada una con su lista
/// (izquierda) y su detalle (derecha):
///
/// • ANALIS. MODOS DE FALLO (AMFE): FMEA seccion 3.1. Listado de analisis con el
///   indicador MFI, el detalle con los modos de fallo y, ya sin circulos,
///   un boton "Abrir" por fila que abre la ventana del analisis y permite editar.
///
/// • INSTRUMENTACION: catalogo de instrumentos con su fabricante, precio,
///   fecha de calibracion y estado; el detalle con los datos generales y un
///   boton para marcar calibracion.
///
/// Aparcado bajo Calidad en el menu. La ventana del AMFE se abre con AmfeEditorWindow.Open.
/// </summary>
public partial class CalidadView : UserControl
{
    /// <summary>Pestana actual: "ca-amfe" o "ca-inst". No reactivo por ahora.</summary>
    private string _panel = "ca-amfe";

    /// <summary>Analisis cargados, en orden.</summary>
    private readonly ObservableCollection<CalidadAmfeDto> _amfe = new();

    /// <summary>Instrumentos cargados, en orden.</summary>
    private readonly ObservableCollection<CalidadInstrumentoDto> _instrumentos = new();

    public CalidadView()
    {
        InitializeComponent();
        // The load starts without being awaited, so the constructor returns at once and the lists
        // fill in when both service calls finish.
        _ = CargarAsync();
    }

    // ─── Carga y selector de panel ────────────────────────────────────────

    private async Task CargarAsync()
    {
        // Each collection is cleared and refilled rather than replaced, so the ListBoxes stay
        // bound to the same instances and show the service order unchanged.
        var amfe         = await CalidadService.GetAmfeListAsync();
        var instrumentos = await CalidadService.GetInstrumentosAsync();
        _amfe.Clear();
        foreach (var a in amfe) _amfe.Add(a);
        _instrumentos.Clear();
        foreach (var i in instrumentos) _instrumentos.Add(i);

        LbAmfe.ItemsSource        = _amfe;
        LbInstrumentos.ItemsSource = _instrumentos;

        // _panel survives reloads, so a reload re-applies the tab the user was on and repaints
        // only that tab's detail.
        await SeleccionarPanelAsync(_panel);
    }

    private async Task SeleccionarPanelAsync(string panel)
    {
        _panel = panel;
        // Any value other than "ca-amfe" shows the instrument tab.
        bool amfe = panel == "ca-amfe";

        BtnPanelAmfe.Classes.Set("activo", amfe);
        BtnPanelInstrumentos.Classes.Set("activo", !amfe);
        ListaAmfe.IsVisible         = amfe;
        ListaInstrumentos.IsVisible = !amfe;
        DetalleAmfe.IsVisible         = amfe;
        DetalleInstrumentos.IsVisible = !amfe;

        if (amfe) await MostrarDetalleAmfeAsync();
        else      await MostrarDetalleInstrumentoAsync();
    }

    private void OnPanelAmfe(object? sender, RoutedEventArgs e)
    {
        _ = SeleccionarPanelAsync("ca-amfe");
    }

    private void OnPanelInstrumentos(object? sender, RoutedEventArgs e)
    {
        _ = SeleccionarPanelAsync("ca-inst");
    }

    private void OnRecargarClick(object? sender, RoutedEventArgs e)
    {
        _ = CargarAsync();
    }

    // ─── Plantillas de celda de las rejillas ──────────────────────────────

    /// <summary>Botón "Abrir" de una fila de análisis; el Tag lleva la fila.</summary>
    private static readonly FuncDataTemplate<object> PlantillaAbrirAmfe = new((_, _) =>
    {
        var icono = new PathIcon { Width = 12, Height = 12 };
        icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconEditar"));
        var boton = new Button
        {
            Classes = { "icono", "plano", "ca-amfe" },
            [!Control.TagProperty] = new Binding(),
            Padding = new Avalonia.Thickness(7, 3, 7, 3),
            Margin  = new Avalonia.Thickness(4, 2, 4, 2),
            Content = icono,
        };
        ToolTip.SetTip(boton, "Abrir");
        return boton;
    });

    /// <summary>Estado de un análisis, con su color.</summary>
    private static readonly FuncDataTemplate<object> PlantillaEstadoAmfe = PlantillaEstado("EstadoTexto", "EstadoColor");

    /// <summary>Botón "Abrir / calibrar" de una fila de instrumento; el Tag lleva la fila.</summary>
    private static readonly FuncDataTemplate<object> PlantillaAbrirInstrumento = new((_, _) => new Button
    {
        Classes = { "azul", "ca-inst" },
        [!Control.TagProperty] = new Binding(),
        Padding = new Avalonia.Thickness(8, 3, 8, 3),
        Margin  = new Avalonia.Thickness(4, 2, 4, 2),
        Content = new TextBlock { Text = "Abrir / calibrar", FontSize = 11.5 },
    });

    /// <summary>Estado de calibración de un instrumento, con su color.</summary>
    private static readonly FuncDataTemplate<object> PlantillaEstadoInstrumento = PlantillaEstado("CalibracionTexto", "CalibracionColor");

    /// <summary>Estado de un aviso SPC, con su color.</summary>
    private static readonly FuncDataTemplate<object> PlantillaEstadoSpc = PlantillaEstado("SpcTexto", "SpcColor");

    /// <summary>Botón "Atender" de una fila SPC; solo se ve si la fila puede atenderse.</summary>
    private static readonly FuncDataTemplate<object> PlantillaAtenderSpc = new((_, _) => new Button
    {
        Classes = { "azul", "ca-spc" },
        [!Control.TagProperty] = new Binding(),
        Padding = new Avalonia.Thickness(8, 3, 8, 3),
        Margin  = new Avalonia.Thickness(4, 2, 4, 2),
        [!Visual.IsVisibleProperty] = new Binding("PuedeAtender"),
        Content = new TextBlock { Text = "Atender", FontSize = 11.5 },
    });

    /// <summary>
    /// texto and color are property names on the row, resolved when the cell renders. The color
    /// property must yield something the Foreground binding can turn into a brush.
    /// </summary>
    private static FuncDataTemplate<object> PlantillaEstado(string texto, string color) => new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty]       = new Binding(texto),
        [!TextBlock.ForegroundProperty] = new Binding(color),
        FontWeight        = FontWeight.SemiBold,
        Margin            = new Avalonia.Thickness(8, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center,
    });

    // ─── Lista de análisis (FMEA) ─────────────────────────────────────────

    private void OnSeleccionAmfe(object? sender, SelectionChangedEventArgs e)
    {
        _ = MostrarDetalleAmfeAsync();
    }

    /// <summary>
    /// Chip del AMFE: repite el IPR (el mas restrictivo de la rejilla A typ B typ C en rojo/naranja/azul) y la referencia de pieza.
    /// </summary>
    private void PintarIprOTipo(string ipr, string tipo, string pieza)
    {
        // A Riesgo value ignores the service palette and always shows the fixed "IPR 100 · riesgo"
        // text in the fixed colors, whatever the IPR string holds.
        bool critico = ipr == CalidadIpr.Riesgo;
        TbIpr.Text       = critico ? "● IPR 100 · riesgo" : ("● IPR " + ipr);
        TbIpr.Foreground = new SolidColorBrush(Color.Parse(critico ? "#B02A20" : CalidadService.ColorDeIpr(ipr)));
        ChipIpr.Background    = new SolidColorBrush(Color.Parse(critico ? "#FCE9E7" : CalidadService.FondoDeIpr(ipr)));
        ChipIpr.BorderBrush   = new SolidColorBrush(Color.Parse(critico ? "#F5C2BC" : CalidadService.BordeDeIpr(ipr)));
        TbTipoAmfe.Text  = string.IsNullOrEmpty(tipo) ? "" : tipo.ToUpperInvariant();
        TbPieza.Text     = string.IsNullOrWhiteSpace(pieza) ? "" : pieza;
        // The piece chip shows only for non-blank text, so an empty or whitespace reference hides
        // it.
        ChipPieza.IsVisible = !string.IsNullOrWhiteSpace(pieza);
    }

    /// <summary>
    /// Al cambiar de MODO DE FALLO se repinta el detalle con ese modo
    /// destacado y se refresca la barra de estado. El cálculo del índice
    /// no se toca: sigue dependiendo de SCORE (S*O*D/100).
    /// </summary>
    private async Task MostrarDetalleAmfeAsync()
    {
        if (LbAmfe.SelectedItem is not CalidadAmfeDto a)
        {
            KpiListaAmfe.Text = SpTot.Text = "";
            SpIndice.IsVisible = false;
            SpCoste.IsVisible  = false;
            DetAmfeEncabezado.Children.Clear();
            return;
        }

        // The certificate path travels in the button's Tag. The button is hidden when no PDF is
        // found.
        var certPath = CalidadService.EncontrarPdfCertificado(a.Referencia);
        BtnVerCertificado.IsVisible = certPath != null;
        BtnVerCertificado.Tag = certPath;

        // sis may be null, in which case the footer falls back to a.Referencia and "—".
        var sis = await CalidadService.GetSistemaAmfeAsync(a.Referencia);

        DetAmfeNombre.Text       = a.Pieza;
        DetAmfeRut.Text          = a.RutaTecnica;
        DetAmfeSistemaFoot.Text  = "SISTEMA " + a.Sistema.ToUpperInvariant() + " · MFI " + a.Referencia;
        PintarIprOTipo(a.Ipr, a.TipoFmea, a.Pieza);
        PintarEmpaquetado(a);
        DetAmfeEncabezado.Children.Clear();

        DetAmfeFallos.ItemsSource = a.Fallos;
        KpiListaAmfe.Text = a.NumModos + " modos";

        // S, O and D are shown as they are, joined with dots: S=7, O=4, D=5 displays "7·4·5".
        var score = a.Score;
        int s = score.S, o = score.O, d = score.D;
        TbAmfeScore.Text       = s + "·" + o + "·" + d;
        TbAmfeScoreFoot.Text   = "SEVE · OCUR · DET";
        TbAmfeIpr.Text         = a.Ipr is null ? "—" : a.Ipr;
        TbAmfeIprFoot.Text     = "IPR · índice priorización";
        TbAmfeTexto.Text       = score.EstadoTexto;
        TbAmfeTextoFoot.Text   = "ESTADO";
        TbAmfeTexto.Foreground = new SolidColorBrush(Color.Parse(score.EstadoColor));

        SpIndice.IsVisible = true;
        // A cost of zero or less hides the cost panel.
        SpCoste.IsVisible  = a.CosteAcumulado > 0;
        TbCoste.Text       = CalidadService.FormatearCoste(a.CosteAcumulado);
        // Only the text before the first space of FechaRegistro is kept, so a date-time shows as
        // its date part.
        SpTot.Text         = a.Ipr == CalidadIpr.Riesgo
            ? ("**RIESGO · IPR 100** · " + (sis?.RefProyecto ?? a.Referencia))
            : ((sis?.RefProyecto ?? a.Referencia) + " · sesión: " + (sis?.FechaRegistro?.Split(' ')[0] ?? "—"));
    }

    /// <summary>Pinta el packaging actual (A1/A2) y repinta el resto de pasos.</summary>
    private void PintarEmpaquetado(CalidadAmfeDto? a)
    {
        // A null analysis counts as having no presentation. The method returns before any step or
        // alert is repainted.
        bool pres = a?.HayPresentacion == true;
        PkA1.IsVisible = pres;
        PkA2.IsVisible = pres;
        if (!pres) return;
        // Repinta los 6 y el cartel con el estado actual del análisis
        // seleccionado; los cálculos viven en el servicio para poder probarse.
        CalidadService.PresentacionItem?[] items = { a!.Contenedor, a.Piezas, a.Peso, a.Vestido, a.Paletizado, a.Envoltura };
        for (int i = 1; i <= 6; i++) PintarPaso(i, items[i - 1]);
        PintarAlertaPackaging(a!);
    }

    /// <summary>
    /// Pinta el cartel y el aviso de packaging del panel DERECHO cuando ALGÚN
    /// paso desborda (manda el estado rojo FAIL). FMEA §5-film. Si todo entra,
    /// se oculta. Además, sea cual sea el estado rojo u ámbar, W3 avisa si el
    /// desborde es CRÍTICO (estanqueidad / protección), que bloquea la pieza.
    /// </summary>
    private void PintarAlertaPackaging(CalidadAmfeDto t)
    {
        var est = CalidadService.EstadoPacking(t);
        // No solution text is set when the state is "ok". "fail" takes the V2 solutions and every
        // other state takes V1.
        string sol = est == "ok" ? "" : CalidadService.TextoSoluciones(CalidadService.SolucionesPara(est == "fail" ? "V2" : "V1"));

        bool hayCritico = false;
        // Only the first overflowing step is checked for critical overflows. Its first critical
        // solution replaces the generic one.
        var paso = CalidadService.PasosQueDesbordan(t).FirstOrDefault();
        if (paso != null)
        {
            var sol3 = CalidadService.DesbordesPoned(paso);
            hayCritico = sol3.Any(d => d.Critico);
            var critico = sol3.FirstOrDefault(d => d.Critico);
            if (critico != null) sol = critico.Solucion;
        }

        // A critical overflow keeps the panel visible even when the overall state is "ok".
        if (est == "ok" && !hayCritico)
        {
            PackingInfo.IsVisible = false;
            return;
        }
        PackingInfo.IsVisible = true;

        // critica picks the palette below and the wording of TextoPacking. It is true for any
        // critical overflow or for a "fail" state.
        bool critica = hayCritico || est == "fail";
        PackingTexto.Text = CalidadService.TextoPacking(est, critica);

        // Borde y fondo del panel en naranja crítico o ámbar atención.
        var (colFondo, colBorde) = critica ? ("#FCE9E7", "#F09189") : ("#FDF2DC", "#F0D199");
        PackingInfo.Background    = new SolidColorBrush(Color.Parse(colFondo));
        PackingInfo.BorderBrush   = new SolidColorBrush(Color.Parse(colBorde));

        // Relleno del aviso crítico (solo si el desborde compromete estanqueidad / protección).
        PackingCriticoSolucion.IsVisible = hayCritico;
        if (hayCritico)
        {
            PackingCriticoSolucion.Text = "Solución: poned más zunchos (piezas más pequeñas), mirá la mesa de cargas, o subí a contenedor mayor.";
        }

        PackingSolucion.Text = sol;
    }

    // ─── Catálogo instrumentación ─────────────────────────────────────────

    private void OnSeleccionInstrumento(object? sender, SelectionChangedEventArgs e)
    {
        _ = MostrarDetalleInstrumentoAsync();
    }

    private async Task MostrarDetalleInstrumentoAsync()
    {
        if (LbInstrumentos.SelectedItem is not CalidadInstrumentoDto i)
        {
            DetInstMarca.Text = "";
            DetInstGenerales.Children.Clear();
            BtnRegistrarCalibracion.IsVisible = false;
            return;
        }

        DetInstNombre.Text   = i.Nombre;
        DetInstMarca.Text    = i.Marca ?? "";
        DetInstModelo.Text   = i.Modelo ?? "";
        DetInstReferencia.Text = i.Referencia ?? "";
        DetInstRut.Text      = i.Ruta ?? "";
        DetInstImprev.Text   = i.Imprevista ?? "";
        DetInstEstado.Text   = i.Estado;
        DetInstSelector.Text = "Seleccionable: " + (i.Seleccionable ? "sí" : "no");

        bool amarillo = CalidadService.EsAmarillo(i.Marca, i.Estado);
        DetInstEstado.Foreground = new SolidColorBrush(Color.Parse(amarillo ? "#854D0E" : "#16A34A"));

        DetInstCoste.Text          = CalidadService.FormatearCoste(i.Precio) + " (unit.)";
        DetInstCosteFoot.Text      = "COSTE";
        DetInstCalibrar.Text       = string.IsNullOrEmpty(i.FCalibrar) ? "—" : i.FCalibrar;
        DetInstCalibrarFoot.Text   = "FECHA CALIBRACIÓN";
        DetInstCalibrarPor.Text    = string.IsNullOrEmpty(i.PorCalibrar) ? "—" : i.PorCalibrar;
        DetInstCalibrarPorFoot.Text = "CALIBRADO POR";

        Color sColor;
        string sEm;
        string sTexto;
        // CLONADO and MODIFICADO both show as "CLONADO" with a fixed color and icon. They skip the
        // calibration-state calculation because FPrevista then holds no due date.
        if (i.FPrevista == "CLONADO" || i.FPrevista == "MODIFICADO")
        {
            sTexto = "CLONADO";
            sColor = Color.Parse("#0EA5E9");
            sEm = "ℹ";
        }
        else
        {
            var est = CalidadService.EstadoCalibracion(i.FPrevista);
            sTexto = CalidadService.TextoEstado(est);
            sColor = Color.Parse(CalidadService.ColorEstado(est));
            sEm    = CalidadService.Emoji(est);
        }
        DetInstEstadoDestacado.Text       = sEm + " " + sTexto;
        DetInstEstadoDestacado.Foreground = new SolidColorBrush(sColor);
        DetInstEstadoDestacadoFoot.Text   = "ESTADO";

        // The container is cleared before it is rebuilt, so repeated selections do not stack
        // headers and lists.
        DetInstGenerales.Children.Clear();
        DetInstGenerales.Children.Add(new TextBlock
        {
            Text = "Datos del instrumento", FontSize = 12.5, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#475569")), Margin = new Avalonia.Thickness(0, 2, 0, 6),
        });
        var dl = new DefinitionList();
        dl.ItemsSource = i.DatosGenerales.Select(kv => new DefinitionListItem(kv.Nombre, kv.Valor));
        DetInstGenerales.Children.Add(dl);

        BtnRegistrarCalibracion.IsVisible             = true;
        // This is awaited last, so the rest of the detail is already painted while the service
        // answers.
        BtnRegistrarCalibracionConAmfe.IsVisible       = await CalidadService.RtvtieneAmfeAsync(i.Referencia);
    }

    private async void OnBtnRegistrarCalibracion(object? sender, RoutedEventArgs e)
    {
        if (LbInstrumentos.SelectedItem is not CalidadInstrumentoDto i) return;
        var win = new CalibracionDialog(i);
        await win.ShowDialog<bool>(TopLevel.GetTopLevel(this) as Window);
        // The reload runs only when the dialog reports a registration. Cancelling leaves the lists
        // as they were.
        if (win.Registrado) _ = CargarAsync();
    }

    private async void OnBtnRegistrarCalibracionConAmfe(object? sender, RoutedEventArgs e)
    {
        if (LbInstrumentos.SelectedItem is not CalidadInstrumentoDto i) return;
        var win = new CalibracionConAmfeDialog(i);
        await win.ShowDialog<bool>(TopLevel.GetTopLevel(this) as Window);
        if (win.Registrado) _ = CargarAsync();
    }

    private async void OnImportarClick(object? sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title   = "Abrir AMFE Norvex (.xlsm) · Proceso 4.3",
            Filters = { new FileDialogFilter { Name = "AMFE Excel", Extensions = { "xlsm", "xlsx" } } },
        };
        var path = await dlg.ShowAsync(TopLevel.GetTopLevel(this) as Window);
        // A null or empty result means the user cancelled.
        if (path is null || path.Length == 0) return;

        // The filter also offers .xlsx, but only the first selected path is used and it must end
        // in .xlsm. Any other file gets a message and nothing opens.
        if (!path[0].EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))
        {
            await new MessageDialog("Archivo no válido", "Selecciona un archivo Excel Norvex con formato .xlsm.").ShowDialog<bool>(TopLevel.GetTopLevel(this) as Window);
            return;
        }

        // The comparator window is not modal, so the lists are reloaded when it reports closing.
        var win = new ComparadorAmfeWindow(path[0]);
        win.Cerrado += async (_, _) => await CargarAsync();
        win.Show(TopLevel.GetTopLevel(this) as Window);
    }


    private void OnVerCertificadoClick(object? sender, RoutedEventArgs e)
    {
        // Existence is checked again at click time because the file may have gone since the detail
        // was painted. A missing file does nothing.
        if (sender is Button b && b.Tag is string path && System.IO.File.Exists(path))
            CertificadoWindow.Abrir(TopLevel.GetTopLevel(this) as Window, path);
    }

    private async void OnAbrirAmfeClick(object? sender, RoutedEventArgs e)
    {
        if (LbAmfe.SelectedItem is not CalidadAmfeDto a) return;

        var win = new AmfeEditorWindow(a.Referencia);
        win.Cerrado += async (_, _) => await CargarAsync();
        win.Show(TopLevel.GetTopLevel(this) as Window);
    }

    // ─── Descartar modo de fallo ──────────────────────────────────────────

    /// <summary>
    /// L\u00f3gica compartida de "Descartar modo" (en el panel principal usa el
    /// modo seleccionado en la lista; en la ventana grande usa el de la tarjeta).
    /// En tabla, es un soft-delete: se marca el modo como retirado y la lista y el
    /// c\u00e1lculo de IPR lo ignoran desde el siguiente refresco.
    /// </summary>
    private async Task DescartarModoAsync(CalidadFalloAmfeDto? modo)
    {
        if (modo is null) return;
        var top = TopLevel.GetTopLevel(this) as Window;
        // Confirmation comes first, then the reason. Cancelling either dialog stops before
        // anything is written.
        bool ok = await new ConfirmarBorradoDialog().ShowDialog<bool>(top);
        if (!ok) return;

        var motivo = new MotivoDialog();
        if (!await motivo.ShowDialog<bool>(top)) return;

        bool hecho = await CalidadService.DescartarModoAsync(modo.Referencia, modo.Substantivo, motivo.Motivo);
        // A false result means the service did not find the mode. The message is shown and no
        // reload happens.
        if (!hecho)
        {
            await new MessageDialog("No se pudo descartar",
                "No se encontr\u00f3 el modo en la tabla AMFE del producto.").ShowDialog<bool>(top);
            return;
        }

        // The selection is captured before the reload because CargarAsync clears _amfe. It is
        // restored by Referencia because the reloaded items are new instances.
        var lb = LbAmfe.SelectedItem as CalidadAmfeDto;
        await CargarAsync();
        if (lb is not null && _amfe.FirstOrDefault(x => x.Referencia == lb.Referencia) is { } encontrado)
            LbAmfe.SelectedItem = encontrado;
    }

    private async void OnDescartarModoClick(object? sender, RoutedEventArgs e)
    {
        if (LbAmfe.SelectedItem is not CalidadAmfeDto lb) return;
        // El m\u00f3dulo descarta de un modo a la vez; toma el que hay en TABLA (exp/opera).
        var modo = lb.Fallos.FirstOrDefault(f => CalidadService.FuenteDefault(f.Fuente) == "TABLA");
        if (modo is null)
        {
            await new MessageDialog("Sin modo en tabla",
                "Solo se pueden descartar los modos creados por MOD (se marcan con \u2022 MOD).").ShowDialog<bool>(TopLevel.GetTopLevel(this) as Window);
            return;
        }
        await DescartarModoAsync(modo);
    }

    // ─── Ventana grande de análisis (renders del FMEA) ────────────────────

    private CalidadAmfeDto? _amfeLargo;

    private async void OnSeleccionAmfeLargo(object? sender, SelectionChangedEventArgs e)
    {
        var sel = LbAmfeLargo.SelectedItem;
        // A null or foreign selection keeps the last analysis, so the large view repaints the
        // previous one instead of clearing.
        if (sel is CalidadAmfeDto u) _amfeLargo = u;
        if (_amfeLargo is not null) await PintarAmfeLargoAsync(_amfeLargo);
    }

    private void OnAbrirVentanaGrandeClick(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this) as Window;
        // Any previous window is closed first, so at most one large window is open at a time.
        VentanaGrande?.Close(); VentanaGrande = null;
        var w = new AnalisisAmfeLargoWindow();
        // On close the reference is cleared before the reload, so a later open does not try to
        // close a window that is already closed.
        w.Cerrado += async (_, _) => { VentanaGrande = null; await CargarAsync(); _ = CargarAmfeLargoAsync(); };
        VentanaGrande = w;
        w.Show(top);
    }
}
