using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Controls.Texto;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Editor de texto formateado en lienzo, con su barra de herramientas
    /// (negrita, cursiva, subrayado, tachado, viñetas, numeración,
    /// alineación).
    /// <para>
    /// El valor (Html) se entrega en HTML acotado y se actualiza en cada
    /// cambio de texto o de formato.
    /// </para>
    /// </summary>
    public partial class EditorRico : UserControl
    {
        public static readonly StyledProperty<string> HtmlProperty =
            AvaloniaProperty.Register<EditorRico, string>(nameof(Html), "", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        public static readonly StyledProperty<double> AltoMinimoProperty =
            AvaloniaProperty.Register<EditorRico, double>(nameof(AltoMinimo), 170);

        public static readonly StyledProperty<double> AltoMaximoProperty =
            AvaloniaProperty.Register<EditorRico, double>(nameof(AltoMaximo), 320);

        public static readonly StyledProperty<string> MarcaDeAguaProperty =
            AvaloniaProperty.Register<EditorRico, string>(nameof(MarcaDeAgua), "");

        /// <summary>Texto formateado en formato HTML acotado.</summary>
        public string Html
        {
            get => GetValue(HtmlProperty);
            set => SetValue(HtmlProperty, value);
        }

        /// <summary>Altura mínima del cuadro, en píxeles.</summary>
        public double AltoMinimo
        {
            get => GetValue(AltoMinimoProperty);
            set => SetValue(AltoMinimoProperty, value);
        }

        /// <summary>Altura máxima del cuadro, en píxeles; al pasar, se desplaza.</summary>
        public double AltoMaximo
        {
            get => GetValue(AltoMaximoProperty);
            set => SetValue(AltoMaximoProperty, value);
        }

        /// <summary>Marca de agua del cuadro cuando no tiene texto.</summary>
        public string MarcaDeAgua
        {
            get => GetValue(MarcaDeAguaProperty);
            set => SetValue(MarcaDeAguaProperty, value);
        }

        /// <summary>El lienzo, por si se desea llamar a sus acciones directamente.</summary>
        public LienzoTexto Lienzo => _lienzo;

        private readonly LienzoTexto _lienzo;
        private readonly ScrollViewer _scroll;
        private readonly Border _marco;
        private readonly TextBlock _txtEstilo;
        private readonly TextBlock _txtTamano;
        private readonly TextBox _txtEnlace;
        /// <summary>
        /// It is set while this control writes Html itself, so the change handler does not parse
        /// and reapply the value it just produced.
        /// </summary>
        private bool _propio;     // cambió el valor desde aquí: no reaplicarlo
        private bool _refrescando;

        private void Acomodar()
        {
            // The scroll area never drops below 60 px even if AltoMinimo is smaller, and its
            // maximum is raised to at least AltoMinimo so a max below the min cannot leave a range
            // with no valid height.
            _scroll.MinHeight = Math.Max(60, AltoMinimo);
            _scroll.MaxHeight = Math.Max(AltoMinimo, AltoMaximo);
            // The canvas is told the same floor as the scroll area, so both agree on the visible
            // height when AltoMinimo is under 60.
            _lienzo.AltoVisible = Math.Max(60, AltoMinimo);
        }

        // El foco del editor es un borde acento alrededor de toda su zona de
        // escritura.
        private void PintarFoco(bool tiene)
            => _marco[!Border.BorderBrushProperty] =
                this.GetResourceObservable(tiene ? "Acento" : "TextControlBorderBrush").ToBinding();

        // Que la línea donde está el cursor no quede fuera de la zona visible,
        // ni por arriba ni por abajo.
        private void AsegurarVisible(Rect r)
        {
            // Before the first layout the viewport height is 0, so there is nothing to keep the
            // caret inside yet.
            double vis = _scroll.Viewport.Height;
            if (vis <= 0)
                return;
            double off = _scroll.Offset.Y;
            // A 4 px margin triggers the scroll, and the new offset leaves 6 px above the line or
            // 8 px below it, so the caret line is not flush against the edge. For example, with
            // offset 100, viewport 200 and a line ending at 302, the offset becomes 302 - 200 + 8
            // = 110.
            if (r.Y < off + 4)
                off = Math.Max(0, r.Y - 6);
            else if (r.Bottom > off + vis - 4)
                off = r.Bottom - vis + 8;
            // Changes under half a pixel are skipped so rounding does not make the scroll offset
            // jitter or raise scroll events for nothing.
            if (Math.Abs(off - _scroll.Offset.Y) > .5)
                _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, off));
        }

        // ---------------------------------------------------------------------
        // Partes de la barra.
        // ---------------------------------------------------------------------

        private Border Separador()
        {
            var sep = new Border
            {
                Width = 1, Height = 18,
                Margin = new Thickness(4, 0, 7, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            sep[!Border.BackgroundProperty] = this.GetResourceObservable("LineaSuave").ToBinding();
            return sep;
        }

        private PathIcon Icono(string clave)
        {
            var ic = new PathIcon
            {
                Width = 14, Height = 14,
                Opacity = .82
            };
            ic[!PathIcon.DataProperty] = this.GetResourceObservable(clave).ToBinding();
            return ic;
        }

        /// <summary>
        /// Marca cada botón según el formato del lugar del cursor; mientras
        /// marca, no vuelve a entrar.
        /// </summary>
        private void RefrescarBarra()
        {
            // Setting a button's mark can raise events that call back here, and this flag stops
            // that loop.
            if (_refrescando)
                return;
            _refrescando = true;
            try
            {
                var f = _lienzo.FormatoActual();
                Marcar("negrita", f.Negrita);
                Marcar("cursiva", f.Cursiva);
                Marcar("subrayado", f.Subrayado);
                Marcar("tachado", f.Tachado);
                var bloque = _lienzo.TipoActual();
                Marcar("vinetas", bloque == TipoBloque.Vineta);
                Marcar("numerada", bloque == TipoBloque.Numero);
                // A block type outside the listed ones, such as a selection spanning several
                // kinds, is shown as "Varios".
                _txtEstilo.Text = bloque switch
                {
                    TipoBloque.Titulo1 => "Título 1",
                    TipoBloque.Titulo2 => "Título 2",
                    TipoBloque.Titulo3 => "Título 3",
                    TipoBloque.Cita => "Cita",
                    TipoBloque.Parrafo or TipoBloque.Vineta or TipoBloque.Numero => "Normal",
                    _ => "Varios"
                };
                // Any size name not listed, including a missing one, is shown as "Normal".
                _txtTamano.Text = f.Tamano switch
                {
                    "small" => "Pequeño",
                    "large" => "Grande",
                    "huge" => "Enorme",
                    _ => "Normal"
                };
                var ali = _lienzo.AlineacionActual();
                Marcar("izquierda", ali == Alineacion.Izquierda);
                Marcar("centro", ali == Alineacion.Centro);
                Marcar("derecha", ali == Alineacion.Derecha);
                Marcar("justificado", ali == Alineacion.Justificado);
                // Any failure while reading the format leaves the marks as they were, and the
                // finally block always clears the flag so later refreshes still run.
                return;
            }
            catch
            {
                // Si la lectura del documento falla, queda la marca anterior.
            }
            finally
            {
                _refrescando = false;
            }
        }

        /// <summary>
        /// Los colores que ofrece la barra: nombre y valor.
        /// </summary>
        private static readonly (string nombre, string color)[] Colores = new[]
        {
            ("Negro", "#000000"),
            ("Gris", "#6b7280"),
            ("Rojo", "#d13438"),
            ("Naranjo", "#e8710a"),
            ("Ámbar", "#c99400"),
            ("Verde", "#107c10"),
            ("Turquesa", "#0f7b7b"),
            ("Azul", "#0a6ed1"),
            ("Violeta", "#7a49c9"),
            ("Rosado", "#c2358a"),
            ("Café", "#8a5a2b"),
            ("Blanco", "#ffffff")
        };
    }
}
