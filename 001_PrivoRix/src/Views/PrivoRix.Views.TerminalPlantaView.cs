/*
 * Builds in code one full-width button that shows an item's title, user label and message, all
 * bound by path to the button's data context. Its Tag holds that context object itself, and a
 * two-column grid keeps the message at the right beside the stacked texts.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
namespace PrivoRix.Views {
    public partial class TerminalPlantaView : global::Avalonia.Controls.UserControl {
        private partial class XamlClosure_269
        {
            /// <summary>
            /// The serviceProvider argument is not read here, so the returned button depends only
            /// on the data context it later receives.
            /// </summary>
            public static object Build_6(global::System.IServiceProvider serviceProvider)
            {
                var bouton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    MinHeight = 58,
                    Padding = new Thickness(14, 8, 14, 8),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                bouton.Classes.Add("tp-control");
                // A Binding with no path targets the whole data context, so Tag gets the same
                // object whose Titre and other properties feed the texts below.
                bouton.Bind(Control.TagProperty, new Binding());

                var grille = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                bouton.Content = grille;

                var pile = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                grille.Children.Add(pile);

                var textBlockTitre = new TextBlock
                {
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold
                };
                textBlockTitre.Bind(TextBlock.TextProperty, new Binding("Titre"));
                pile.Children.Add(textBlockTitre);

                var textBlockLib = new TextBlock
                {
                    FontSize = 14
                };
                textBlockLib.Bind(TextBlock.TextProperty, new Binding("LibelleUtilisateur"));
                textBlockLib.Classes.Add("label");
                pile.Children.Add(textBlockLib);

                var textBlockMessage = new TextBlock
                {
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(textBlockMessage, 1);
                textBlockMessage.Bind(TextBlock.TextProperty, new Binding("MessageErreur"));
                // The source sets the message's colour as well as its text, so a message can
                // change colour without any change to this view.
                textBlockMessage.Bind(TextBlock.ForegroundProperty, new Binding("CouleurMessage"));
                grille.Children.Add(textBlockMessage);

                return bouton;
            }
        }
    }
}
