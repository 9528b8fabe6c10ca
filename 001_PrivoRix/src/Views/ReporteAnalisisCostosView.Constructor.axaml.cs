/*
 * Avalonia user control whose constructor builds its layout from XAML markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteAnalisisCostosView : UserControl
{
	public ReporteAnalisisCostosView()
	{
		InitializeComponent();
	}
}
