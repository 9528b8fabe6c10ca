using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class AuditoriaInventarioView : UserControl
    {
        public AuditoriaInventarioView()
        {
            InitializeComponent();
#if DEBUG
            this.AttachedToVisualTree += (s, e) => (e.Root as TopLevel)?.AttachDevTools();
#endif
        }

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        // Icône document (export)
        private static Geometry CreateDocumentIcon()
        {
            return StreamGeometry.Parse("F0 M6,2 H14 L20,8 V20 A2,2 0 0 1 18,22 H6 A2,2 0 0 1 4,20 V4 A2,2 0 0 1 6,2 Z M6,3.5 A0.5,0.5 0 0 0 5.5,4 V20 A0.5,0.5 0 0 0 6,20.5 H18 A0.5,0.5 0 0 0 18.5,20 V9 H13 V3.5 Z M7.5,13 H16.5 V14.5 H7.5 Z M7.5,16.5 H14 V18 H7.5 Z");
        }

        // Icône actualiser
        private static Geometry CreateRefreshIcon()
        {
            return StreamGeometry.Parse("M12,4 A8,8 0 1 0 20,12 H18.5 A6.5,6.5 0 1 1 12,5.5 V8.5 L16.2,4.75 L12,1 Z");
        }
    }
}
