/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class DespachosView : UserControl
{
	public DespachosView()
	{
		// Creates the XAML-declared child controls before anything uses them.
		InitializeComponent();
	}
}
