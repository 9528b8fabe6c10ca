/*
 * Holds one editable reference row whose type, folio, date and reason each raise change
 * notifications.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

public partial class ReferenciaFila : ObservableObject
{
	[ObservableProperty]
	private string tipo = "Orden de Compra";

	[ObservableProperty]
	private string folio = "";

	[ObservableProperty]
	private DateTime? fecha = DateTime.Today;

	/// <summary>
	/// Reads the assistant's static list, so every row offers the same type choices.
	/// </summary>
	public IReadOnlyList<string> Tipos => FacturaSiiAsistenteViewModel.TiposReferencia;

	[ObservableProperty]
	private string razon = "";
}
