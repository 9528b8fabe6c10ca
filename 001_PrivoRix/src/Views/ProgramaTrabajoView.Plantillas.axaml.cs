/*
 * Builds three of this view's item templates in code instead of markup: a checkable row, an
 * occupancy card, and a six-column items panel. The templates are static fields, so every instance
 * of the view shares them. Each item template builds a fresh control tree per item and binds its
 * parts by property name to that item's data context. A bound name that the item does not have
 * leaves that part empty. A helper reports whether the left button is held over the control that
 * raised a pointer event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProgramaTrabajoView : UserControl
{
    // Ligne cochable : case, libellé et pastille.
    public static readonly FuncDataTemplate<object> ModeleLigneCochable = new FuncDataTemplate<object>((_, _) =>
    {
        // The columns hold the checkbox at its natural width, the label across the remaining
        // width, and the pill at its natural width on the right.
        var grille = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(4, 1)
        };

        var caseACocher = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // IsChecked binds two-way by default, so ticking the box writes back to EstCoche.
        caseACocher.Bind(ToggleButton.IsCheckedProperty, new Binding("EstCoche"));
        grille.Children.Add(caseACocher);

        var libelle = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
        Grid.SetColumn(libelle, 1);
        libelle.Bind(TextBlock.TextProperty, new Binding("Libelle"));
        grille.Children.Add(libelle);

        var pastille = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pastille, 2);
        // When AfficherPastille is false, the pill is hidden and takes no layout space, so the
        // label gets its width.
        pastille.Bind(Visual.IsVisibleProperty, new Binding("AfficherPastille"));
        // The pill's appearance comes from styles that match these class names.
        pastille.Classes.Add("pill");
        pastille.Classes.Add("azul");
        var textePastille = new TextBlock { FontSize = 11 };
        textePastille.Bind(TextBlock.TextProperty, new Binding("Pastille"));
        pastille.Child = textePastille;
        grille.Children.Add(pastille);

        return grille;
    });

    // Carte d'occupation : titre, valeur, barre de progression et détail.
    public static readonly FuncDataTemplate<object> ModeleCarteOccupation = new FuncDataTemplate<object>((_, _) =>
    {
        var carte = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6),
            Margin = new Thickness(0, 0, 0, 3)
        };
        carte.Bind(Border.BackgroundProperty, new Binding("Fond"));

        var pile = new StackPanel { Spacing = 3 };
        carte.Child = pile;

        var entete = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The title wraps in the star column, so a long title never pushes the value out of its
        // Auto column.
        var titre = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        titre.Bind(TextBlock.TextProperty, new Binding("Titre"));
        titre.Bind(TextBlock.FontWeightProperty, new Binding("GraisseTitre"));
        entete.Children.Add(titre);

        var valeur = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(valeur, 1);
        valeur.Bind(TextBlock.TextProperty, new Binding("ValeurLibelle"));
        // The value text and the progress bar both bind to Couleur, so they always share one
        // colour.
        valeur.Bind(TextBlock.ForegroundProperty, new Binding("Couleur"));
        entete.Children.Add(valeur);
        pile.Children.Add(entete);

        // With Maximum at 100, Pourcentage is read on a 0–100 scale. For example, 45 fills 45% of
        // the bar, and values outside the range are clamped.
        var barre = new ProgressBar
        {
            Maximum = 100,
            Height = 4,
            MinHeight = 4,
            CornerRadius = new CornerRadius(2)
        };
        barre.Bind(RangeBase.ValueProperty, new Binding("Pourcentage"));
        barre.Bind(TemplatedControl.ForegroundProperty, new Binding("Couleur"));
        pile.Children.Add(barre);

        var detail = new TextBlock { FontSize = 11, Opacity = 0.65 };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        pile.Children.Add(detail);

        return carte;
    });

    // Panneau en grille de six colonnes.
    public static readonly FuncTemplate<Panel?> PanneauSixColonnes = new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 6 });

    private bool PointerPressePlusieursCellules(object? sender, PointerEventArgs e)
    {
        // This is true only for a Control sender with the left button down, and false for any
        // other sender or button.
        if (sender is Control control && e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return true;
        }
        return false;
    }
}
