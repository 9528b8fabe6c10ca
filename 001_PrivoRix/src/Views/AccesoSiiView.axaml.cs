using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AccesoSiiView : UserControl
{
    public AccesoSiiView()
    {
        InitializeComponent();

        // Wire du ViewModel.CopiarTexto vers le clipboard Avalonia.
        // Le ViewModel reste agnostique de Avalonia ; il délègue ici.
        DataContextChanged += (_, _) =>
        {
            // Runs on every DataContext change, so each new view model gets its own delegate.
            if (DataContext is AccesoSiiViewModel vm)
            {
                vm.CopiarTexto = async t =>
                {
                    // The top level is looked up at copy time, since the view may be detached when
                    // the context is set; without a clipboard the copy silently does nothing.
                    var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (clip is not null)
                        await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clip, t);
                };
            }
        };
    }
}
