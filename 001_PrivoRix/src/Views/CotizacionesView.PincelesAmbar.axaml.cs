/*
 * Puts four solid brushes into the view's resource dictionary under fixed keys, so resource
 * lookups on this control can find them by name.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class CotizacionesView : UserControl
    {
        void AddAmberBrushes()
        {
            // FromUInt32 reads each value as ARGB, with alpha in the high byte; setting by key
            // replaces any entry already stored under that key.
            Resources["AmberTintBrush"] = new SolidColorBrush(Color.FromUInt32(0x33F59E0B));
            Resources["AmberTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF92400E));
            Resources["AmberBorderBrush"] = new SolidColorBrush(Color.FromUInt32(0x40F59E0B));
            Resources["AmberAccentBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFCD34D));
        }
    }
}
