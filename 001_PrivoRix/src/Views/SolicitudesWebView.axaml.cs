using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SolicitudesWebView : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        TablaSolicitudes = nameScope?.Find<global::Avalonia.Controls.DataGrid>("TablaSolicitudes");
        ModalFicha = nameScope?.Find<global::Avalonia.Controls.Border>("ModalFicha");
        HojaCorreo = nameScope?.Find<global::Avalonia.Controls.Border>("HojaCorreo");
        RespuestaBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("RespuestaBox");
        EstadoFichaTexto = nameScope?.Find<global::Avalonia.Controls.TextBlock>("EstadoFichaTexto");
        ModalConfirmar = nameScope?.Find<global::Avalonia.Controls.Border>("ModalConfirmar"); }
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::Avalonia.Controls.DataGrid TablaSolicitudes;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::Avalonia.Controls.Border ModalFicha;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::Avalonia.Controls.Border HojaCorreo;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::Avalonia.Controls.TextBox RespuestaBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::Avalonia.Controls.TextBlock EstadoFichaTexto;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal global::Avalonia.Controls.Border ModalConfirmar;

    private bool EscHandler()
    {
        if (DataContext is not SolicitudesWebViewModel vm) return false;
        if (vm.ConfirmarAbierto) { vm.CancelarConfirmarCommand.Execute(null); return true; }
        if (vm.FichaAbierta) { vm.CerrarFichaCommand.Execute(null); return true; }
        return false;
    }

    private void FilaDobleClick(object fila)
    {
        if (DataContext is SolicitudesWebViewModel vm && fila is SolicitudWebRow s) vm.AbrirFicha(s);
    }
}
