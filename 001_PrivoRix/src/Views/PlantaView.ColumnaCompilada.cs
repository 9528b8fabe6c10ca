/*
 * Builds in code the visual tree for one board column: a rounded Border holding a header row
 * (icon, title, counter) above an ItemsControl of cards. Build_5 creates the column and passes its
 * service provider on to Build_6 for the wrapping items panel and to Build_7 for each
 * TarjetaPlantaRow card. Every binding resolves by property name against the column's DataContext.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;
namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
	private partial class XamlClosure_190
	{
		/// <summary>
		/// Each call returns a new, unparented Border, so every column gets its own tree and
		/// bindings.
		/// </summary>
		public static object Build_5(IServiceProvider serviceProvider)
		{
			Border border = new Border
			{
				Classes = 
				{
					"columna"
				},
				CornerRadius = new CornerRadius(9.0, 9.0, 9.0, 9.0),
				[!Border.BackgroundProperty] = new Binding("FondoColumna"),
				Padding = new Thickness(6.0, 6.0, 6.0, 6.0),
				Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
				MinHeight = 64.0,
				Child = new StackPanel
				{
					Spacing = 5.0,
					Children = 
					{
						new Grid
						{
							// Auto, Star, Auto: the icon and counter keep their natural width and
							// the title takes the rest, so a long title is trimmed with an
							// ellipsis instead of pushing the counter out.
							ColumnDefinitions = new ColumnDefinitions
							{
								new ColumnDefinition(0.0, GridUnitType.Auto),
								new ColumnDefinition(1.0, GridUnitType.Star),
								new ColumnDefinition(0.0, GridUnitType.Auto)
							},
							Children = 
							{
								new PathIcon
								{
									Width = 13.0,
									Height = 13.0,
									Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
									[!PathIcon.DataProperty] = new Binding("GeoIcono"),
									[!TemplatedControl.ForegroundProperty] = new Binding("ColorTitulo")
								},
								new TextBlock
								{
									[Grid.ColumnProperty] = 1,
									FontWeight = FontWeight.SemiBold,
									FontSize = 12.0,
									TextTrimming = TextTrimming.CharacterEllipsis,
									VerticalAlignment = VerticalAlignment.Center,
									[!TextBlock.TextProperty] = new Binding("Titulo")
								},
								new TextBlock
								{
									[Grid.ColumnProperty] = 2,
									Classes = 
									{
										"label"
									},
									FontSize = 11.0,
									VerticalAlignment = VerticalAlignment.Center,
									[!TextBlock.TextProperty] = new Binding("Contador")
								}
							}
						},
						new ItemsControl
						{
							ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_6(serviceProvider)),
							ItemTemplate = new FuncDataTemplate<TarjetaPlantaRow>((_, _) => (Control)Build_7(serviceProvider)),
							[!ItemsControl.ItemsSourceProperty] = new Binding("Items")
						}
					}
				}
			};
			// Toggles the "destino" class from the Destino binding, so styles selecting that class
			// apply only while it is true.
			border.BindClass("destino", new Binding("Destino"), null);
			return border;
		}

		/// <summary>
		/// The FuncTemplate calls this for each ItemsControl, giving 6-unit gaps between cards and
		/// between wrapped lines.
		/// </summary>
		public static object Build_6(IServiceProvider serviceProvider)
		{
			WrapPanel wrapPanel = new WrapPanel();
			((ISupportInitialize)wrapPanel).BeginInit();
			// Template priority ranks below local values, so a value set directly on the panel
			// overrides these spacings.
			wrapPanel.SetValue(WrapPanel.ItemSpacingProperty, 6.0, BindingPriority.Template);
			wrapPanel.SetValue(WrapPanel.LineSpacingProperty, 6.0, BindingPriority.Template);
			((ISupportInitialize)wrapPanel).EndInit();
			return wrapPanel;
		}
	}
}
