/*
 * Builds the list's row cells in code rather than XAML: each static factory ignores its service
 * provider and returns a new control, so no cell is ever shared between rows. The three buttons
 * put the whole row item in Tag and take their icon geometry from named resources looked up at
 * runtime. Each text cell binds one row property for its text. All but the symbol cell take their
 * color from AlertaBrush, so a row's alert color runs across those columns together.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;


namespace PrivoRix.Views
{
    public partial class CalidadView : UserControl
    {
        // ===== Filas del listado =====

        private static Control BtnDelItemFactory(IServiceProvider _)
        {
            // <Button Classes="icono plano ca-qins" Tag="{Binding}" .../>
            var b = new Button
            {
                Padding = new Avalonia.Thickness(6, 2, 6, 2),
                Margin = new Avalonia.Thickness(4, 2, 4, 2),
            };
            // The classes icono and plano are common to all three buttons here; the third class
            // (ca-qins, ca-punto or ca-nc) is the one that differs between them.
            b.Classes.Add("icono");
            b.Classes.Add("plano");
            b.Classes.Add("ca-qins");
            // An empty Binding binds to the DataContext itself, so Tag holds the row's item object
            // rather than one of its properties, and anything given this button can recover the
            // row from its Tag.
            b.Bind(Button.TagProperty, new Avalonia.Data.Binding());
            Avalonia.Controls.ToolTip.SetTip(b, "Quitar (fue un error)");

            var ps = new PathIcon
            {
                Width = 11,
                Height = 11,
            };
            // GetResourceObservable looks up IconQuitar from the icon's own place in the tree. The
            // geometry therefore appears once the icon is attached under a host that defines that
            // key, and it follows later changes to the resource.
            ps.Bind(PathIcon.DataProperty, ps.GetResourceObservable("IconQuitar"));
            b.Content = ps;
            return b;
        }

        private static Control TbHeaderFactory(IServiceProvider _)
        {
            // <TextBlock Text="{Binding Nombre}" Foreground="{Binding AlertaBrush}" .../>
            var tb = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(8, 0, 8, 0) };
            // Path bindings resolve against the inherited DataContext, so the same factory shows
            // the Nombre of whichever row item the cell ends up in.
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Nombre"));
            // The date, alert date, code and name cells bind this same AlertaBrush, so they all
            // change color together for one row.
            tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("AlertaBrush"));
            return tb;
        }

        // Botón editar (lápiz) de fila
        private static Control BtnEditarFactory(IServiceProvider _)
        {
            var b = new Button
            {
                Padding = new Avalonia.Thickness(7, 3, 7, 3),
                Margin = new Avalonia.Thickness(4, 2, 4, 2),
            };
            b.Classes.Add("icono");
            b.Classes.Add("plano");
            b.Classes.Add("ca-punto");
            // As with the delete button, Tag is the row item itself, not a property of it.
            b.Bind(Button.TagProperty, new Avalonia.Data.Binding());
            Avalonia.Controls.ToolTip.SetTip(b, "Editar");

            var ps = new PathIcon { Width = 12, Height = 12 };
            // Looked up the same way as IconQuitar, so the icon stays empty until it is attached
            // where IconEditar resolves.
            ps.Bind(PathIcon.DataProperty, ps.GetResourceObservable("IconEditar"));
            b.Content = ps;
            return b;
        }

        // <TextBlock Text="{Binding SiguienteFechaAlerta}" FontWeight="SemiBold"
        //            Foreground="{Binding AlertaBrush}" .../>
        private static Control TbFechaAlertaFactory(IServiceProvider _)
        {
            var tb = new TextBlock
            {
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0, 8, 0),
            };
            // The text is the next alert date rather than FechaAsignada, but the color source is
            // the same row brush.
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("SiguienteFechaAlerta"));
            tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("AlertaBrush"));
            return tb;
        }

        // <TextBlock Text="{Binding FechaAsignada}" FontWeight="SemiBold" .../>
        private static Control TbFechaFactory(IServiceProvider _)
        {
            var tb = new TextBlock
            {
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0, 8, 0),
            };
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("FechaAsignada"));
            tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("AlertaBrush"));
            return tb;
        }

        // <Button Classes="icono plano ca-nc" Tag="{Binding}" ToolTip.Tip="Abrir" .../>
        private static Control BtnAbrirFactory(IServiceProvider _)
        {
            var b = new Button
            {
                Padding = new Avalonia.Thickness(7, 3, 7, 3),
                Margin = new Avalonia.Thickness(4, 2, 4, 2),
            };
            b.Classes.Add("icono");
            b.Classes.Add("plano");
            // Besides this class and the tooltip, the button is built exactly like the one from
            // BtnEditarFactory: same padding, margin, icon size and IconEditar resource.
            b.Classes.Add("ca-nc");
            b.Bind(Button.TagProperty, new Avalonia.Data.Binding());
            Avalonia.Controls.ToolTip.SetTip(b, "Abrir");

            var ps = new PathIcon { Width = 12, Height = 12 };
            ps.Bind(PathIcon.DataProperty, ps.GetResourceObservable("IconEditar"));
            b.Content = ps;
            return b;
        }

        // <TextBlock Text="{Binding CodigoMostrar}" FontWeight="SemiBold" .../>
        private static Control TbCodigoFactory(IServiceProvider _)
        {
            var tb = new TextBlock
            {
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0, 8, 0),
            };
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("CodigoMostrar"));
            tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("AlertaBrush"));
            return tb;
        }

        // <TextBlock Text="{Binding NombreMostrar}" FontWeight="Bold"
        //            HorizontalAlignment="Stretch" VerticalAlignment="Center"
        //            Margin="8,0,8,0"/>
        private static Control TbNombreFactory(IServiceProvider _)
        {
            var tb = new TextBlock
            {
                FontWeight = Avalonia.Media.FontWeight.Bold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0, 8, 0),
            };
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("NombreMostrar"));
            tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("AlertaBrush"));
            return tb;
        }

        // <TextBlock Text="{Binding URL}" FontWeight="SemiBold"
        //            Foreground="{Binding ColorSimbolico}"
        //            VerticalAlignment="Center" Margin="8,0,8,0"/>
        private static Control TbSimboloFactory(IServiceProvider _)
        {
            var tb = new TextBlock
            {
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0, 8, 0),
            };
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("URL"));
            // This cell binds ColorSimbolico instead of AlertaBrush, so it does not follow the
            // row's alert color.
            tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("ColorSimbolico"));
            return tb;
        }
    }
}
