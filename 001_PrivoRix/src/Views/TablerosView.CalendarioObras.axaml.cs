/*
 * Code-behind for TablerosView. The constructor and OnDataContextChanged connect clicks from day
 * buttons, work lists, the agenda, the legend and the calendar controls to handlers that either
 * move to a day or open a work's details. Navigation tells the TablerosViewModel to move, reloads
 * it, and then TraerDatos spreads each day's works over the month cells and the weekly calendar.
 * Opening a work tries the Torlanor sheet from TablerosRepo first and otherwise shows locally held
 * fields as label/value lines. The static builders at the end create the weekly day cell, the
 * legend buttons and the day panel in code, each bound to its item's properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gescom.Windows;
using PrivoRix.Servicios;
using PrivoRix.ViewModels;
using PrivoRix.Ventanas;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    // Día sobre el que se ha pulsado con el botón derecho; lo consulta
    // el menú contextual.
    private DateTime? _diaContextual;

    public TablerosView()
    {
        InitializeComponent();
        // Right-clicking TxtDia remembers the first cell of the first week of the first month in
        // Mes, and a left click in monthly view goes to that day. When Mes is empty the result is
        // null.
        AlClic(TxtDia, () => DataContext is TablerosViewModel v && v.Mes.Count > 0
            ? v.Mes[0].Semanas[0][0].Fecha : (DateTime?)null);
        // BtnVariasObras uses the view model's FechaReferencia instead.
        AlClic(BtnVariasObras, () => DataContext is TablerosViewModel v
            ? v.FechaReferencia : (DateTime?)null);
        // This container-level handler catches clicks that bubble up from any child button. Only a
        // button whose Tag holds a DateTime triggers navigation; other buttons are ignored.
        CalSemanas.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is Button b && b.Tag is DateTime d) IrADia(d);
        });
        // Assigning the event field here replaces any earlier subscriber. The new handler opens
        // VariasObrasVentana modally over the main window, with a title showing the month name and
        // four-digit year of fecha in the current culture.
        AbrirVariasObras = async fecha =>
        {
            var w = new VariasObrasVentana(fecha);
            w.Title = "Gescom - calendario de obras (" + fecha.ToString("MMMM yyyy") + ")";
            await w.ShowDialog(VentanaRaiz.Principal!);
        };

        // Pulsar una obra de la lista la abre.
        BtnListaObras.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Button b) return;
            // The Obra comes from the button's DataContext, or from its Tag if DataContext is
            // null. Anything that is not an Obra is ignored, and nothing happens while AbrirObra
            // has no subscriber.
            var obra = (b.DataContext ?? b.Tag)as Data.Modelos.Obra;
            if (obra != null) AbrirObra?.Invoke(obra);
        });
        // Buttons inside PanelLista use the same lookup.
        PanelLista.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Button b) return;
            var obra = (b.DataContext ?? b.Tag)as Data.Modelos.Obra;
            if (obra != null) AbrirObra?.Invoke(obra);
        });

        // Pulsar una fila de la agenda abre su obra.
        BtnVerTodoActividad.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Button b) return;
            // Agenda rows carry their work in ItemAgenda.Obra, and that is the work that gets
            // opened.
            var a = (b.DataContext ?? b.Tag)
                as PrivoRix.Servicios.PlanSemanalServicio.ItemAgenda;
            if (a != null) AbrirObra?.Invoke(a.Obra);
        });

        // Pulsar un punto de la leyenda aísla esa obra en la rejilla.
        LeyendaObras.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Button b) return;
            // Legend buttons bind Tag to their ObraColor item (see CrearBotonLeyenda), so the
            // lookup succeeds through either property.
            var d = (b.DataContext ?? b.Tag)
                as PrivoRix.ViewModels.TablerosViewModels.ObraColor;
            if (d != null) AlternarFiltroObra?.Invoke(d);
        });
    }

    public event Func<DateTime, Task>? AbrirVariasObras;

    /// <summary>Abre la ventana de una obra (la cablea la pantalla principal).</summary>
    public event Action<Data.Modelos.Obra>? AbrirObra;

    // Clic izquierdo en un día de la vista mensual: va a ese día.
    // Clic derecho: recuerda el día para el menú contextual.
    private void AlClic(Button boton, Func<DateTime?> obtenerDia)
    {
        // The handler uses tunnel routing so it sees the press before the Button marks it handled.
        // A bubbling handler would not receive the press.
        boton.AddHandler(Button.PointerPressedEvent, (_, e) =>
        {
            var punto = e.GetCurrentPoint(this);
            if (punto.Properties.IsRightButtonPressed)
            {
                // The result is stored even when it is null, which clears any day remembered
                // earlier.
                _diaContextual = obtenerDia();
            }
            else if (punto.Properties.IsLeftButtonPressed
                     && DataContext is TablerosViewModel v && v.EsVistaMensual)
            {
                // Left presses navigate only in monthly view. The press is not marked handled, so
                // the button's own click still follows.
                var d = obtenerDia();
                if (d != null) IrADia(d.Value);
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// This is an async void override: the event wiring runs synchronously, and then the loads run
    /// one after another.
    /// </summary>
    protected override async void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is TablerosViewModel vm)
        {
            // Only CalendarioMes controls already in TarjetasCarga's visual tree at this moment
            // receive the info and date-change handlers.
            foreach (var mcRoot in TarjetasCarga.GetVisualDescendants().ToList())
            { if (mcRoot is CalendarioMes mc) {
                mc.ObraInfoSolicitada += AbrirInfoObra;
                mc.ObraFechaCambiada += FechaObraCambiada; } }
            vm.Calendario.ObraInfoSolicitada += AbrirInfoObra;
            vm.Calendario.ObraFechaCambiada += FechaObraCambiada;
            // Pulsar un bloque del resumen abre su obra.
            vm.TarjetasDia.AbrirBloqueSolicitado += (tipo, id, num) =>
            {
                // A summary block supplies only type, id and number, so Original stays null and
                // the last fallback in AbrirInfoObra shows an empty message.
                AbrirInfoObra(new CalendarioMes.ObraInfo
                {
                    Tipo = tipo, Id = id, NumeroObra = num,
                });
            };
            // Doble-clic en el calendario principal: lista de obras de esa celda.
            vm.Calendario.ObraAbrirSolicitada += AbrirObraListado;
            // Each cell's calendar gets its counter handler. The null-forgiving operator assumes
            // every cell has a Calendario.
            foreach (var celda in vm.Mes.SelectMany(s => s)) CablearCalendario(celda.Calendario!);
            // TraerDatos runs last and works on whatever vm.Mes and vm.ObrasDelDia hold after
            // these loads.
            await vm.Cargar();
            await vm.CargarResumenSemana();
            await vm.CargarObrasSemana();
            await TraerDatos();
        }
    }

    // Fecha nueva de una tarjeta (arrastrada o por Retrasar/Adelantar):
    // persiste y refresca el resumen y la semana.
    private async void FechaObraCambiada(Data.Modelos.Obra o, DateTime nueva)
    {
        if (DataContext is not TablerosViewModel vm) return;
        // A failed move is reported, but the summary and the week are reloaded either way.
        try { await vm.Calendario.MoverObra(o, nueva); }
        catch (Exception ex)
        {
            await new Ventanas.MensajeVentana("No se pudo mover la obra:\n\n" + ex.Message
            ).Presentar(VentanaRaiz.Principal!);
        }
        await vm.CargarResumenSemana();
        await vm.CargarObrasSemana();
    }

    /// <summary>
    /// The owner is the active desktop window or, if none is active, the main window. If there is
    /// neither, or the lifetime is not a classic desktop one, no message is shown.
    /// </summary>
    private static async void Avisa(string texto)
    {
        var w = (Application.Current?.ApplicationLifetime as
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
            .Windows.LastOrDefault(x => x.IsActive)
            ?? (Application.Current?.ApplicationLifetime as
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        if (w != null) await Ventanas.MensajeVentana.Mostrar(w, texto, "Copiar obra");
    }

    // Muestra la ficha de una obra: la del Torlanor si responde y, si no,
    // los datos locales.
    private async void AbrirListadoObras(Data.Modelos.Obra o, string tipo, int id)
    {
        try
        {
            // f.Ok decides whether the Torlanor sheet is shown. A result that is not Ok, or an
            // exception, falls through to the local fields.
            var f = await Data.Repos.TablerosRepo
                .FichaConsulta(o, tipo, id);
            if (f.Ok)
            {
                await PrivoRix.Ventanas.MensajeVentana.Mostrar(
                    VentanaRaiz.Principal!,
                    FichaConsultaVentana.Texto(f),
                    "Obra " + o.NumeroObra);
                return;
            }
        }
        catch { /* sin Torlanor: se muestra el dato local */ }
        // Labels are paired with values by position, so this order must match the order of the
        // fields joined below.
        var labels = new[] { "Nº Obra", "Cliente", "Obra", "Capataz",
                             "Grúa", "Teléfono", "Horas", "Observaciones" };
        // The fields are joined and split on line breaks to get one entry per field. An empty
        // field, such as a blank Telefono, gives an empty entry that the loop skips, so its label
        // is left out.
        var txt = string.Join("\n",
            o.NumeroObra, o.NombreCliente, o.NombreObra, o.Capataz,
            o.ObservacionGrua(), o.Telefono, o.Horas, o.Observaciones)
            .Split('\n');
        var lineas = new List<string>();
        // The loop stops at the shorter of the two arrays.
        for (int i = 0; i < labels.Length && i < txt.Length; i++)
            if (!string.IsNullOrWhiteSpace(txt[i]))
                lineas.Add(labels[i] + ": " + txt[i].Trim());
        await PrivoRix.Ventanas.MensajeVentana.Mostrar(
            VentanaRaiz.Principal!, string.Join("\n", lineas), "Obra " + o.NumeroObra);
    }

    // Doble-clic en una celda: lista sus obras y, elegida una, cómo abrirla.
    private async void AbrirObraListado(IReadOnlyList<Data.Modelos.Obra> obras)
    {
        // An empty list opens nothing.
        if (obras.Count == 0) return;
        var ventana = new PrivoRix.Ventanas.ObrasListadoVentana(obras);
        ventana.Title = "Gescom - obras del día";
        await ventana.ShowDialog(VentanaRaiz.Principal!);
        // The code continues only when the list window reports AbrirObra.
        if (!ventana.AbrirObra) return;
        switch (await PrivoRix.Ventanas.OpcionesObraVentana
            .Elegir(VentanaRaiz.Principal!))
        {
            case PrivoRix.Ventanas.OpcionesObraVentana.Opcion.Solicitar:
                // An empty type and id 0 are passed to FichaConsulta unchanged.
                AbrirListadoObras(ventana.Seleccionada!, "", 0);
                break;
            case PrivoRix.Ventanas.OpcionesObraVentana.Opcion.Permiso:
                var o = ventana.Seleccionada!;
                // The work's fields are packed into Original as one comma-separated line, in the
                // label order AbrirInfoObra parses. With an empty Tipo and Id 0, the retry branch
                // there is skipped, so this line is what gets shown unless the first lookup
                // returns a work.
                AbrirInfoObra(new CalendarioMes.ObraInfo { Tipo = "", Id = 0, NumeroObra = o.NumeroObra, Cliente = o.NombreCliente,
                    Original = string.Join(",", o.NumeroObra, o.NombreCliente, o.NombreObra, o.Capataz,
                        o.ObservacionGrua(), o.Telefono, o.Horas, o.Observaciones) });
                break;
            case PrivoRix.Ventanas.OpcionesObraVentana.Opcion.Cancelar:
                break;
        }
    }

    // Abre la obra pedida desde una tarjeta: primero su ficha del Torlanor;
    // si no, la obra registrada o el texto original de la petición.
    private async void AbrirInfoObra(CalendarioMes.ObraInfo info)
    {
        try
        {
            // A work found with an Ok sheet shows the sheet. A work found without one shows the
            // requested-work notice instead.
            var pedida = await Data.Repos.TablerosRepo
                .ObtenerObra(info.Tipo, info.Id);
            if (pedida != null)
            {
                var ficha = await PrivoRix.Data.Repos.TablerosRepo
                    .FichaConsulta(pedida, info.Tipo, info.Id);
                if (ficha.Ok)
                {
                    await PrivoRix.Ventanas.MensajeVentana.Mostrar(
                        VentanaRaiz.Principal!,
                        PrivoRix.Ventanas.FichaConsultaVentana.Texto(ficha),
                        "Obra " + ficha.Obra.NumeroObra);
                    return;
                }
            }
            // A null lookup continues to the fallbacks further down, which also run when
            // something above throws.
            if (pedida != null)
            {
                await PrivoRix.Ventanas.MensajeVentana.Mostrar(
                    VentanaRaiz.Principal!,
                    "El trabajador pidió la obra " + info.NumeroObra + " ("
                        + info.Cliente + "), pero no consta la que tiene abierta en el Torlanor o esa obra ya no está registrada.",
                    "Obra pedida");
                return;
            }
        }
        catch { /* sin Torlanor o sin ficha asociada: se abre la pedida al estilo antiguo */ }
        // This point is reached after a null lookup or an exception. A second lookup is tried only
        // when there is a non-empty type and a positive id.
        if (info.Tipo != "" && info.Id > 0)
        {
            try
            {
                var pedida = await PrivoRix.Data.Repos.TablerosRepo
                    .ObtenerObra(info.Tipo, info.Id);
                if (pedida != null)
                {
                    await PrivoRix.Ventanas.MensajeVentana.Mostrar(
                        VentanaRaiz.Principal!,
                        "El trabajador pidió la obra " + info.NumeroObra + " ("
                            + info.Cliente + "), pero no consta la que tiene abierta en el Torlanor o esa obra ya no está registrada.",
                        "Obra pedida");
                    return;
                }
            }
            catch { }
        }
        var labels = new[] { "Nº Obra", "Cliente", "Obra", "Capataz",
                             "Grúa", "Teléfono", "Horas", "Observaciones" };
        var texto = new List<string>();
        // Original may hold several lines, each a comma-separated record whose fields are trimmed
        // and dropped when blank. For example, "45,,Nave" gives "Nº Obra: 45" and "Obra: Nave". A
        // null Original produces an empty message.
        foreach (var s in (info.Original ?? "").Split('\n'))
        {
            var c = s.Split(',').Select(x => x.Trim()).ToArray();
            for (int i = 0; i < labels.Length && i < c.Length; i++)
                if (!string.IsNullOrWhiteSpace(c[i]))
                    texto.Add(labels[i] + ": " + c[i]);
        }
        await PrivoRix.Ventanas.MensajeVentana.Mostrar(
            VentanaRaiz.Principal!, string.Join("\n", texto), "Obra pedida");
    }

    /// <summary>
    /// Follows the same reload sequence as IrADia, but moves the view model by month.
    /// </summary>
    private async void IrAMes(DateTime dia)
    {
        if (DataContext is not TablerosViewModel vm) return;
        vm.IrAMes(dia);
        await vm.Cargar();
        await TraerDatos();
    }

    /// <summary>
    /// Because this is async void, callers return before the reload and redistribution finish.
    /// </summary>
    private async void IrADia(DateTime dia)
    {
        if (DataContext is not TablerosViewModel vm) return;
        vm.IrADia(dia);
        await vm.Cargar();
        await TraerDatos();
    }

    // Contador por persona en cada celda de la vista mensual.
    private void CablearCalendario(CalendarioMes c)
    {
        // Each counter request opens a new ContadorMensualVentana for that cell's Fecha, owned by
        // the active window or the main one.
        c.ContadorSolicitado += async () =>
        {
            var w = new ContadorMensualVentana();
            var win = (Application.Current?.ApplicationLifetime as
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
                .Windows.LastOrDefault(x => x.IsActive)
                ?? (Application.Current?.ApplicationLifetime as
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
                .MainWindow;
            if (win != null) await w.Presentar(win, c.Fecha);
        };
    }

    private void InicializarContenedor()
    {
        PrivoRix.Textos.EtiquetaCampos.Aplicar(TarjetasCarga,
            typeof(PrivoRix.ViewModels.TablerosViewModels.ObraDiaItem));
    }

    // Carga las obras de cada día y las reparte entre las celdas del mes.
    private async Task TraerDatos()
    {
        if (DataContext is not TablerosViewModel vm) return;
        // ObrasDelDia is loaded only while it is still null, so later calls reuse the list already
        // held.
        if (vm.ObrasDelDia == null) await vm.CargarObrasDelDia();
        // Every cell's Eventos list is cleared first so repeated calls do not add duplicates.
        foreach (var celda in vm.Mes) foreach (var c in celda)
                c.Eventos.Clear();
        // Groups are matched to cells by the date part of the cell's Fecha. Work number 123
        // appears as "#123·" followed by the client name. RepartirObras is called below even when
        // ObrasDelDia is null.
        if (vm.ObrasDelDia != null)
            foreach (var grupo in vm.ObrasDelDia)
                foreach (var celda in vm.Mes) foreach (var c in celda)
                        if (c.Fecha.Date == grupo.Fecha)
                            foreach (var o in grupo.Obras)
                                c.Eventos.Add($"#{o.NumeroObra}·{o.NombreCliente}");
        // Vista semanal del calendario principal: pinta las obras del día
        // directamente sobre la semana.
        vm.Calendario.RepartirObras(vm.ObrasDelDia);
    }

    // Celda de un día en la vista semanal: cabecera con el día (marcado
    // si es hoy) y debajo sus obras con la plantilla "TarjetaSemana".
    private Control CrearCeldaSemana()
    {
        // The rounded red marker and the header text share one Panel, so the marker paints behind
        // the text and appears only while EsHoy is true.
        var marcaHoy = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.Parse("#E5484D")),
            Margin = new Thickness(10, 0, 10, 0),
            [!Visual.IsVisibleProperty] = new Binding("EsHoy"),
        };
        var cabecera = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Cabecera"),
        };
        // Toggles the "hoy" style class on the header according to EsHoy.
        cabecera.BindClass("hoy", new Binding("EsHoy"), null!);

        // Tag is bound to the day item itself.
        var dia = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 2, 0, 6),
            Content = new Panel { Height = 28, Children = { marcaHoy, cabecera } },
            [!Control.TagProperty] = new Binding(),
        };
        dia.Classes.Add("cal-dia");

        // The template is looked up once, when the cell is built. If the resource cannot be found
        // from this view, ItemTemplate stays null.
        var obras = new ItemsControl
        {
            ItemTemplate = this.FindResource("TarjetaSemana") as IDataTemplate,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Obras"),
        };
        var desplazable = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = obras,
        };
        // The grid rows are Auto,*: the header keeps its own height and the scroll area takes the
        // rest, so a long list of works scrolls inside the cell.
        Grid.SetRow(desplazable, 1);

        var celda = new Border
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(5, 0, 5, 0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { dia, desplazable },
            },
            [!Control.TagProperty] = new Binding(),
        };
        celda.Classes.Add("cal-celda");
        // Binding to the resource observable makes the border colour follow later changes to
        // LineaSuave.
        celda.Bind(Border.BorderBrushProperty, celda.GetResourceObservable("LineaSuave"));
        return celda;
    }

    // Panel de la leyenda de obras.
    private static Panel CrearPanelLeyenda() => new WrapPanel();

    // Botón de la leyenda: punto de color y nombre de la obra.
    private static Control CrearBotonLeyenda()
    {
        // Bindings resolve against the legend item: Color.Relleno fills the dot, Color.Fondo and
        // Color.Borde paint the button, and Nombre labels it.
        var punto = new Ellipse
        {
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center,
            [!Shape.FillProperty] = new Binding("Color.Relleno"),
        };
        var nombre = new TextBlock
        {
            FontSize = 11.5,
            [!TextBlock.TextProperty] = new Binding("Nombre"),
        };
        // Tag is bound to the whole item, which gives the LeyendaObras click handler a fallback
        // when DataContext is null.
        var boton = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 4),
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { punto, nombre },
            },
            [!Control.TagProperty] = new Binding(),
            [!TemplatedControl.BackgroundProperty] = new Binding("Color.Fondo"),
            [!TemplatedControl.BorderBrushProperty] = new Binding("Color.Borde"),
        };
        boton.Classes.Add("leyenda-obra");
        ToolTip.SetTip(boton, "Ver solo esta obra (otro clic vuelve a todas)");
        return boton;
    }

    // Panel de los días de la semana: una fila con tantas columnas
    // como indique la vista.
    private static Panel CrearPanelDias() => new UniformGrid
    {
        Rows = 1,
        [!UniformGrid.ColumnsProperty] = new Binding("DataContext.ColumnasDias")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        },
    };
}
