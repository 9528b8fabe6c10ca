#pragma warning disable CS1591

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views {
    
    
    /// <summary>
    /// InicioView
    /// </summary>
    public partial class InicioView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_126
        {
            public static object Build_24(global::System.IServiceProvider serviceProvider)
            {
                var panel = new StackPanel
                {
                    Spacing = 8
                };

                var filtros = new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    ItemSpacing = 6,
                    LineSpacing = 6
                };
                panel.Children.Add(filtros);

                filtros.Children.Add(CrearFiltro("FiltroVencidasActivo", "vencidas", "TextoVencidas"));
                filtros.Children.Add(CrearFiltro("FiltroHoyActivo", "hoy", "TextoHoy"));
                filtros.Children.Add(CrearFiltro("FiltroSemanaActivo", "semana", "TextoSemana"));
                filtros.Children.Add(CrearFiltro("FiltroPendientesActivo", "pendientes", "TextoPendientes"));

                var aviso = new TextBlock();
                panel.Children.Add(aviso);
                aviso.Classes.Add("label");
                aviso.Bind(TextBlock.TextProperty, new Binding("MensajeTareas"));
                aviso.Bind(Visual.IsVisibleProperty, new Binding("HayMensajeTareas"));

                var desplazamiento = new ScrollViewer();
                panel.Children.Add(desplazamiento);
                desplazamiento.Bind(Layoutable.MaxHeightProperty, new Binding("AltoMaximoTareas"));
                desplazamiento.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                desplazamiento.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

                var lista = new ItemsControl();
                desplazamiento.Content = lista;
                lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("TareasFiltradas"));
                lista.ItemTemplate = new FuncDataTemplate<global::PrivoRix.ViewModels.WTareas.FilaTarea>(
                    (fila, _) => (Control)Build_25(serviceProvider));

                return panel;
            }

            private static Button CrearFiltro(string rutaActiva, string parametro, string rutaTexto)
            {
                var boton = new Button();
                boton.Classes.Add("pastilla-tareas");
                boton.BindClass("activa", new Binding(rutaActiva), null);
                boton.Bind(Button.CommandProperty, new Binding("FiltrarCommand"));
                boton.CommandParameter = parametro;

                var texto = new TextBlock();
                boton.Content = texto;
                texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
                texto.FontSize = 11.5;

                return boton;
            }
        }
    }
}
