/*
 * Code-behind for a sales-evolution report view that keeps two DataGrids in step with its
 * ReporteEvolucionVentasViewModel. When the DataContext changes, it moves its PropertyChanged
 * subscription to the new view model and rebuilds the results columns and the recommendation
 * headers. Later changes to Periodos rebuild the columns, and changes to Recomendaciones repaint
 * the headers. Both grids pass their Sorting events to the view model, which does the ordering,
 * and the view then rewrites the headers with an up or down arrow on the active column. Escape
 * closes the open chart modal through the view model's command.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteEvolucionVentasView : UserControl
{
	private readonly DataGrid _resultados;
	private readonly DataGrid _recomendaciones;
	private ReporteEvolucionVentasViewModel? _vm;

	public ReporteEvolucionVentasView()
	{
		InitializeComponent();
		_resultados = TablaResultados;
		_recomendaciones = TablaRecomendaciones;
		// Captures each recommendation column's plain header once, before any arrow is added, so
		// repainting can always start from the base text. Every header here must be a string at
		// this point, or the cast throws.
		_textosRec = _recomendaciones.Columns.ToDictionary(c => c, c => (string)c.Header!);
		_resultados.Sorting += AlOrdenarResultados;
		_recomendaciones.Sorting += AlOrdenarRecomendaciones;
		KeyDown += AlPulsarTecla;
		DataContextChanged += (_, _) =>
		{
			// Unsubscribing from the previous view model stops it from repainting this view after
			// it has been replaced.
			if (_vm != null) _vm.PropertyChanged -= AlCambiarVm;
			_vm = DataContext as ReporteEvolucionVentasViewModel;
			if (_vm != null) _vm.PropertyChanged += AlCambiarVm;
			// Runs even when the new DataContext is not this view model, in which case
			// ArmarColumnas leaves the results grid with no columns.
			ArmarColumnas();
			PintarEncabezadosRec();
		};
	}

	private void AlCambiarVm(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ReporteEvolucionVentasViewModel.Periodos))
		{
			ArmarColumnas();
		}
		else if (e.PropertyName == nameof(ReporteEvolucionVentasViewModel.Recomendaciones))
		{
			PintarEncabezadosRec();
		}
	}

	/// <summary>Esc cierra el gráfico si está abierto y no hay alerta encima.</summary>
	private void AlPulsarTecla(object? sender, Avalonia.Input.KeyEventArgs e)
	{
		// Escape is ignored while a dialog is open, so the alert gets the key first. The key is
		// only marked handled when a modal was actually closed.
		if (e.Key != Avalonia.Input.Key.Escape || _vm == null) return;
		if (_vm.Dialogo.Abierto) return;
		if (!_vm.ModalAbierto) return;
		_vm.CerrarModalCommand.Execute(null);
		e.Handled = true;
	}

	/// <summary>Encabezado del grid con su flechita si es la columna ordenada.</summary>
	private string Flecha(string col) =>
		_vm?.Orden == col ? (_vm.OrdenAsc ? " ↑" : " ↓") : "";

	/// <summary>
	/// Maps the Tag of each sortable results column to its base header. Period columns have no Tag
	/// and a checkbox header, so PintarEncabezados leaves them untouched.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, string> TextosOrdenables =
		new()
		{
			["producto"] = "Producto",
			["variacion"] = "Variación %",
			["tendencia"] = "Tendencia",
		};

	private void PintarEncabezados()
	{
		foreach (var col in _resultados.Columns)
		{
			if (col.Tag is string clave && TextosOrdenables.TryGetValue(clave, out var texto))
				col.Header = texto + Flecha(clave);
		}
	}

	private void AlOrdenarResultados(object? sender, Avalonia.Controls.DataGridColumnEventArgs e)
	{
		// Setting Handled keeps the DataGrid from sorting rows itself; the view model reorders
		// them.
		e.Handled = true;
		// Period columns have no string Tag, so clicking them does not sort.
		if (_vm == null || e.Column.Tag is not string col) return;
		_vm.OrdenarResultados(col);
		PintarEncabezados();
	}

	/// <summary>Cambia el color del texto de la celda (verde/rojo) según el signo,
	/// mediante un resource observable.</summary>
	private void Colorear(TextBlock t, int signo)
	{
		// A zero sign keeps the default foreground. Binding to a resource observable lets the
		// colour follow resource or theme changes.
		if (signo == 0) return;
		t.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(
			signo > 0 ? "TextoExito" : "TextoPeligro"));
	}

	/// <summary>Celda con el nombre del producto, recortada con puntos suspensivos.</summary>
	private static Control? CeldaNombre(EvolucionRow? f, INameScope a)
	{
		if (f == null) return null;
		return new TextBlock
		{
			Text = f.Nombre,
			Margin = new Thickness(6, 0),
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
	}

	/// <summary>Celda de variación, alineada a la derecha y coloreada según el signo.</summary>
	private Control? CeldaVariacion(EvolucionRow? f, INameScope a)
	{
		if (f == null) return null;
		var t = new TextBlock
		{
			Text = f.VariacionTexto,
			Margin = new Thickness(6, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Colorear(t, f.SignoVariacion);
		return t;
	}

	/// <summary>Celda con la cantidad del período en la posición indicada.</summary>
	private static Func<EvolucionRow?, INameScope, Control?> CeldaPeriodo(int indice) =>
		(f, a) =>
		{
			// A row with fewer values than periods shows an empty cell. For example, index 3 on a
			// row with three values gives "".
			if (f == null) return null;
			return new TextBlock
			{
				Text = indice < f.Valores.Count ? ReporteEvolucionVentasViewModel.Qty(f.Valores[indice]) : "",
				Margin = new Thickness(6, 0),
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Center,
			};
		};

	/// <summary>
	/// Rehace las columnas de resultados: producto, una por periodo (su cabecera marca o desmarca
	/// el periodo), variación y tendencia (un clic abre el gráfico del producto).
	/// </summary>
	private void ArmarColumnas()
	{
		// Clearing first keeps the columns matching the current Periodos list. CeldaPeriodo(i)
		// captures the index by value, so the third period column reads Valores[2].
		_resultados.Columns.Clear();
		if (_vm == null) return;
		_resultados.Columns.Add(new DataGridTemplateColumn
		{
			Header = "Producto", Tag = "producto", MinWidth = 220,
			Width = new DataGridLength(1, DataGridLengthUnitType.Star),
			CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<EvolucionRow>(CeldaNombre),
		});
		for (int i = 0; i < _vm.Periodos.Count; i++)
		{
			var periodo = _vm.Periodos[i];
			// The period is set as DataContext so the two-way binding on Activo lets the header
			// checkbox toggle that period directly.
			var marca = new CheckBox { Content = periodo.Etiqueta, DataContext = periodo };
			marca.Bind(CheckBox.IsCheckedProperty, new Avalonia.Data.Binding(nameof(PeriodoEvolucion.Activo)) { Mode = Avalonia.Data.BindingMode.TwoWay });
			_resultados.Columns.Add(new DataGridTemplateColumn
			{
				Header = marca, MinWidth = 110,
				CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<EvolucionRow>(CeldaPeriodo(i)),
			});
		}
		_resultados.Columns.Add(new DataGridTemplateColumn
		{
			Header = "Variación %", Tag = "variacion", MinWidth = 120,
			CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<EvolucionRow>(CeldaVariacion),
		});
		_resultados.Columns.Add(new DataGridTemplateColumn
		{
			Header = "Tendencia", Tag = "tendencia", MinWidth = 130,
			CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<EvolucionRow>(CeldaTendencia),
		});
		// The new columns start with plain headers, so the current sort arrow is reapplied.
		PintarEncabezados();
	}

	/// <summary>Celda de tendencia: un botón que abre el gráfico del producto.</summary>
	private Control? CeldaTendencia(EvolucionRow? f, INameScope a)
	{
		if (f == null) return null;
		var t = new TextBlock { Text = f.TendenciaTexto };
		Colorear(t, f.Tendencia);
		var b = new Button { Content = t };
		b.Classes.Add("celda-tendencia");
		// The handler captures this row, so the click opens the chart for the product shown in
		// that cell.
		b.Click += (_, _) => _vm?.AbrirTendencia(f);
		return b;
	}

	// ---------------------------------------------------------------------
	// Recomendaciones: orden y flechita en las cabeceras
	// ---------------------------------------------------------------------
	private readonly System.Collections.Generic.Dictionary<DataGridColumn, string> _textosRec;

	private void PintarEncabezadosRec()
	{
		foreach (var col in _recomendaciones.Columns)
		{
			if (!_textosRec.TryGetValue(col, out var texto)) continue;
			// The arrow is shown only when the Tag equals OrdenRec and OrdenRec is non-empty. An
			// empty OrdenRec marks no column, even one whose Tag is empty.
			col.Header = _vm != null && (col.Tag as string) == _vm.OrdenRec && _vm.OrdenRec.Length > 0
				? texto + (_vm.OrdenRecAsc ? " ↑" : " ↓")
				: texto;
		}
	}

	private void AlOrdenarRecomendaciones(object? sender, Avalonia.Controls.DataGridColumnEventArgs e)
	{
		e.Handled = true;   // el datagrid NO ordena solo (ordena el ViewModel)
		if (_vm == null || e.Column.Tag is not string col) return;
		// After the view model reorders, the headers are repainted to show whatever OrdenRec and
		// OrdenRecAsc now hold.
		_vm.OrdenarRecomendaciones(col);
		PintarEncabezadosRec();
	}
}
