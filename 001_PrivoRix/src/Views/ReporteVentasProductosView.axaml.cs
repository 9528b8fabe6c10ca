/*
 * Renders each item of the block list with a control built in code, and makes the content fill the
 * scroller's width without ever dropping below a fixed minimum.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ReporteVentasProductosView : UserControl
    {
        private const double AnchoMinimo = 1150;

        public ReporteVentasProductosView()
        {
            // Must run first, because it loads the markup that creates the named controls used
            // below.
            InitializeComponent();
            // Cada bloque se pinta con las tablas armadas en código (CrearGrupoTablas).
            ListaBloques.ItemTemplate = new FuncDataTemplate<RvpBloqueVm>((_, _) => CrearGrupoTablas());
            // Example: a width of 900 gives 1150, and 1400 gives 1400.
            Desplazador.SizeChanged += (_, e) =>
                Contenido.Width = Math.Max(AnchoMinimo, e.NewSize.Width);
        }
    }
}
