/*
 * Display row for an image: id, order, optional thumbnail and preformatted text.
 */
using Avalonia.Media.Imaging;
namespace PrivoRix.ViewModels;
public class ImagenRow
{
    public long Id { get; init; }
    public int Orden { get; init; }
    public Bitmap? Miniatura { get; init; }
    public string KbTexto { get; init; } = "";
}
