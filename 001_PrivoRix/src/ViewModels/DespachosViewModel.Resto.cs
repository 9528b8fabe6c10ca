using System;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
namespace PrivoRix.ViewModels;

// Lo propio de DespachosViewModel.Perfiles.cs (los manejadores de cambio); sus campos repiten los de DespachosViewModel.cs.

public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
	partial void OnPestaniaChanged(int value)
	{
		// The history loads lazily, the first time its tab (index 1) is shown.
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
		// Guard against re-entry: setting each line's Marcada can feed back into the global mark,
		// and the flag stops that from looping.
		if (_marcandoTodas) return;
		_marcandoTodas = true;
		// Only lines that can be picked (Puede) are touched; the rest keep their current mark.
		foreach (var d in Lineas.Where(l => l.Puede))
			d.Marcada = value;
		_marcandoTodas = false;
		// The draft is saved before the selection summary is refreshed, once per global toggle
		// rather than once per line.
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
		// The timer is created once and reused; Stop then Start restarts the 350 ms wait on every
		// keystroke, so the history reloads only after typing pauses.
		_tecladoHist ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
		_tecladoHist.Stop();
		// Unsubscribing before subscribing keeps exactly one Tick handler attached no matter how
		// many keystrokes arrive.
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
		// A null selection is skipped so clearing the combo does not trigger a reload.
		if (value != null)
			Recargar();
	}

	partial void OnPerfilEditorSelChanged(ComboItemTexto? value)
	{
		// While the editor is being filled programmatically, selection changes must not reload the
		// profile on top of it.
		if (_armandoEditor || value == null) return;
		// Valor holds the profile id as invariant-culture text; a non-numeric value throws here.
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
		if (_armandoEditor) return;
		// The flag is reused so each product's Marcado change does not rebuild the profile list
		// per item; it is rebuilt once afterwards.
		_armandoEditor = true;
		foreach (var b in ProductosNodo)
			b.Marcado = value;
		_armandoEditor = false;
		LlenarProductosPerfil();
		ActualizarTodosEnNodo();
	}

	// ===== Editor de perfiles: listas que faltaban =====

	/// <summary>Muestra los productos del nodo elegido que calzan con la búsqueda.</summary>
	private void MostrarProductosNodo()
	{
		var clave = NodoSel?.Clave ?? "todos";
		var q = BuscarProductoPerfil.Trim();
		var cmp = StringComparer.Create(InvComun.Cl, true);
		ProductosNodo.Clear();
		foreach (var f in _filasCatalogo.Values
					 .Where(f => EnNodo(f.Dato, clave)
								 && (q.Length == 0 || f.Codigo.Contains(q, StringComparison.OrdinalIgnoreCase)
													 || f.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)))
					 .OrderBy(f => f.Nombre, cmp))
			ProductosNodo.Add(f);
		HayProductosNodo = ProductosNodo.Count > 0;
		MensajeProductosNodo = HayProductosNodo ? ""
			: q.Length > 0 ? "Ningún producto calza con «" + q + "»." : "No hay productos en esta categoría.";
		ActualizarTodosEnNodo();
	}

	/// <summary>La casilla «todos» refleja si están marcados todos los productos mostrados.</summary>
	private void ActualizarTodosEnNodo()
	{
		var antes = _armandoEditor;
		_armandoEditor = true;
		TodosEnNodo = ProductosNodo.Count > 0 && ProductosNodo.All(f => f.Marcado);
		_armandoEditor = antes;
		TextoTodosEnNodo = ProductosNodo.Count > 0
			? $"Todos los mostrados ({ProductosNodo.Count.ToString("N0", InvComun.Cl)})"
			: "Todos los mostrados";
	}

	/// <summary>La lista de lo que lleva el perfil, por nombre.</summary>
	private void LlenarProductosPerfil()
	{
		var cmp = StringComparer.Create(InvComun.Cl, true);
		ProductosPerfil.Clear();
		foreach (var f in _perfilSel.Where(_filasCatalogo.ContainsKey).Select(id => _filasCatalogo[id]).OrderBy(f => f.Nombre, cmp))
			ProductosPerfil.Add(f);
		HayProductosPerfil = ProductosPerfil.Count > 0;
		TituloProductosPerfil = $"Productos del perfil ({ProductosPerfil.Count.ToString("N0", InvComun.Cl)})";
		TituloSegDelPerfil = $"Del perfil ({ProductosPerfil.Count.ToString("N0", InvComun.Cl)})";
	}

	/// <summary>Marcar un producto lo suma al perfil (desmarcarlo lo quita); mientras se arma el
	/// editor sólo se anota, y las listas se rehacen una vez al final.</summary>
	private void AlMarcarProductoPerfil(ProductoPerfilRow fila)
	{
		if (fila.Marcado) _perfilSel.Add(fila.Id); else _perfilSel.Remove(fila.Id);
		if (_armandoEditor) return;
		LlenarProductosPerfil();
		ActualizarTodosEnNodo();
	}

	// ===== Editor de perfiles: gestos de la vista y guardar / eliminar =====

	/// <summary>Pinchar la fila de un producto lo suma al perfil o lo saca.</summary>
	public void AlternarProductoPerfil(ProductoPerfilRow fila) => fila.Marcado = !fila.Marcado;

	/// <summary>El botón quitar de la lista «del perfil».</summary>
	public void QuitarProductoPerfil(ProductoPerfilRow fila) => fila.Marcado = false;

	/// <summary>Guarda el perfil del editor (nuevo o existente) con los productos marcados.</summary>
	[RelayCommand]
	private void GuardarPerfil()
	{
		var (id, error) = DespachoPerfilService.Guardar(_perfilEditId, PerfilNombre, _perfilSel.ToList());
		if (error != null)
		{
			EstadoPerfiles = error;
			EstadoPerfilesEsError = true;
			return;
		}
		CargarPerfilesReparto();
		CargarPerfilesEditor();
		_armandoEditor = true;
		PerfilEditorSel = PerfilesEditor.FirstOrDefault(p => p.Valor == id.ToString(CultureInfo.InvariantCulture));
		_armandoEditor = false;
		CargarPerfilEnEditor(id);
		EstadoPerfiles = "Perfil «" + PerfilNombre + "» guardado.";
		EstadoPerfilesEsError = false;
	}

	/// <summary>Elimina el perfil del editor, previa confirmación.</summary>
	[RelayCommand]
	private void EliminarPerfil()
	{
		if (_perfilEditId <= 0) return;
		long id = _perfilEditId;
		string nombre = PerfilNombre;
		PedirConfirmacion("¿Eliminar el perfil?",
			"El perfil «" + nombre + "» deja de estar disponible para filtrar despachos. Los productos no cambian.",
			"Sí, eliminar", destructiva: true, () =>
			{
				var error = DespachoPerfilService.Eliminar(id);
				if (error != null)
				{
					EstadoPerfiles = error;
					EstadoPerfilesEsError = true;
					return;
				}
				CargarPerfilesReparto(PerfilActivoId == id ? 0 : -1);
				CargarPerfilesEditor();
				_armandoEditor = true;
				PerfilEditorSel = PerfilesEditor.FirstOrDefault();
				_armandoEditor = false;
				CargarPerfilEnEditor(0);
				EstadoPerfiles = "Perfil «" + nombre + "» eliminado.";
				EstadoPerfilesEsError = false;
			});
	}
}
