/**
 * @file ObrasView.axaml.cs
 * @brief Vista principal del módulo Obras.
 *
 * Lista de obras (con importancia); doble clic abre la obra seleccionada.
 * Permite escribir al contacto de la obra y elegir el material sugerido
 * para el APU o para el envío.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Controls;
using PrivoRix.Services.EnvioDocumento;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    /// <summary>
    /// Runs InitializeComponent first because the named controls used below, such as correo, only
    /// exist once the markup has been loaded.
    /// </summary>
    public ObrasView()
    {
        InitializeComponent();

        var tabla = this.Get<DataGrid>("tabla");
        // Double-tapping anywhere on the grid acts on whatever row is currently selected; nothing
        // happens unless that item is an ObraRow and the view is bound to an ObrasViewModel.
        tabla.DoubleTapped += (_, _) =>
        {
            if (tabla.SelectedItem is ObraRow fila && DataContext is ObrasViewModel vm)
                vm.Abrir(fila);
        };

        correo.Click += (_, _) =>
        {
            if (DataContext is not ObrasViewModel vm) return;
            var email = vm.CorreoDelContacto();
            // A null address means the contact has no email, so no send menu is shown.
            if (email == null) return;
            // The menu is anchored to the correo button, and the chosen text is handed back to the
            // view model through the Correo callback.
            MenuEnvio.MostrarCorreo(correo, new OpcionesEnvio
            {
                Email = email,
                Correo = s =>
                {
                    vm.CorreoContacto(s);
                    // CorreoContacto runs synchronously here, so an already completed task
                    // satisfies the asynchronous callback signature.
                    return Task.CompletedTask;
                }
            });
        };
    }

    /// <summary>
    /// Both material buttons share ElegirMaterial and differ only in which view model method
    /// receives the suggestion.
    /// </summary>
    private void ElegirApu_Click(object? sender, RoutedEventArgs e) =>
        ElegirMaterial(sender, (vm, s) => vm.ElegirMaterialApu(s));

    private void ElegirEnvio_Click(object? sender, RoutedEventArgs e) =>
        ElegirMaterial(sender, (vm, s) => vm.ElegirMaterialEnvio(s));

    private void ElegirMaterial(object? sender, Action<ObrasViewModel, SugerenciaMov> accion)
    {
        // The clicked button inherits its DataContext from its row, so that context is the
        // SugerenciaMov to act on; if either cast fails, the click is ignored.
        if (DataContext is ObrasViewModel vm && (sender as Control)?.DataContext is SugerenciaMov s)
            accion(vm, s);
    }

    /// <summary>Plantilla de la píldora de importancia.</summary>
    private static FuncDataTemplate<ImportanciaItem> PlantillaImportancia() =>
        new((_, _) =>
        {
            var pildora = new Border { Classes = { "pill" } };
            // Each colour class is switched on or off by the boolean property of the same name on
            // the bound ImportanciaItem.
            pildora.BindClass("gris", new Binding("Gris"), null!);
            pildora.BindClass("azul", new Binding("Azul"), null!);
            pildora.BindClass("ambar", new Binding("Ambar"), null!);
            pildora.BindClass("rojo", new Binding("Rojo"), null!);

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            pildora.Child = texto;
            return pildora;
        });

    /// <summary>Etiqueta de estado con fondo y color de texto propios.</summary>
    private static Control CrearEtiquetaEstado()
    {
        var etiqueta = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Background and text colour both come from the bound item, so each status carries its own
        // colours.
        etiqueta.Bind(Border.BackgroundProperty, new Binding("Fondo"));

        var texto = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("ColorTexto"));
        etiqueta.Child = texto;
        return etiqueta;
    }

    /// <summary>Botón "Abrir" de cada fila; lleva la fila en Tag.</summary>
    private Control CrearBotonAbrir()
    {
        var boton = new Button
        {
            Classes = { "azul", "ob-abrir" },
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(4, 2, 4, 2),
        };
        // A Binding with no path binds to the DataContext itself, so Tag holds the whole row.
        boton.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(boton, "Abrir");

        var icono = new PathIcon
        {
            Data = this.FindResource("IconConsulta") as Geometry,
            Width = 13,
            Height = 13,
        };
        boton.Content = icono;
        return boton;
    }
}
