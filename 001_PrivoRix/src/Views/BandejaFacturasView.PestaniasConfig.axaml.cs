using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Gescom.Services;

namespace PrivoRix.Views;

/// <summary>
/// Bandeja de facturas de proveedor.
/// La conexión SII / el .p12 viven en «Configuración → Tributario SII»,
/// no acá; esta pantalla solo muestra el estado.
/// </summary>
public partial class BandejaFacturasView : UserControl
{
    public BandejaFacturasView()
    {
        InitializeComponent();

        FilaRecibido.Click += (_, __) => SelectTab("recibido");
        FilaEnviado.Click  += (_, __) => SelectTab("enviado");
        FilaConfig.Click   += (_, __) => MostrarConfig();
        FilaImportarPdf.Click += async (_, __) => await ImportarAsync();

        DataContext = new BandejaFacturasViewModel();
    }

    private bool _yaAbierta;

    protected override void OnAttachedToVisualTree(VisualTreeAttachedToVisualTreeEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Attaching fires again each time the view re-enters the tree; the flag limits loading to
        // the first attach.
        if (_yaAbierta) return;
        _yaAbierta = true;
        // Not awaited, so the view shows before the data arrives.
        _ = Vm.CargarAsync();
    }

    /// <summary>
    /// Valid only while DataContext is the view model set in the constructor.
    /// </summary>
    private BandejaFacturasViewModel Vm => (BandejaFacturasViewModel)DataContext!;

    private void SelectTab(string tab)
    {
        CerrarConfig();
        var enEnviado = tab == "enviado";
        Vm.SetTab(tab);
        FilaRecibido.Classes.Set("activa", !enEnviado);
        FilaEnviado.Classes.Set("activa", enEnviado);
    }

    private void MostrarConfig()
    {
        // Eleva la página de Configuración sobre toda la bandeja: toma toda
        // el área y se cierra al cambiar de pestaña.
        var view = new ConfiguracionInlineView();
        overlayConfig.Content = view;
        overlayConfig.IsVisible = true;
    }

    private void CerrarConfig()
    {
        if (!overlayConfig.IsVisible) return;
        overlayConfig.IsVisible = false;
        // Dropping the content discards the settings view; MostrarConfig builds a fresh one.
        overlayConfig.Content = null;
    }

    private async System.Threading.Tasks.Task ImportarAsync()
    {
        // Importar = elegir el PDF de la factura (de cualquier origen) y
        // procesarlo dentro de la app.
        var coordenada = ImportarDialog.PedirCoordenada(this);
        var ruta = ImportarDialog.PedirPdf(this);
        // A null or empty path means no file was chosen.
        if (string.IsNullOrEmpty(ruta)) return;
        await Vm.ImportarAsync(ruta, coordenada);
    }
}
