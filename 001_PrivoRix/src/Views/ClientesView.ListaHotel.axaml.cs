/*
 * Customer screen logic: it loads customers from ClientsService into _todos, and AppliquerFiltre
 * filters and sorts that cache into LstClients. It also saves status changes made inline, and it
 * runs an add/edit form whose mode comes from _editId and whose supplier-parent choice maps
 * through _parentIds. Clicking a customer swaps the list for a detail view built in code from
 * GetHistorique. The constructor must create or migrate the Customers table before the XAML loads,
 * so later service calls find every column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class ClientesView : UserControl
    {
        // cache listas
        private List<Client> _todos = new();

        /// <summary>
        /// Creates the table before InitializeComponent, so any handler raised while the XAML loads
        /// already has the schema.
        /// </summary>
        public ClientesView()
        {
            EnsureTables();
            InitializeComponent();
        }

        /// <summary>
        /// Configures Db with a default file name only if nothing else has set it up yet.
        /// </summary>
        private void EnsureTables()
        {
            if (!Db.IsConfigured) Db.Configure("Gescom.db");
            using var c = Db.OpenConnection();
            Db.Exec(c, @"CREATE TABLE IF NOT EXISTS Customers(
                CustomerID INTEGER PRIMARY KEY AUTOINCREMENT,
                Nom TEXT,
                Email TEXT,
                Telephone TEXT,
                AdresseFacturation TEXT,
                AdresseLivraison TEXT,
                MahFilleId INTEGER,
                Statut TEXT DEFAULT 'Eleve',
                Temps TEXT
            );");
            // Migration : ajoute les colonnes manquantes sur bases existantes
            TryAlter(c, "ALTER TABLE Customers ADD COLUMN Telephone TEXT");
            // On a fresh database the CREATE above already has these columns, so each ALTER fails
            // and TryAlter ignores it; on an older table only the missing columns get added.
            TryAlter(c, "ALTER TABLE Customers ADD COLUMN AdresseLivraison TEXT");
            TryAlter(c, "ALTER TABLE Customers ADD COLUMN MahFilleId INTEGER");
            TryAlter(c, "ALTER TABLE Customers ADD COLUMN Statut TEXT");
            TryAlter(c, "ALTER TABLE Customers ADD COLUMN Temps TEXT");
        }
        /// <summary>
        /// Swallows every exception so the migration can run on every start and won't stop at a
        /// column that already exists.
        /// </summary>
        private void TryAlter(Microsoft.Data.Sqlite.SqliteConnection c, string sql)
        {
            try { Db.Exec(c, sql); } catch { /* colonne deja presente */ }
        }

        /// <summary>
        /// Shows the count and then reloads the cache, so the label and the list come from two
        /// separate service calls.
        /// </summary>
        private void Refresh()
        {
            // Chargement synchrone : la table Customers est une simple liste locale.
            var n = ClientsService.Count();
            // Pluralizes by hand: 0 gives the empty message, 1 gives "1 client", 3 gives "3
            // clients".
            if (LblCount != null) LblCount.Text = n == 0 ? "Aucun client pour l'instant" : n + " client" + (n > 1 ? "s" : "");
            // Replaces the whole cache; filtering and sorting always start again from this list
            // and never from what is on screen.
            _todos = ClientsService.Liste();
            AppliquerFiltre();
        }

        private void AppliquerFiltre()
        {
            // A null filter box acts as an empty query, so all cached customers pass.
            var q = (TxtFiltre?.Text ?? "").Trim();
            IEnumerable<Client> f = _todos;
            if (q.Length > 0)
            {
                // Filtre par mots-cles (AND sur le nom)
                var mots = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Every word must appear in the lowercased name, in any order: "du pont" matches
                // "Pont Du Lac" but not "Dupont Marie", which lacks the separate word "du". A
                // customer with a null name matches only an empty query.
                f = f.Where(k => { var hay = (k.Nom ?? "").ToLowerInvariant(); return mots.All(m => hay.Contains(m.ToLowerInvariant())); });
            }
            // A null combo counts as index 0, so the default order is by name; any index outside
            // 0–3 keeps the cache order.
            var sel = CmbTri?.SelectedIndex ?? 0;
            switch (sel)
            {
                case 0: f = f.OrderBy(k => (k.Nom ?? "").ToUpperInvariant()); break;   // Nom A-Z
                case 1: f = f.OrderByDescending(k => (k.Nom ?? "").ToUpperInvariant()); break; // Nom Z-A
                case 2: f = f.OrderByDescending(k => k.CustomerID); break;              // Plus recents
                // Orders by status rank first and then by name within the same rank.
                case 3: f = f.OrderBy(k => StatutRank(k.Statut)).ThenBy(k => (k.Nom ?? "").ToUpperInvariant()); break; // Statut
            }
            // Turning the result into a list fixes the result once, so the lazy query doesn't run
            // again each time the list control reads it.
            LstClients.ItemsSource = f.ToList();
        }

        /// <summary>
        /// A null status ranks as "Eleve" (2), and unknown values go last (3). The match only hits
        /// the spelling "fidele" with no accent, and ToLower follows the current culture.
        /// </summary>
        private int StatutRank(string? s) => (s ?? "Eleve").ToLower() switch
        {
            "vip" => 0, "fidele" => 1, "eleve" => 2, _ => 3,
        };

        // Edition inline du statut : sauvegarde a chaque changement dans la cellule
        private void OnStatutChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox cb) return;
            if (cb.DataContext is not Client k) return;
            if (cb.SelectedItem is not ComboBoxItem it) return;
            var newStat = it.Content?.ToString() ?? "Eleve";
            // Nothing is saved when the chosen item equals the stored status, with null counted as
            // "Eleve".
            if (newStat == (k.Statut ?? "Eleve")) return; // pas de vrai changement
            try
            {
                // The database is written before the in-memory customer changes, so a failed save
                // leaves k.Statut as it was and only shows the error.
                ClientsService.SetStatut(k.CustomerID, newStat);
                k.Statut = newStat;
                if (LblCount != null) LblCount.Text = "Statut mis a jour pour " + (k.Nom ?? ("client #" + k.CustomerID));
            }
            catch (Exception ex) { if (LblCount != null) LblCount.Text = "Erreur : " + ex.Message; }
        }

        /// <summary>
        /// Both the sort combo and the filter call the same pass over _todos, so neither needs to
        /// reload from the database.
        /// </summary>
        private void OnTriFiltreChanged(object? sender, SelectionChangedEventArgs e) => AppliquerFiltre();
        private void OnSearch() => AppliquerFiltre();
        private void OnSearchKey(object? sender, Avalonia.Input.KeyEventArgs e) { if (e.Key == Avalonia.Input.Key.Enter) OnSearch(); }

        // Recherche depot : Entree = lancer la recherche
        private void OnSearchDepotKey(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Enter starts the search here; other keys do nothing in this handler.
            if (e.Key == Avalonia.Input.Key.Enter) Rechercher();
        }

        // Clear (x) de la recherche depot
        private void OnClearSearchDepot(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Empties the text, closes the suggestion popup and hides the clear button before
            // searching again with an empty query.
            if (TxtSearchDepot != null) TxtSearchDepot.Text = "";
            if (AutoSearchPopup != null) AutoSearchPopup.IsOpen = false;
            if (BtnClearSearchDepot != null) BtnClearSearchDepot.IsVisible = false;
            Rechercher();
        }

        private void OnNouveauClient()
        {
            // Navigation vers la page Nouveau Client (style Ajouter)
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow is PrivoRix.Views.MainWindow mw)
            {
                // Replaces the main window's whole body content, so this view is dropped rather
                // than hidden.
                mw.Body.Content = new NouveauClientView();
            }
        }

        // Affiche un cadre "Ajouter client" centre dans la grille
        private void ShowAddClientForm()
        {
            // _editId = -1 puts the form in creation mode; OnSaveClient only takes the edit branch
            // when the id is above 0.
            if (AddClientPanel == null) return;
            _editId = -1;
            TxtNomClient.Text = ""; TxtCiviliteClient.Text = "Mme";
            TxtEmail.Text = ""; TxtAdresseFact.Text = ""; TxtAdresseLiv.Text = ""; TxtAdresseLiv.IsVisible = false;
            CheckLivDiff.IsChecked = false; CheckFournisseur.IsChecked = false;
            ParentPanel.IsVisible = false; LabelRef.IsVisible = false; LabelNomClient.IsVisible = true;
            RedimClientForm(false);
            AddClientPanel.IsVisible = true;
            grdClientsPane.IsVisible = false;
            TxtNomClient.Focus();
        }
        /// <summary>
        /// Fills the form from the customer. Stored addresses are decoded back to one line per " ·
        /// ", and the delivery box is ticked only when a delivery address holds more than blanks.
        /// </summary>
        private void ShowEditClientForm(Client k)
        {
            if (AddClientPanel == null) return;
            _editId = k.CustomerID;
            TxtNomClient.Text = k.Nom; TxtCiviliteClient.Text = "Mme";
            TxtEmail.Text = k.Email ?? "";
            TxtAdresseFact.Text = DecodeMultiline(k.AdresseFacturation);
            TxtAdresseLiv.Text = DecodeMultiline(k.AdresseLivraison);
            CheckLivDiff.IsChecked = !string.IsNullOrWhiteSpace(k.AdresseLivraison);
            CheckFournisseur.IsChecked = false;
            ParentPanel.IsVisible = false; LabelRef.IsVisible = false; LabelNomClient.IsVisible = true;
            RedimClientForm(false);
            AddClientPanel.IsVisible = true;
            grdClientsPane.IsVisible = false;
            // Called by hand because the checkbox was set in code, so the delivery fields'
            // visibility must be brought in line with it.
            OnLivDiffChanged(this, new RoutedEventArgs());
            TxtNomClient.Focus();
        }
        private void OnLivDiffChanged(object? sender, RoutedEventArgs e)
        {
            // Both the text box and its panel follow the checkbox; a null or unset check counts as
            // unchecked.
            if (TxtAdresseLiv != null) TxtAdresseLiv.IsVisible = CheckLivDiff?.IsChecked == true;
            if (AdrLivPanel != null) AdrLivPanel.IsVisible = CheckLivDiff?.IsChecked == true;
        }
        private void OnFournisseurChanged(object? sender, RoutedEventArgs e)
        {
            // Supplier mode shows the parent picker and the reference label instead of the name
            // label, enlarges the card, and loads the parent list only when it turns on.
            var f = CheckFournisseur?.IsChecked == true;
            if (ParentPanel != null) ParentPanel.IsVisible = f;
            if (LabelRef != null) LabelRef.IsVisible = f;
            if (LabelNomClient != null) LabelNomClient.IsVisible = !f;
            RedimClientForm(f);            // agrandit vraiment le cadre (fournisseur)
            if (f) LoadParents();
        }

        // Bascule le cadre client entre taille normale et fournisseur : elargit ET allonge
        private void RedimClientForm(bool fournisseur)
        {
            // Card sizes: 600×840 in supplier mode, 480×680 otherwise.
            if (AddClientFormCard == null) return;
            AddClientFormCard.Width = fournisseur ? 600 : 480;
            AddClientFormCard.Height = fournisseur ? 840 : 680;
        }

        // Adresse multi-ligne stockee sur une ligne (\n -> ' · ')
        private static string EncodeMultiline(string? s) => (s ?? "").Trim().Replace("\r\n", "\n").Replace("\n", " · ");
        /// <summary>
        /// Reverses EncodeMultiline: "12 rue\r\nParis" is stored as "12 rue · Paris" and comes back
        /// as "12 rue\nParis", with the Windows line end turned into "\n".
        /// </summary>
        private static string DecodeMultiline(string? s) => (s ?? "").Replace(" · ", "\n");

        /// <summary>
        /// Rebuilds _parentIds so that each index matches the same index in CmbParent's names;
        /// OnSaveClient relies on that match.
        /// </summary>
        private void LoadParents()
        {
            if (CmbParent == null) return;
            try
            {
                _parentIds.Clear();
                // The Add inside Select runs only while ToList goes through the list, which keeps
                // ids and names in the same order.
                var noms = ClientsService.ListeMaisons().Select(h => { _parentIds.Add(h.CustomerID); return h.Nom; }).ToList();
                CmbParent.ItemsSource = noms;
            }
            catch { }
        }

        /// <summary>
        /// A blank or all-space name ends the save quietly, with no message.
        /// </summary>
        private void OnSaveClient(object? sender, RoutedEventArgs e)
        {
            var nom = (TxtNomClient.Text ?? "").Trim();
            if (nom == "") return;
            // A parent id is taken only in supplier mode and when the selected index lies inside
            // _parentIds; otherwise the new customer gets no parent.
            int? parentId = CheckFournisseur.IsChecked == true && CmbParent.SelectedIndex >= 0 && CmbParent.SelectedIndex < _parentIds.Count
                ? _parentIds[CmbParent.SelectedIndex] : null;
            try
            {
                if (_editId > 0)
                {
                    // Editing saves the raw text with Modifier and then stores the encoded billing
                    // address. When the delivery box is unchecked it passes null for delivery.
                    ClientsService.Modifier(_editId, nom, TxtEmail.Text, TxtAdresseFact.Text);
                    ClientsService.SaveAdresses(_editId, EncodeMultiline(TxtAdresseFact.Text), CheckLivDiff.IsChecked == true ? EncodeMultiline(TxtAdresseLiv.Text) : null);
                    _editId = -1;
                }
                else
                {
                    // Creation passes the raw billing text to Ajouter and then writes only the
                    // encoded delivery address, passing null for billing.
                    int newId = ClientsService.Ajouter(nom, TxtEmail.Text, TxtAdresseFact.Text, parentId);
                    if (CheckLivDiff.IsChecked == true) ClientsService.SaveAdresses(newId, null, EncodeMultiline(TxtAdresseLiv.Text));
                }
                AddClientPanel.IsVisible = false;
                grdClientsPane.IsVisible = true;
                // Previent les autres vues qu'un client a change.
                try { PrivoRix.Services.EventBus.Instance.Publish(new PrivoRix.Services.DataChangedEvent("client", _editId > 0 ? _editId : -1)); } catch { }
            }
            catch (Exception ex) { if (LblCount != null) LblCount.Text = "Erreur : " + ex.Message; }
        }
        /// <summary>
        /// Closes the form without saving; the fields keep their values until the next Show call
        /// resets them.
        /// </summary>
        private void OnCancelClient(object? sender, RoutedEventArgs e)
        {
            AddClientPanel.IsVisible = false;
            grdClientsPane.IsVisible = true;
        }

        // Clic sur un client -> ouvre SA fiche (HistoriquePanel) dans la meme page,
        // sans bouton "retour" : la recherche depot remplace le grand menu.
        private void OnFicheClient(object? sender, RoutedEventArgs e)
        {
            // Works only for a Button whose DataContext is a Client. It hides the list, header and
            // empty-state panels and then shows every child of HistoriquePanel.
            if (sender is not Button b || b.DataContext is not Client k) return;
            if (LstClients != null) LstClients.IsVisible = false;
            if (CustomersHeaderPanel != null) CustomersHeaderPanel.IsVisible = false;
            if (CustomersEmptyPanel != null) CustomersEmptyPanel.IsVisible = false;
            // En-tete de fiche : nom centre
            if (DetailClientNom != null) DetailClientNom.Text = k.Nom;
            if (DetailClientHeader != null) DetailClientHeader.IsVisible = true;
            // The header is one of these children, so it becomes visible again here too.
            foreach (Control c in HistoriquePanel.Children) c.IsVisible = true;
            LoadHistoriqueClient(k.CustomerID);
        }

        // Ferme la fiche client ouverte (retour a la liste). Appele aussi
        // par la recherche depot quand on selectionne un client.
        private void CloseFicheClient()
        {
            // Hides every child except the header first, then hides the header by name, and
            // finally brings back the list header before refreshing.
            foreach (Control c in HistoriquePanel.Children)
                if (c != DetailClientHeader) c.IsVisible = false;
            if (DetailClientHeader != null) DetailClientHeader.IsVisible = false;
            if (CustomersHeaderPanel != null) CustomersHeaderPanel.IsVisible = true;
            // Restores the list view through RefreshView once the detail view is hidden.
            RefreshView();
        }

        // Etat replie/deplie du bloc "En chiffres" (persiste pendant la session)
        private bool _chiffresPlie = true;

        /// <summary>
        /// _chiffresPlie starts true, so the block begins collapsed; the button shows ▶ when
        /// collapsed and ▼ when open.
        /// </summary>
        private void ApplyChiffresState()
        {
            if (BtnChiffresToggle != null) BtnChiffresToggle.Content = _chiffresPlie ? "▶" : "▼";
            if (ChiffresPanel != null) ChiffresPanel.IsVisible = !_chiffresPlie;
        }

        private void OnToggleChiffres(object? sender, RoutedEventArgs e)
        {
            // The flag is a field, so the choice lasts while this view instance lives.
            _chiffresPlie = !_chiffresPlie;
            ApplyChiffresState();
        }

        // Charge l'historique (statistiques cumulees + 5 dernieres commandes livrees)
        // du client donne et l'affiche dans la fiche detaillee.
        private void LoadHistoriqueClient(int customerId)
        {
            // Clears the children and also the row and column definitions; without that, each
            // customer opened would add six more columns to the grid.
            if (HistoStatGrid != null) { HistoStatGrid.Children.Clear(); HistoStatGrid.ColumnDefinitions.Clear(); HistoStatGrid.RowDefinitions.Clear(); }
            if (HistoDerList != null) HistoDerList.Children.Clear();
            // Compteurs "En chiffres" visibles des l'ouverture de la fiche. Efface d'abord
            // (sinon l'ancien client reste affiche tant que le chargement detaille n'a pas fini).
            if (ChSejours != null) ChSejours.Text = "—";
            if (ChNuits != null) ChNuits.Text = "—";
            if (ChTarif != null) ChTarif.Text = "—";
            try
            {
                // Any exception from here on stops the rest of the build and is shown as red text
                // in the list area.
                var h = ClientsService.GetHistorique(customerId);
                DetailClientNom.Text = h.Nom;
                ChSejours.Text = h.NbSejours.ToString();
                ChNuits.Text = h.Nuits.ToString();
                // Rounded average of Nuits per stay using the decimal default rounding to even: 7
                // nights over 2 stays gives 3.5, then 4, while 5 over 2 gives 2.5, then 2. With no
                // stays or a result of 0 the label shows "—".
                var ein = h.NbSejours > 0 ? (long)Math.Round((decimal)h.Nuits / h.NbSejours) : 0L;
                ChTarif.Text = ein == 0 ? "—" : ein + " L";

                HistoStatGrid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto) { MinHeight = 42 });
                // Six equal star columns, one per AjouteStat call with columns 0 to 5.
                for (int i = 0; i < 6; i++) HistoStatGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                AjouteStat(0, "🐾", h.NbSejours, "séjour(s)");
                AjouteStat(1, "🌙", h.Nuits, "nuit(s) total");
                AjouteStat(2, "€", h.DepensesEur, "dépensés (€)");
                AjouteStat(3, "📅", h.PremierSejour?.ToString("dd/MM/yyyy") ?? "—", "premier séjour");
                AjouteStat(4, "📅", h.DernierSejour?.ToString("dd/MM/yyyy") ?? "—", "dernier séjour");
                // The age is in whole years from 60 months upward and in months below: 75 gives "6
                // ans", 59 gives "59 mois", and no age gives "?".
                AjouteStat(5, "🎂", h.EffChienMoisBadge ?? "—", h.EffChien == null ? "effectif chien" : ("chien · " + (h.AgeChienMois is int m ? (m >= 60 ? (m / 12) + " ans" : m + " mois") : "?")));

                // With no recent orders a single grey message replaces the cards; otherwise each
                // entry becomes a bordered row with date, name, acronym, amount and nights.
                if (h.Derniers.Count == 0)
                {
                    HistoDerList.Children.Add(new TextBlock { Text = "Aucune commande livrée.", FontSize = 16, Foreground = Avalonia.Media.Brush.Parse("#9A8876") });
                }
                else
                {
                    foreach (var d in h.Derniers)
                    {
                        var carte = new Border
                        {
                            BorderBrush = Avalonia.Media.Brush.Parse("#D4C4B5"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(6),
                            Padding = new Avalonia.Thickness(14, 8), Margin = new Avalonia.Thickness(0, 4),
                        };
                        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
                        sp.Children.Add(new TextBlock { Text = d.Date?.ToString("dd/MM/yyyy") ?? "—", FontWeight = FontWeight.Bold, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Width = 110 });
                        sp.Children.Add(new TextBlock { Text = d.T.Nom + " (" + d.T.Acronym + ")", FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Width = 190 });
                        sp.Children.Add(new TextBlock { Text = $"{d.Eur:0.00} € · {d.Nuits} nuit(s)", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Avalonia.Media.Brush.Parse("#1B4F72"), VerticalAlignment = VerticalAlignment.Center });
                        carte.Child = sp;
                        HistoDerList.Children.Add(carte);
                    }
                }
            }
            catch (Exception ex)
            {
                // Ne pas masquer l'erreur
                HistoDerList.Children.Add(new TextBlock { Text = "Erreur historique : " + ex.Message, FontSize = 13, Foreground = Avalonia.Media.Brush.Parse("#B0322B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            }
        }

        /// <summary>
        /// Builds one stat cell: the emoji and the bold value on one line, the label below, and the
        /// cell placed in the given column.
        /// </summary>
        private void AjouteStat(int col, string emoji, object valeur, string label)
        {
            var sp = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(14, 8) };
            var ligne = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            ligne.Children.Add(GetEmoji(emoji));
            ligne.Children.Add(new TextBlock { Text = valeur.ToString() ?? "—", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Avalonia.Media.Brush.Parse("#1B4F72"), VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(ligne);
            sp.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = Avalonia.Media.Brush.Parse("#1B4F72") });
            var b = new Border { Child = sp };

            // Filets verticaux entre les cases (sauf la derniere).
            var dernier = col >= 5;
            // Only columns 0 to 4 get a right border, which draws separators between cells and
            // none after the sixth.
            if (!dernier)
            {
                b.BorderBrush = TicketSep.Varm;
                b.BorderThickness = new Avalonia.Thickness(0, 0, 3, 0);
                b.Padding = new Avalonia.Thickness(16, 0);
            }
            else
            {
                b.Padding = new Avalonia.Thickness(16, 0);
            }

            // The column must be set before the cell is added, or all cells would land in column
            // 0.
            Grid.SetColumn(b, col);
            HistoStatGrid.Children.Add(b);
        }
    }
}
