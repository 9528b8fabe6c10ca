/*
 * Builds the store preview user control by loading its markup.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class VistaPreviaTiendaControl : UserControl
{
    public VistaPreviaTiendaControl() => InitializeComponent();
}
