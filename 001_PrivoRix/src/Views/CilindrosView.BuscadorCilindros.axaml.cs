/*
 * Lists the rows of the cilindro table in a list box, filtered by a code substring typed in the
 * search box, and lets the user create rows from multi-line text, change the state of the selected
 * rows or delete them. Every action reloads through Buscar, which rebuilds _items (the list's
 * ItemsSource) and then calls RecomputarSeleccion so that _seleccion again holds the ids of the
 * selected items. The button handlers read _seleccion rather than the list box, so it has to be
 * refreshed after each reload and each selection change. Query and service errors are caught and
 * shown in TxtHint instead of propagating. The static Crear* factories build the controls for the
 * data templates and bind by property name to whatever item each control is shown with.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using PrivoRix.Views.Dialogos;

namespace PrivoRix.Views;

/// <summary>
/// Módulo «Cilindros de gas»: cada cilindro es una fila en la tabla
/// <c>cilindro</c> (código, ES-Gas) con un estado (ambar / azul_alquilado /
/// violeta_tercero / verde_lleno / rojo_vacio / gris_baja). Se crean vacíos
/// (consigna) o con ES-Gas (estanque/asado).
/// </summary>
public partial class CilindrosView : UserControl
{
    /// <summary>Pill de un cilindro: código, ES-Gas y estado (color por clase).</summary>
    private sealed class CilindroItem : ObservableObject
    {
        public long Id { get; set; }
        public string Codigo { get; set; } = "";
        public string EsGas { get; set; } = "";
        public string Estado { get; set; } = "";
        /// <summary>
        /// Joins the code, the EsGas value and the label that Etiquetas.EstadoCilindro gives for
        /// the raw state, separated by " · ".
        /// </summary>
        public string LabelPill => $"{Codigo} · ES-Gas {EsGas} · {Etiquetas.EstadoCilindro(Estado)}";
        /// <summary>
        /// True when Etiquetas.Es20Tarjeta returns a non-empty string for this item's EsGas value.
        /// </summary>
        public bool AvisoTarjeta => !string.IsNullOrEmpty(Etiquetas.Es20Tarjeta(EsGas));
        /// <summary>
        /// Each Clase* flag is true for exactly one raw state string. Any other state leaves all
        /// six false, and the pill then gets no colour class. The setters raise no change
        /// notification, so items are replaced on reload rather than edited in place.
        /// </summary>
        public bool ClaseAmbar => Estado == "ambar";
        public bool ClaseAzul => Estado == "azul_alquilado";
        public bool ClaseVioleta => Estado == "violeta_tercero";
        public bool ClaseVerde => Estado == "verde_lleno";
        public bool ClaseRojo => Estado == "rojo_vacio";
        public bool ClaseGris => Estado == "gris_baja";
    }

    /// <summary>
    /// Each template is built once, but every call of its factory creates a fresh control tree. The
    /// lambda arguments are ignored, and the bindings resolve against the DataContext that the host
    /// control assigns.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaPillEstado = new((_, _) => CrearPillEstado());
    private static readonly FuncDataTemplate<object> PlantillaFilaTarjeta = new((_, _) => CrearFilaTarjeta());
    private static readonly FuncDataTemplate<object> PlantillaSigueAlla = new((_, _) => CrearSigueAlla());
    private static readonly FuncDataTemplate<object> PlantillaPillAmbar = new((_, _) => CrearPillAmbar());

    /// <summary>
    /// Ids of the selected CilindroItems, rebuilt from scratch by RecomputarSeleccion.
    /// </summary>
    private readonly List<long> _seleccion = new();
    private readonly ObservableCollection<CilindroItem> _items = new();

    public CilindrosView()
    {
        InitializeComponent();
        LbCilindros.ItemsSource = _items;
        // Pressing Enter runs the search with the current text and then moves focus to the list so
        // the results can be browsed with the keyboard.
        TbBuscar.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Buscar(TbBuscar.Text);
            LbCilindros.Focus();
        };
        // The first load runs Buscar with no search text.
        Loaded += (_, _) => Buscar(null);
    }

    /// <summary>Pill de estado: una clase de color según el estado del cilindro.</summary>
    private static Control CrearPillEstado()
    {
        var pill = new Border();
        pill.Classes.Add("pill");
        pill.Classes.Add("est");
        // Each colour class follows its boolean flag. At most one flag is true, so a pill carries
        // "pill", "est" and at most one colour class.
        pill.BindClass("ambar", new Binding(nameof(CilindroItem.ClaseAmbar)), null);
        pill.BindClass("azul", new Binding(nameof(CilindroItem.ClaseAzul)), null);
        pill.BindClass("violeta", new Binding(nameof(CilindroItem.ClaseVioleta)), null);
        pill.BindClass("verde", new Binding(nameof(CilindroItem.ClaseVerde)), null);
        pill.BindClass("rojo", new Binding(nameof(CilindroItem.ClaseRojo)), null);
        pill.BindClass("gris", new Binding(nameof(CilindroItem.ClaseGris)), null);
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(nameof(CilindroItem.LabelPill)));
        pill.Child = texto;
        return pill;
    }

    /// <summary>Fila con texto y el aviso «Tarjeta: revisar».</summary>
    private static Control CrearFilaTarjeta()
    {
        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var texto = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        texto.Bind(TextBlock.TextProperty, new Binding(nameof(CilindroItem.Codigo)));
        fila.Children.Add(texto);
        var aviso = new Border();
        aviso.Classes.Add("pill");
        aviso.Classes.Add("ambar");
        // The warning pill is shown only while AvisoTarjeta is true; the tooltip stays attached
        // even when the pill is hidden.
        aviso.Bind(Visual.IsVisibleProperty, new Binding(nameof(CilindroItem.AvisoTarjeta)));
        ToolTip.SetTip(aviso,
            "Cobrada con tarjeta: el comprobante del terminal puede valer como boleta. Revísalo con tu contador.");
        aviso.Child = new TextBlock { Text = "Tarjeta: revisar" };
        fila.Children.Add(aviso);
        return fila;
    }

    /// <summary>Texto opcional y pill «Sigue allá».</summary>
    private static Control CrearSigueAlla()
    {
        var panel = new Panel();
        var texto = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Detalle, TieneDetalle and SigueAlla are not CilindroItem properties, so this row works
        // only with an item type that exposes them.
        texto.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        texto.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
        panel.Children.Add(texto);
        var pill = new Border();
        pill.Classes.Add("pill");
        pill.Classes.Add("est");
        pill.Classes.Add("azul");
        pill.Bind(Visual.IsVisibleProperty, new Binding("SigueAlla"));
        pill.Child = new TextBlock { Text = "Sigue allá" };
        panel.Children.Add(pill);
        return panel;
    }

    /// <summary>Pill ámbar con texto.</summary>
    private static Control CrearPillAmbar()
    {
        var pill = new Border();
        pill.Classes.Add("pill");
        pill.Classes.Add("est");
        pill.Classes.Add("ambar");
        var texto = new TextBlock();
        // Binds the text to an Etiqueta property of the data context, not to a CilindroItem
        // member.
        texto.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        pill.Child = texto;
        return pill;
    }

    private void Buscar(string? texto)
    {
        try
        {
            // An empty filter keeps every row. Otherwise every row is fetched ordered by code and
            // then filtered in memory with a case-insensitive substring match on codigo. A null
            // codigo counts as "", so it matches only the empty filter. Example: the text "c1"
            // gives the filter "C1", which matches C1, C10 and XC12.
            var filtro = Normalizer.Upper(texto).Trim();
            _items.Clear();
            foreach (var ci in Db.Query(
                         "SELECT id, codigo, es20, estado FROM cilindro ORDER BY codigo ASC;")
                         .Where(ci => filtro.Length == 0
                                      || (ci["codigo"]?.ToString() ?? "")
                                             .Contains(filtro, StringComparison.OrdinalIgnoreCase)))
            {
                _items.Add(new CilindroItem
                {
                    Id = ci.Long("id"),
                    Codigo = ci.Str("codigo"),
                    EsGas = ci.Str("es20"),
                    Estado = ci.Str("estado"),
                });
            }
            // Example result: "3 cilindro(s) (filtro «C1»)".
            TxtContador.Text = $"{_items.Count} cilindro(s){(filtro.Length > 0 ? $" (filtro «{filtro}»)" : "")}";
            // Clearing the collection drops the old items from the selection, so the id list must
            // be rebuilt after every reload.
            RecomputarSeleccion();
            // A non-empty list leaves the hint visibility exactly as RecomputarSeleccion just set
            // it.
            if (_items.Count == 0)
                Hint("Sin ES-Gas registrados para este filtro.");
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and the error text replaces the hint.
            _items.Clear();
            Hint($"No se pudo listar cilindros: {ex.Message}");
        }
    }

    private void Hint(string msg)
    {
        TxtHint.Text = msg;
        TxtHint.IsVisible = true;
    }

    private void LbCilindros_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => RecomputarSeleccion();

    private void LbCilindros_PointerReleased(object? sender,
        global::Avalonia.Input.PointerReleasedEventArgs e)
        => RecomputarSeleccion();

    private void RecomputarSeleccion()
    {
        _seleccion.Clear();
        foreach (var obj in LbCilindros.SelectedItems ?? Array.Empty<object>())
            if (obj is CilindroItem ci) _seleccion.Add(ci.Id);
        // The hint is visible exactly when nothing is selected, so selecting an item hides any
        // message that Hint showed earlier.
        TxtHint.IsVisible = _seleccion.Count == 0;
    }

    private async void BtnCrearVacios_Click(object? sender, RoutedEventArgs e)
    {
        // The table check runs before any dialog opens, so the user is never asked for codes that
        // cannot be stored.
        if (!new Db().TableExists("cilindro"))
        {
            Hint("No hay tabla 'cilindro'. Reinicia el programa para aplicar la migración.");
            return;
        }
        const string plantilla =
            "C1\nC2\nC3\nC4\nC5\nC6\nC7\nC8\nC9\nC10";
        var categoria = await TextDialog.PedirAsync(VentanaPadre(),
            "Cilindros vacíos (consigna)",
            "Codigos (*uno por linea, texto libre)\nEj: C11, C12...",
            plantilla, 480, 380, "C13\nC14\nC15");
        // A null result from the dialog ends the handler without changes.
        if (categoria is null) return;
        // Splitting on '\n' and then trimming also strips a trailing '\r'. Blank lines are
        // dropped. Example: "C13\r\n\r\nC14 " gives ["C13", "C14"].
        var codigos = categoria
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
        if (codigos.Count == 0) return;
        try
        {
            InstalacionService.CrearCilindrosVacios(codigos);
            // The reload keeps the current search text. The hint counts the lines that were sent,
            // not the rows read back afterwards.
            Buscar(TbBuscar.Text);
            Hint($"{codigos.Count} cilindro(s) vacío(s) creados.");
        }
        catch (Exception ex)
        {
            Hint($"No se pudieron crear los vacíos: {ex.Message}");
        }
    }

    private async void BtnCrearCargados_Click(object? sender, RoutedEventArgs e)
    {
        if (!new Db().TableExists("cilindro"))
        {
            Hint("No hay tabla 'cilindro'. Reinicia el programa para aplicar la migración.");
            return;
        }
        const string plantilla =
            "G1-01 00.000.001-9\nG2-02 00.000.002-7\nG3-03 00.000.003-5\nG4-04 00.000.004-3\nG5-05 00.000.005-1";
        var entrada = await TextDialog.PedirAsync(VentanaPadre(),
            "Cilindros de gas (ES-Gas → estanque/asado)",
            "Codigo + ES-Gas (una linea, formato: CODIGO ES-Gas)",
            plantilla, 520, 380, "G1-01 00.000.001-9\nG2-02 00.000.002-7");
        if (entrada is null) return;
        var items = new List<(string Codigo, string EsGas)>();
        foreach (var linea in entrada.Split('\n'))
        {
            // Tabs and spaces both separate tokens, and empty tokens are removed. Only the first
            // two tokens are used, and lines with fewer than two are skipped silently. Example:
            // "G1-01   X  extra" gives ("G1-01", "X").
            var partes = linea.Trim().Split(new[] { '\t', ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length >= 2)
                items.Add((partes[0], partes[1]));
        }
        // The hint is shown only when every line was rejected; partial rejects pass unreported.
        if (items.Count == 0)
        {
            Hint("No se reconoció ninguna linea valida (formato: CODIGO ES-GAS).");
            return;
        }
        try
        {
            InstalacionService.CrearCilindrosEstanque(items);
            Buscar(TbBuscar.Text);
            Hint($"{items.Count} cilindro(s) de gas creados con su ES-Gas.");
        }
        catch (Exception ex)
        {
            Hint($"No se pudieron crear los cargados: {ex.Message}");
        }
    }

    private async void BtnCambiarEstado_Click(object? sender, RoutedEventArgs e)
    {
        // At least one selected id is required before any query runs.
        if (_seleccion.Count == 0)
        {
            Hint("Selecciona un cilindro primero.");
            return;
        }
        // The id list is captured before the dialog opens, so the update applies to the rows that
        // were selected when the button was pressed.
        var ids = string.Join(",", _seleccion);
        try
        {
            // Only the first selected id is read, to show its current state and prefill the
            // letter; the update itself applies to every captured id.
            var fila = Db.QueryFirst(
                $"SELECT codigo, estado FROM cilindro WHERE id=@id;",
                ("@id", _seleccion[0]));
            if (fila is null) { Hint("No se encontró el cilindro."); return; }
            var codigo = fila.Str("codigo");
            var estadoActual = fila.Str("estado");
            var overlay = new Dialog("Cambiar estado", markdownBody: false);
            overlay.SetBody("Código: " + codigo + " — Estado actual: "
                + Etiquetas.EstadoCilindro(estadoActual) + "\n"
                + "Teclea el nuevo estado:\n"
                + "  A = Ambar · B = Azul alquilado · V = Violeta tercero\n"
                + "  G = Verde lleno · R = Rojo vacio · Z = Gris baja");
            // The box is prefilled with the letter for the current state. Any state outside the
            // five listed, including gris_baja, prefills "Z".
            var tb = new TextBox
            {
                MinWidth = 200,
                MaxLength = 12,
                Text = estadoActual == "ambar" ? "A" :
                       estadoActual == "azul_alquilado" ? "B" :
                       estadoActual == "violeta_tercero" ? "V" :
                       estadoActual == "verde_lleno" ? "G" :
                       estadoActual == "rojo_vacio" ? "R" : "Z"
            };
            overlay.Host().Children.Add(tb);
            overlay.AddCancel("Cancelar");
            overlay.AddConfirm("Cambiar");
            overlay.SetInitialFocus(tb);
            var resultado = await overlay.ShowDialogAsync(VentanaPadre());
            // Any result other than Primary, such as Cancel or closing the dialog, ends the
            // handler without writing anything.
            if (resultado != DialogResult.Primary) return;
            // The text is trimmed and upper-cased before matching, so "b " selects azul_alquilado.
            // Anything other than a single listed letter maps to "" and is rejected.
            var letra = tb.Text?.Trim().ToUpperInvariant() ?? "";
            var nuevo = letra switch
            {
                "A" => "ambar",
                "B" => "azul_alquilado",
                "V" => "violeta_tercero",
                "G" => "verde_lleno",
                "R" => "rojo_vacio",
                "Z" => "gris_baja",
                _ => ""
            };
            if (nuevo.Length == 0)
            {
                Hint("El estado no coincide con ninguna letra. Escribe A, B, V, G, R o Z.");
                return;
            }
            Db.Exec(
                "UPDATE cilindro SET estado=@est WHERE id IN (" + ids + ");",
                ("@est", nuevo));
            // The reload shows the new states and rebuilds the selection.
            Buscar(TbBuscar.Text);
            Hint("Estado actualizado.");
        }
        catch (Exception ex)
        {
            Hint($"No se pudo cambiar el estado: {ex.Message}");
        }
    }

    private async void BtnEliminar_Click(object? sender, RoutedEventArgs e)
    {
        if (_seleccion.Count == 0)
        {
            Hint("Selecciona un cilindro primero.");
            return;
        }
        // Counts the documento_item lines that reference any selected id. The count only chooses
        // the wording of the confirmation; confirming still calls the delete.
        var ids = string.Join(",", _seleccion);
        long legados;
        try
        {
            legados = Db.Scalar<long>(
                "SELECT COUNT(*) FROM documento_item WHERE cilindro_id IN (" + ids + ");");
        }
        catch (Exception ex)
        {
            // If the reference count cannot be read, no confirmation is shown and nothing is
            // deleted.
            Hint($"No se pudo comprobar las referencias del cilindro: {ex.Message}");
            return;
        }
        var ok = await Dialog.ConfirmAsync(VentanaPadre(),
            "¿Eliminar el cilindro seleccionado?",
            legados > 0
                ? $"Está referenciado por {legados} línea(s) de venta legada — no se puede borrar sin romper el historial."
                : "¿Seguro? Acción irreversible.",
            destructive: true);
        if (!ok) return;
        try
        {
            // The count is taken before the service call and the reload, because Buscar rebuilds
            // _seleccion from the new list.
            var eliminados = _seleccion.Count;
            InstalacionService.EliminarCilindros(_seleccion);
            Buscar(TbBuscar.Text);
            Hint($"{eliminados} cilindro(s) eliminado(s).");
        }
        catch (Exception ex)
        {
            // Service errors are shown with their message, and the list is not reloaded.
            Hint($"No se pudo eliminar (quizá está reservado): {ex.Message}");
        }
    }
}
