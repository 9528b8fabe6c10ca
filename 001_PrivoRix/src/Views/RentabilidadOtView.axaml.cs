using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class RentabilidadOtView : UserControl
    {
        public RentabilidadOtView()
        {
            InitializeComponent();
            // The dialog callback is attached when a RentabilidadOtViewModel arrives, so a view
            // model set later still gets it.
            DataContextChanged += Vue_DataContextChanged;
            this.FindControl<DataGrid>("GrilleLignes")!
                .LoadingRow += LoadingRow_Handler;

            // Branche le clic droit « Retirer la coche » sur la grille. Câblé
            // en code-behind (EventSetter rejeté par le compilateur Avalonia).
            PrepareGridForRetirerMenu();
        }

        private void Vue_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is RentabilidadOtViewModel vm)
                vm.HistoriqueCocheDemande = txt =>
                {
                    // The dialog's result is discarded and any exception is swallowed, so a
                    // failing dialog never reaches the view model.
                    try { _ = DialogCochageHistorique.ShowDialog(VisualRoot as Window, txt); }
                    catch { }
                };
        }

        /// <summary>
        /// À chaque ligne de la grille non cochée (ReadOnly = true), on grise le fond via
        /// ClasseCss — <see cref="NonCocheeReadOnlyBackgroundConverter"/>. Ligne rouge par défaut,
        /// ligne jaune pour un ajout recouvrement, ligne bleue pour un ajout incorporé.
        /// </summary>
        private void LoadingRow_Handler(object? sender, DataGridRowEventArgs e)
        {
            try
            {
                if (e.Row.DataContext is not LigneEvaluation row) return;

                // The DataGrid reuses row containers, so an editable row may still carry a tinted
                // class from an earlier read-only item.
                if (!row.IsReadOnly)
                {
                    // Ligne normale (routage national ou connexe) : retire les classes des styles grisés.
                    e.Row.Classes.Remove("non-cochee-reado");
                    e.Row.Classes.Remove("ligne-ajout-reado");
                    e.Row.Classes.Remove("ligne-incorpore-reado");
                    return;
                }

                // Classes CSS partagées (DataGrid.axaml). On clear d'abord le style inverse
                // pour éviter le conflit de priorité entre les deux sélecteurs Avalonia.
                // Jaune = ajout recouvrement, bleu = ajout incorporé, rouge sinon.
                e.Row.Classes.Remove("ligne-ajout-reado");
                e.Row.Classes.Remove("ligne-incorpore-reado");
                e.Row.Classes.Remove("non-cochee-reado");
                // Exactly one tint class is applied: ClasseCss "ligne-ajout" gives yellow,
                // "ligne-incorpore" gives blue, and anything else, including null, gives red.
                e.Row.Classes.Add(row.ClasseCss switch
                {
                    "ligne-ajout"     => "ligne-ajout-reado",
                    "ligne-incorpore" => "ligne-incorpore-reado",
                    _                 => "non-cochee-reado"
                });
            }
            catch { }
        }

        /// <summary>
        /// Met à jour le ContextMenu de la grille à chaque clic (cible = ligne sous la souris
        /// ou ligne sélectionnée). Le code est dynamique (pas de binding compilé) pour ne pas
        /// toucher au XAML généré.
        /// </summary>
        private void PrepareGridForRetirerMenu()
        {
            var grid = this.FindControl<DataGrid>("GrilleLignes");
            if (grid == null) return;
            // The handler is added only after the template is applied, once the grid's visual
            // parts exist.
            grid.TemplateApplied += (_, _) =>
            {
                // Bulle le clic vers le ContextMenu → re-évalue la visibilité de "Retirer la coche".
                grid.AddHandler(InputElement.PointerPressedEvent,
                    (_, _) => MettreAJourRetirerCoche(grid),
                    Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
            };
        }

        /// <summary>Visibilité d'"Excel" : toujours visible ; activée/désactivée selon la provenance des lignes.</summary>
        private static void MettreAJourExcel(MenuItem mi, DataGrid grid)
        {
            // Only LigneEvaluation items count. A source that holds other objects leaves Excel
            // disabled, with the tooltip explaining why.
            bool actif = grid.ItemsSource is System.Collections.IEnumerable src
                         && src.Cast<object>().Any(r => r is LigneEvaluation);
            mi.IsEnabled = actif;
            mi.ToolTip = actif ? null
                : "Aucune ligne affichée — lancez une évaluation ou rechargez un devis sauvegardé.";
        }

        private static void MettreAJourRetirerCoche(DataGrid grid)
        {
            if (grid.ContextMenu is not ContextMenu cm) return;
            // If "GescomIcons" is not found, ctx is null and is passed to Build unchanged.
            dynamic ctx = grid.TryFindResource("GescomIcons", out var o) ? (dynamic)o! : null;

            // Toutes les cibles cliquées : celle du clic droit (sous la souris) en priorité,
            // sinon la ligne sélectionnée (clavier). Voir RetirerCocheService.ResoudreCibles.
            var cibles = RetirerCocheService.ResoudreCibles(grid);
            if (cibles.Count == 0)
            {
                // Pas de sélection : on vide et on désactive le menu.
                cm.ItemsSource = MenuContextuelLignes.Build(ctx, new LigneEvaluation[0]);
                cm.IsEnabled = false;
                return;
            }

            // Menu unifié en deux libellés identiques aux vues connexes (voir
            // MenuContextuelLignes) : la liste des cibles sert seulement de détecteur et de
            // périmètre d'action. Le partage des clés garantit des libellés stables.
            cm.ItemsSource = MenuContextuelLignes.Build(ctx, cibles);
            cm.IsEnabled = true;

            dynamic mi;
            mi = MenuContextuelLignes.Retirer(cm);
            // The Excel item is only re-evaluated when there are targets. With none, the whole
            // menu is already disabled.
            MettreAJourExcel(MenuContextuelLignes.Excel(cm), grid);
            // The Tag holds the targets resolved at this click, so "Retirer" acts on the same set
            // the menu was built from.
            if (mi is MenuItem mItem) mItem.Tag = cibles;
        }
    }
}
