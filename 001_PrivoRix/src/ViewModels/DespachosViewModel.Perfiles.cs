/*
 * Holds the observable fields for the dispatch-profile editor and the change hooks that
 * CommunityToolkit generates for this view model's properties. Changes to the dispatch filters
 * call Recargar or RecargarAlTeclear. Changes to the history filters reload the history only after
 * it has first loaded and not while _cargando is set. The bulk-marking hooks set a flag while they
 * loop. Any matching change raised during the loop then returns early, and the follow-up work runs
 * once afterward.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.Sqlite;
namespace PrivoRix.ViewModels;

public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
	// ===== Perfiles de despacho =====

	/// <summary>Selector de perfil en el editor.</summary>
	[ObservableProperty]
	private ComboItemTexto? _perfilEditorSel;

	[ObservableProperty] private string _perfilNombre = "";
	[ObservableProperty] private NodoCatalogoRow? _nodoSel;
	[ObservableProperty] private string _buscarProductoPerfil = "";
	/// <summary>Marca o desmarca todos los productos del nodo.</summary>
	[ObservableProperty] private bool _todosEnNodo;
	[ObservableProperty] private string _textoTodosEnNodo = "";
	[ObservableProperty] private bool _hayProductosNodo;
	[ObservableProperty] private string _mensajeProductosNodo = "";
	[ObservableProperty] private string _tituloProductosPerfil = "";
	[ObservableProperty] private string _tituloSegDelPerfil = "";
	[ObservableProperty] private bool _hayProductosPerfil;
	[ObservableProperty] private string _estadoPerfiles = "";
	[ObservableProperty] private bool _estadoPerfilesEsError;
	[ObservableProperty] private string _tituloPerfiles = "";
	/// <summary>Si el perfil en edición ya existe.</summary>
	[ObservableProperty] private bool _perfilExistente;

	partial void OnPestaniaChanged(int value)
	{
		// History loads lazily, the first time tab index 1 is selected. After that, the filter
		// hooks below keep it current.
		if (value == 1 && !_historialCargado)
			CargarHistorial();
	}

	partial void OnFiltroClienteChanged(string value) => RecargarAlTeclear();

	partial void OnFiltroProductoChanged(string value) => RecargarAlTeclear();

	partial void OnDesdeChanged(DateTime? value) => Recargar();

	partial void OnHastaChanged(DateTime? value) => Recargar();

	partial void OnEstadoEntregaSelChanged(ComboItemTexto? value) => Recargar();

	partial void OnPagoSelChanged(ComboItemTexto? value) => Recargar();

	partial void OnIncluirPublicoChanged(bool value) => Recargar();

	partial void OnMarcaGlobalChanged(bool value)
	{
		// Setting Marcada on each line can raise this hook again. The flag makes that nested call
		// return at once.
		if (_marcandoTodas) return;
		_marcandoTodas = true;
		foreach (var d in Lineas.Where(l => l.Puede))
			d.Marcada = value;
		_marcandoTodas = false;
		// The draft and the selection totals are refreshed once, after every markable line has
		// been updated.
		GuardarBorrador();
		ActualizarSeleccion();
	}

	partial void OnGenerarEsRetiroChanged(bool value)
	{
		OnPropertyChanged(nameof(GenerarTitulo));
		OnPropertyChanged(nameof(GenerarFechaTexto));
		OnPropertyChanged(nameof(GenerarResponsableTexto));
		OnPropertyChanged(nameof(GenerarBotonTexto));
	}

	partial void OnBuscarHistorialChanged(string value)
	{
		if (_cargando || !_historialCargado) return;
		// This is a debounce: the timer is created once, and stopping and restarting it resets the
		// 350 ms wait on each keystroke. Removing the handler before adding it keeps exactly one
		// subscription.
		_tecladoHist ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
		_tecladoHist.Stop();
		_tecladoHist.Tick -= AlTerminarDeTeclearHist;
		_tecladoHist.Tick += AlTerminarDeTeclearHist;
		_tecladoHist.Start();
	}

	partial void OnHistDesdeChanged(DateTime? value)
	{
		if (!_cargando && _historialCargado)
			CargarHistorial();
	}

	partial void OnHistHastaChanged(DateTime? value)
	{
		if (!_cargando && _historialCargado)
			CargarHistorial();
	}

	partial void OnEstadoHistorialSelChanged(ComboItemTexto? value)
	{
		if (!_cargando && _historialCargado)
			CargarHistorial();
	}

	partial void OnFichaEditableChanged(bool value) => OnPropertyChanged(nameof(FichaBloqueada));

	partial void OnMarcaGlobalEntregaChanged(bool value)
	{
		if (_marcandoEntrega) return;
		_marcandoEntrega = true;
		foreach (var d in Contenido.Where(c => c.Marcable))
			d.Marcada = value;
		_marcandoEntrega = false;
		ActualizarEntrega();
	}

	partial void OnPerfilRepartoSelChanged(ComboItemTexto? value)
	{
		// A null selection is ignored, so clearing the combo does not trigger a reload.
		if (value != null)
			Recargar();
	}

	partial void OnPerfilEditorSelChanged(ComboItemTexto? value)
	{
		// While the editor is being filled programmatically, selection changes must not reload the
		// profile. Valor is parsed with the invariant culture as a long identifier.
		if (_armandoEditor || value == null) return;
		CargarPerfilEnEditor(long.Parse(value.Valor, CultureInfo.InvariantCulture));
		EstadoPerfiles = "";
	}

	partial void OnNodoSelChanged(NodoCatalogoRow? value)
	{
		if (!_armandoEditor)
			MostrarProductosNodo();
	}

	partial void OnBuscarProductoPerfilChanged(string value)
	{
		if (!_armandoEditor)
			MostrarProductosNodo();
	}

	partial void OnTodosEnNodoChanged(bool value)
	{
		// Marking products one by one would otherwise re-enter this hook and other editor hooks.
		// The profile product list is rebuilt once, after the loop.
		if (_armandoEditor) return;
		_armandoEditor = true;
		foreach (var b in ProductosNodo)
			b.Marcado = value;
		_armandoEditor = false;
		LlenarProductosPerfil();
		ActualizarTodosEnNodo();
	}
}
