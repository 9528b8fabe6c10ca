/*
 * Builds one row of a product sales report in code: a Border with a bottom rule that holds an
 * eleven-column Grid, whose first column is a name-and-warning panel and whose other ten columns
 * are bound text cells. The local helpers pair BeginInit and PushParent with PopParent and
 * EndInit, so each control is opened, filled and closed inside its parent. Each binding or
 * resource value is produced by setting context.ProvideTargetProperty just before ProvideValue and
 * clearing it just after.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;

namespace PrivoRix.Views;

public partial class ReporteVentasProductosView : UserControl
{
    private partial class XamlClosure_247
    {
        /// <summary>
        /// Returns the finished Border. The context from CreateContext is shared by all the local
        /// functions below.
        /// </summary>
        public static object? Build_4(IServiceProvider sp)
        {
            var context = CreateContext(sp);

            CompiledBinding ProvideCompiled(IPropertyInfo property, object target)
            {
                var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                // The target property is set only for this one ProvideValue call and then cleared,
                // so a later extension never sees a stale target.
                context.ProvideTargetProperty = target;
                CompiledBinding binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            BindingBase ProvideDynamic(string key, AvaloniaProperty target)
            {
                var extension = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = target;
                BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            // Opens a TextBlock with class "cel" and leaves it on the parent stack. Every call
            // must be matched by EndCell. A null column leaves Grid.Column unset, which suits
            // cells placed in a StackPanel.
            TextBlock BeginCell(Controls children, int? column)
            {
                var cell = new TextBlock();
                ((ISupportInitialize)cell).BeginInit();
                children.Add(cell);
                context.PushParent(cell);
                if (column.HasValue)
                    Grid.SetColumn(cell, column.Value);
                cell.Classes.Add("cel");
                return cell;
            }

            // Also used for non-TextBlock controls. It must run in reverse order of opening, so
            // children are closed before their parents.
            void EndCell(Control cell)
            {
                context.PopParent();
                ((ISupportInitialize)cell).EndInit();
            }

            void AddRightCell(Controls children, int column, IPropertyInfo text)
            {
                TextBlock cell = BeginCell(children, column);
                cell.Classes.Add("der");
                cell.Bind(TextBlock.TextProperty, ProvideCompiled(text, TextBlock.TextProperty));
                EndCell(cell);
            }

            // The "muted" class, and "neg" when withNegative is true, are bound to the same two
            // properties for every cell that calls this, so those classes switch on the same
            // conditions across all these columns.
            void AddMutedCell(Controls children, int column, IPropertyInfo text, bool withNegative)
            {
                TextBlock cell = BeginCell(children, column);
                cell.Classes.Add("der");
                cell.BindClass("muted", ProvideCompiled(XamlIlHelpers.dnwp(), "class:muted"), null);
                if (withNegative)
                    cell.BindClass("neg", ProvideCompiled(XamlIlHelpers.dnwv(), "class:neg"), null);
                cell.Bind(TextBlock.TextProperty, ProvideCompiled(text, TextBlock.TextProperty));
                EndCell(cell);
            }

            var border = new Border();
            // The Border is both the intermediate root and the value returned, so everything below
            // is parented under it.
            context.IntermediateRoot = border;
            ((ISupportInitialize)border).BeginInit();
            context.PushParent(border);
            border.Bind(Border.BorderBrushProperty, ProvideDynamic("LineaSuave", Border.BorderBrushProperty));
            border.BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0);
            border.Padding = new Thickness(0.0, 4.0, 0.0, 4.0);

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            border.Child = grid;
            context.PushParent(grid);
            // One star column plus ten pixel columns gives the capacity of 11. The pixel widths
            // add up to 988, so the name column gets whatever width remains beyond 988 pixels.
            var columns = new ColumnDefinitions { Capacity = 11 };
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            foreach (double width in new[] { 86.0, 72.0, 116.0, 116.0, 116.0, 122.0, 100.0, 96.0, 80.0, 84.0 })
                columns.Add(new ColumnDefinition(new GridLength(width, GridUnitType.Pixel)));
            grid.ColumnDefinitions = columns;

            var namePanel = new StackPanel();
            ((ISupportInitialize)namePanel).BeginInit();
            grid.Children.Add(namePanel);
            context.PushParent(namePanel);
            Grid.SetColumn(namePanel, 0);
            namePanel.Orientation = Orientation.Horizontal;
            namePanel.Spacing = 5.0;
            namePanel.Margin = new Thickness(4.0, 0.0, 4.0, 0.0);

            // The margin is set to zero here, after the "cel" class has already been added by
            // BeginCell.
            TextBlock nameCell = BeginCell(namePanel.Children, null);
            nameCell.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
            nameCell.Bind(TextBlock.TextProperty, ProvideCompiled(XamlIlHelpers.dnwd(), TextBlock.TextProperty));
            EndCell(nameCell);

            var warningIcon = new PathIcon();
            ((ISupportInitialize)warningIcon).BeginInit();
            namePanel.Children.Add(warningIcon);
            context.PushParent(warningIcon);
            var iconResource = new StaticResourceExtension("IconAlerta");
            // The icon geometry is looked up once with StaticResourceExtension. Unlike the
            // brushes, it does not follow later changes to the resource.
            context.ProvideTargetProperty = PathIcon.DataProperty;
            object iconData = iconResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.dwcb(warningIcon, iconData);
            warningIcon.Width = 12.0;
            warningIcon.Height = 12.0;
            // The warning icon's visibility is bound, so it shows only for rows where that bound
            // value is true.
            warningIcon.Bind(Visual.IsVisibleProperty, ProvideCompiled(XamlIlHelpers.dnwf(), Visual.IsVisibleProperty));
            warningIcon.Bind(TemplatedControl.ForegroundProperty, ProvideDynamic("TextoAdvertencia", TemplatedControl.ForegroundProperty));
            warningIcon.VerticalAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(warningIcon, "Parte de las ventas de este producto no tiene costo cargado");
            EndCell(warningIcon);

            EndCell(namePanel);

            AddRightCell(grid.Children, 1, XamlIlHelpers.dnwh());

            // Column 2 is the only grid cell without the "der" class.
            TextBlock plainCell = BeginCell(grid.Children, 2);
            plainCell.Bind(TextBlock.TextProperty, ProvideCompiled(XamlIlHelpers.dnwj(), TextBlock.TextProperty));
            EndCell(plainCell);

            AddRightCell(grid.Children, 3, XamlIlHelpers.dnwl());
            AddRightCell(grid.Children, 4, XamlIlHelpers.dnwn());
            AddMutedCell(grid.Children, 5, XamlIlHelpers.dnwr(), false);
            AddMutedCell(grid.Children, 6, XamlIlHelpers.dnwt(), false);
            // Columns 7 through 10 also take the bound "neg" class, while columns 5 and 6 take
            // only "muted".
            AddMutedCell(grid.Children, 7, XamlIlHelpers.dnwx(), true);
            AddMutedCell(grid.Children, 8, XamlIlHelpers.dnwz(), true);
            AddMutedCell(grid.Children, 9, XamlIlHelpers.dnxb(), true);
            AddMutedCell(grid.Children, 10, XamlIlHelpers.dnxd(), true);

            // The grid is closed before the border because it was pushed after it.
            EndCell(grid);
            EndCell(border);
            return border;
        }
    }
}
