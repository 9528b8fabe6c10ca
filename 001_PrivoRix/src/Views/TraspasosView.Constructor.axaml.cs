using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Documento de Traspasos entre sucursales, estilo guía de despacho:
/// cabecera (destino, fecha, motivo, observación), detalle de productos
/// y un bloque propio de comprobantes.
/// </summary>
public partial class TraspasosView : UserControl
{
    public TraspasosView()
    {
        InitializeComponent();
        var vm = new TraspasosViewModel(Backup.EmpresaActiva, Backup.UsuarioActivo);
        DataContext = vm;

        // La última columna del detalle (quitar línea) solo se muestra en guías de despacho.
        void AjustarColumnaQuitar()
        {
            var columnas = TablaGuiaLineas.Columns;
            // Assumes the remove-line button column stays last in the XAML; a column added after
            // it would be the one shown or hidden.
            columnas[columnas.Count - 1].IsVisible = vm.GuiaEsDespacho;
        }

        vm.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "GuiaEsTraslado")
                AjustarColumnaQuitar();
        };
        // Sets the starting visibility, since no property change has been raised yet.
        AjustarColumnaQuitar();
    }
}
