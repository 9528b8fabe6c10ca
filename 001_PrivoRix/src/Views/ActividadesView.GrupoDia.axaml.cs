/*
 * Builds in code the view for one day group: a heading bound to the day and a list of its
 * activities, each row made by CrearFilaActividad.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ActividadesView : UserControl
    {
        public ActividadesView()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private static Control CrearGrupoDia()
        {
            var panel = new StackPanel();

            var separador = new TextBlock();
            separador.Classes.Add("separador-dia");
            // Both bindings resolve against the DataContext the panel inherits, so that object
            // needs Dia and Actividades.
            separador.Bind(TextBlock.TextProperty, new Binding("Dia"));
            panel.Children.Add(separador);

            var lista = new ItemsControl();
            lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Actividades"));
            // The fila argument goes unused, because each row takes its ActividadFila item as
            // DataContext.
            lista.ItemTemplate = new FuncDataTemplate<ActividadFila>((fila, _) => CrearFilaActividad());
            panel.Children.Add(lista);

            return panel;
        }
    }
}
