using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.Services.Adjuntos;
using static PrivoRix.Services.Plataforma;

namespace PrivoRix.ViewModels;

/// <summary>
/// Documentos adjuntos de un registro: el usuario agrega archivos, los abre,
/// los quita.
/// </summary>
public partial class AdjuntosVM : ObservableObject
{
	/// <summary>
	/// Empty until Mostrar runs; Cargar loads nothing while this or _id is unset.
	/// </summary>
	private string _de = "";
	private long _id;

	public ObservableCollection<Adjunto> Lista { get; } = new();
	[ObservableProperty] private string _aviso = "";
	[ObservableProperty] private bool _avisoEsError;
	[ObservableProperty] private bool _puedeEditar = true;

	/// <summary>Al cambiar la lista, para que la ficha marque la parte como editada.</summary>
	public Action? AlCambiar { get; set; }

	public bool Vacio => Lista.Count == 0;

	/// <summary>El documento ya fue guardado: sólo ahí hay a qué adjuntar.</summary>
	public bool HayRegistro => _id > 0;

	/// <summary>
	/// Formatted with the es-CL culture so the decimal separator is a comma whatever the machine's
	/// culture.
	/// </summary>
	public string Tope => "Hasta " + 2.5.ToString("0.0", new CultureInfo("es-CL")) + " MB por archivo: así viaja a los demás equipos y al teléfono.";

	/// <summary>Apunta la parte al documento actual.</summary>
	public void Mostrar(string de, long id)
	{
		_de = de;
		_id = id;
		Aviso = "";
		Cargar();
	}

	/// <summary>Lee los adjuntos desde la base.</summary>
	public void Cargar()
	{
		// Cleared first, so after a failed read or with no saved record the list shows empty
		// rather than the previous record's files.
		Lista.Clear();
		if (_id > 0 && _de.Length > 0)
		{
			try
			{
				foreach (var a in Adjuntos.De(_de, _id)) Lista.Add(a);
			}
			catch (Exception e) { Bitacora.Escribir("AdjuntosVM.Cargar", e); }
		}
		// Vacio and HayRegistro are computed, so they must be raised by hand after every reload.
		OnPropertyChanged(nameof(Vacio));
		OnPropertyChanged(nameof(HayRegistro));
	}

	/// <summary>Agrega los archivos elegidos.</summary>
	public void Agregar(IEnumerable<string> rutas)
	{
		if (!PuedeEditar) return;
		int bien = 0;
		string? fallo = null;
		foreach (var r in rutas)
		{
			// Stops at the first failure; files already added stay added and are counted in bien.
			fallo = Adjuntos.Agregar(_de, _id, r);
			if (fallo != null) break;
			bien++;
		}
		Cargar();
		AvisoEsError = fallo != null;
		// With zero files and no failure the notice is cleared.
		Aviso = fallo ?? (bien == 1 ? "Documento adjuntado."
			: bien > 1 ? $"{bien} documentos adjuntados." : "");
		// Raised even when nothing was added, so the record may be marked edited without a change.
		AlCambiar?.Invoke();
	}

	[RelayCommand]
	private async Task Elegir()
	{
		if (!PuedeEditar) return;
		try
		{
			var rutas = await ElegirArchivos.Invoke("Documentos para adjuntar",
				"pdf,doc,docx,xls,xlsx,jpg,jpeg,png,dwg,dxf,zip,txt");
			if (rutas.Count > 0) Agregar(rutas);
		}
		catch (Exception e) { AvisoEsError = true; Aviso = "No se pudo adjuntar: " + e.Message; }
	}

	public void Abrir(Adjunto a)
	{
		var err = Adjuntos.Abrir(a.Id);
		AvisoEsError = err != null;
		Aviso = err ?? "";
	}

	public void Quitar(Adjunto a)
	{
		if (!PuedeEditar) return;
		Adjuntos.Quitar(a.Id);
		Cargar();
		AvisoEsError = false;
		Aviso = $"Se quitó «{a.Nombre}».";
		AlCambiar?.Invoke();
	}
}
