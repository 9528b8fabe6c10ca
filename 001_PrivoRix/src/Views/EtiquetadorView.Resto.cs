using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.Views;

/// <summary>
/// Lo que el constructor de EtiquetadorView llama y ninguna pieza tenía: las capas (doble clic en
/// un texto lo edita sobre la etiqueta; el menú de la vista previa), el árbol de etiquetas y
/// carpetas (abrir y cerrar carpetas, renombrar con F2 o doble clic, soltar una etiqueta sobre una
/// carpeta) y la papelera.
/// </summary>
public partial class EtiquetadorView : UserControl
{
    /// <summary>La casilla del encabezado de la tabla del archivo que marca todas las filas.</summary>
    private CheckBox? todas;

    /// <summary>Una celda de la tabla del archivo (la misma que la de los ítems).</summary>
    private static TextBlock CeldaFila(EtqFilaArchivo? f, string texto, bool numero) => CeldaTexto(f, texto, numero);

    private void ArmarCapas()
    {
        if (_lienzo?.ContextFlyout is MenuFlyout m)
        {
            menu = m;
            m.Opening += AntesDeVistaPrevia;
        }
        if (this.FindControl<ItemsControl>("Capas") is not { } capas) return;
        // Doble clic en una capa de texto: se edita sobre la etiqueta.
        capas.DoubleTapped += (_, e) =>
        {
            if (e.Source is not Visual v || v.GetSelfAndVisualAncestors().Any(x => x is TextBox or Button)) return;
            var pieza = v.GetSelfAndVisualAncestors().OfType<Control>().Select(c => c.DataContext).OfType<Pieza>().FirstOrDefault();
            if (pieza is { Tipo: "texto" }) EditarSobreLaEtiqueta(pieza);
        };
    }

    private void ArmarArbol()
    {
        if (this.FindControl<ListBox>("Arbol") is not { } arbol) return;

        // Renombrar o crear una carpeta desde los botones deja el foco en la caja del nombre.
        AddHandler(Button.ClickEvent, (object? _, RoutedEventArgs e) =>
        {
            if (e.Source is Visual v && v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault() is { Tag: "renombra" })
                Despues(30, () => EnfocarNombre(arbol));
        }, RoutingStrategies.Bubble, true);

        // Un clic en la flecha de una carpeta la abre o la cierra; doble clic en una carpeta la
        // renombra.
        arbol.AddHandler(Button.ClickEvent, (object? _, RoutedEventArgs e) =>
        {
            if (Vm is not { } vm || e.Source is not Visual v) return;
            var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton is null || !boton.Classes.Contains("nodo-flecha") || NodoDe(boton) is not { EsCarpeta: true } n) return;
            vm.AlternarCarpeta(n);
            e.Handled = true;
            Despues(10, () => Limpiar(arbol));
        });
        arbol.DoubleTapped += (_, e) =>
        {
            if (Vm is not { } vm || NodoDe(e.Source) is not { } n || e.Source is TextBox) return;
            if (n.EsCarpeta) { vm.RenombrarNodo(n); EnfocarNombre(arbol); }
        };
        arbol.KeyDown += (_, e) =>
        {
            if (Vm is not { } vm || e.Source is TextBox) return;
            if (e.Key == Key.F2 && vm.NodoSel is { } n)
            {
                vm.RenombrarNodo(n);
                EnfocarNombre(arbol);
                e.Handled = true;
            }
        };

        // La caja de renombrar: Intro confirma, Escape cancela, al salir se confirma.
        arbol.AddHandler(KeyDownEvent, (object? _, KeyEventArgs e) =>
        {
            if (Vm is not { } vm || e.Source is not TextBox { } t || !t.Classes.Contains("nodo-nombre")
                || t.DataContext is not EtqNodo n) return;
            if (e.Key == Key.Enter) { vm.ConfirmarNombre(n); e.Handled = true; arbol.Focus(); }
            else if (e.Key == Key.Escape) { vm.CancelarNombre(n); e.Handled = true; arbol.Focus(); }
        }, RoutingStrategies.Tunnel);
        arbol.AddHandler(LostFocusEvent, (object? _, RoutedEventArgs e) =>
        {
            if (Vm is { } vm && e.Source is TextBox { DataContext: EtqNodo { Editando: true } n } t && t.Classes.Contains("nodo-nombre"))
                vm.ConfirmarNombre(n);
        });

        // Arrastrar una etiqueta del árbol y soltarla sobre una carpeta (o fuera de toda carpeta,
        // sobre el espacio libre de la lista) la mueve allí.
        EtqNodo? arrastrado = null;
        Point desde = default;
        bool moviendo = false;
        arbol.AddHandler(PointerPressedEvent, (object? _, PointerPressedEventArgs e) =>
        {
            arrastrado = e.GetCurrentPoint(arbol).Properties.IsLeftButtonPressed && e.Source is not TextBox
                ? NodoDe(e.Source) : null;
            desde = e.GetPosition(arbol);
            moviendo = false;
        }, RoutingStrategies.Tunnel, true);
        arbol.AddHandler(PointerMovedEvent, (object? _, PointerEventArgs e) =>
        {
            if (arrastrado is null || !e.GetCurrentPoint(arbol).Properties.IsLeftButtonPressed) return;
            var p = e.GetPosition(arbol);
            if (!moviendo && Math.Abs(p.X - desde.X) + Math.Abs(p.Y - desde.Y) < 6) return;
            moviendo = true;
            arbol.Cursor = new Cursor(StandardCursorType.DragMove);
        }, RoutingStrategies.Tunnel, true);
        arbol.AddHandler(PointerReleasedEvent, (object? _, PointerReleasedEventArgs e) =>
        {
            var n = arrastrado;
            var habiaMovido = moviendo;
            arrastrado = null; moviendo = false;
            arbol.Cursor = Cursor.Default;
            if (!habiaMovido || n is null || Vm is not { } vm) return;
            var destino = arbol.InputHitTest(e.GetPosition(arbol)) is Visual bajo ? NodoDe(bajo) : null;
            string carpeta = destino is null ? "" : destino.EsCarpeta ? destino.Ruta : destino.Fila?.P.Carpeta ?? "";
            if (n.EsCarpeta && (carpeta == n.Ruta || carpeta.StartsWith(n.Ruta + "/", StringComparison.Ordinal))) return;
            vm.Mover(n, carpeta);
            Despues(10, () => Limpiar(arbol));
        }, RoutingStrategies.Tunnel, true);
    }

    /// <summary>Recuperar una etiqueta de la papelera.</summary>
    private void AlRecuperar(object? s, RoutedEventArgs e)
    {
        if ((s as Control)?.DataContext is EtqEliminada x) Vm?.Recuperar(x);
    }
}
