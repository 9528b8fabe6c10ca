/*
 * Holds one editable payment row and calls the owner's AlCambiar callback whenever the amount text
 * changes.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

public partial class PagoFila : ObservableObject
{
	public Action? AlCambiar { get; set; }

	/// <summary>
	/// Keeps only digits before parsing, so "1.500" gives 1500 and empty text gives 0.
	/// </summary>
	public double Monto => double.TryParse(new string((from c in (MontoTxt ?? "")
		where char.IsDigit(c)
		select c).ToArray()), out var result) ? result : 0.0;

	[ObservableProperty]
	private DateTime? fecha = DateTime.Today;

	[ObservableProperty]
	private string montoTxt = "";

	[ObservableProperty]
	private string glosa = "";

	partial void OnMontoTxtChanged(string value)
	{
		AlCambiar?.Invoke();
	}
}
