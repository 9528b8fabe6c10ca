using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteClientesCaidaView : UserControl
{
    private ReporteClientesCaidaViewModel? _vm;
    private readonly Dictionary<DataGridColumn, string> _textos;

    public ReporteClientesCaidaView()
    {
        InitializeComponent();
        // Los encabezados sin flecha, para repintarlos al ordenar.
        _textos = new Dictionary<DataGridColumn, string>();
        foreach (var c in Tabla.Columns) _textos[c] = c.Header as string ?? "";
        // El orden lo lleva el modelo de vista: la grilla no ordena sola.
        Tabla.Sorting += (_, e) =>
        {
            e.Handled = true;
            if (_vm == null || e.Column.Tag is not string col) return;
            _vm.Ordenar(col);
            Pintar(Tabla, _textos, _vm.Orden, _vm.OrdenAsc);
        };
        DataContextChanged += (_, _) =>
        {
            _vm = DataContext as ReporteClientesCaidaViewModel;
            if (_vm != null) Pintar(Tabla, _textos, _vm.Orden, _vm.OrdenAsc);
        };
    }

    /// <summary>Los chips de contacto abren su enlace (tel:, wa.me, mailto:) en el sistema.</summary>
    private void AbrirEnlace(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url } && url.Length > 0) Plataforma.AbrirEnSistema(url);
    }

    /// <summary>
    /// Rewrites every mapped column header from its base text so only the column whose Tag equals
    /// col carries an arrow.
    /// </summary>
    private static void Pintar(DataGrid grid, Dictionary<DataGridColumn, string> textos, string col, bool asc)
    {
        // Columns missing from textos keep their header untouched.
        foreach (var c in grid.Columns)
            if (textos.TryGetValue(c, out var t))
                c.Header = (c.Tag as string == col) ? t + (asc ? " ↑" : " ↓") : t;
    }
}
