using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using Avalonia.Metadata;
using Avalonia.Styling;

namespace PrivoRix.Views
{
    public partial class CategoriasPane : UserControl
    {
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        internal Avalonia.Controls.DataGrid Tabla;
        private static Action<object> accionFila;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                // XAML resources
                CargarXaml(this);
            }
            var nameScope = this.FindNameScope();
            Tabla = nameScope?.Find<global::Avalonia.Controls.DataGrid>("Tabla");
        }
        
        private void EditarFila(object fila)
        {
            if (fila is PrivoRix.ViewModels.CatRow fr)
            {
                if (DataContext is PrivoRix.ViewModels.CategoriasViewModel vm)
                {
                   vm.EditarCategoria(fr);
                }
            }
            
        }
    }
}
