using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Data;
using projetGroupy2Back.Security;

namespace projetGroupy2Back.Views;

public partial class OrdersView : UserControl
{
    // Vue WPF des commandes (préventes) du vendeur connecté.
    // Le modèle de vue Vm gère les données affichées et les filtres utilisateur.
    private readonly Vm _vm = new();

    /// <summary>
    /// Loaded can fire again whenever the control re-enters the visual tree, so the list reloads
    /// each time.
    /// </summary>
    public OrdersView()
    {
        InitializeComponent();

        // La grille prend directement le contenu du modèle de vue.
        DataContext = _vm;

        // Lors du chargement de la vue, on récupère les commandes en base.
        Loaded += async (_, _) => await _vm.LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Recharge manuellement les données depuis la base.
        await _vm.LoadAsync();
    }

    private void OrdersGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double clic sur une commande pour afficher la page de détails.
        if (_vm.SelectedOrder == null) return;

        // If the main window is not a MainWindow, the double click does nothing.
        if (Application.Current.MainWindow is MainWindow main)
        {
            main.ContentArea.Content = new OrderDetailView(_vm.SelectedOrder.IdPrevente);
        }
    }

    // Modèle de vue interne de OrdersView.
    // Il implémente INotifyPropertyChanged pour que WPF recalcule l'écran quand
    // une propriété change, par exemple lorsque l'utilisateur saisit dans la
    // barre de recherche.
    private sealed class Vm : INotifyPropertyChanged
    {
        // Collection observable brute contenant toutes les commandes chargées.
        public ObservableCollection<OrderRow> Orders { get; } = new();

        // Vue filtrée réellement affichée dans la DataGrid.
        private ICollectionView? _filteredOrders;

        // Valeur du filtre principal : ongoing, finished ou all.
        private string _selectedFilter = "ongoing";

        // Valeur du filtre expedition : done, pending ou all.
        private string _selectedExpeditionFilter = "all";

        // Texte de recherche globale saisi par l'utilisateur.
        private string _searchText = string.Empty;

        // Ligne de commande actuellement sélectionnée dans la DataGrid.
        private OrderRow? _selectedOrder;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The view is created on first access only. GetDefaultView returns the default view shared
        /// by every binding on Orders, so this filter applies wherever that collection is bound.
        /// </summary>
        public ICollectionView FilteredOrders =>
            _filteredOrders ?? (_filteredOrders = CreateView());

        public string SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                // SetField returns false for an unchanged value, which skips a Refresh that would
                // rerun Filter on every row.
                if (!SetField(ref _selectedFilter, value)) return;
                FilteredOrders.Refresh();
            }
        }

        public string SelectedExpeditionFilter
        {
            get => _selectedExpeditionFilter;
            set
            {
                if (!SetField(ref _selectedExpeditionFilter, value)) return;
                FilteredOrders.Refresh();
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (!SetField(ref _searchText, value)) return;
                FilteredOrders.Refresh();
            }
        }

        /// <summary>
        /// Selection does not affect the filter, so no Refresh is needed here.
        /// </summary>
        public OrderRow? SelectedOrder { get => _selectedOrder; set => SetField(ref _selectedOrder, value); }

        public async Task LoadAsync()
        {
            // Sécurité supplémentaire : la vue ne doit rien charger sans session vendeur active.
            if (CurrentSession.CurrentVendeurId == null)
            {
                MessageBox.Show("Aucun vendeur connecté.", "Sécurité", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning here leaves whatever Orders already held on screen.
                return;
            }

            // The id is read once so every query below uses the same vendor.
            int vendeurId = CurrentSession.CurrentVendeurId.Value;

            try
            {
                // Un GroupyContext temporaire lit la base puis libère sa connexion au bout du using.
                using var context = new GroupyContext();

                // Les préventes proviennent des produits du vendeur connecté. Include charge aussi le produit et
                // l'expédition en même temps que la prévente pour afficher le libellé produit et l'avancement de livraison.
                var preventes = await context.Preventes
                    .AsNoTracking()
                    .Include(p => p.Produit)
                    .Include(p => p.Expedition)
                    .Where(p => p.Produit != null && p.Produit.IdVendeur == vendeurId)
                    .ToListAsync();

                // Deux requêtes séparées plutôt qu'une jointure complète : évite les doublons quand une prévente
                // possède à la fois une facture et une expédition (jointure qui produirait PreventeCount × FactureCount × ExpeditionCount lignes).
                var preventeIds = preventes.Select(p => p.IdPrevente).ToList();
                // The id list becomes a SQL IN clause. With no preventes it stays empty and no
                // invoice is returned.
                var factures = await context.Factures
                    .AsNoTracking()
                    .Where(f => preventeIds.Contains(f.IdPrevente))
                    .ToListAsync();

                // On vide puis on remplit la collection observable de la vue.
                Orders.Clear();
                foreach (var p in preventes)
                {
                    // Only the first invoice per prevente is kept. Without one, IdClient and
                    // NumeroFacture stay null.
                    var f = factures.FirstOrDefault(f => f.IdPrevente == p.IdPrevente);
                    Orders.Add(new OrderRow
                    {
                        IdPrevente = p.IdPrevente,
                        IdProduit = p.IdProduit,

                        // Nom réel du produit plutôt que l'identifiant, affiché dans la grille.
                        ProduitNom = p.Produit?.Nom ?? (p.IdProduit is null ? "(sans produit)" : $"Produit #{p.IdProduit}"),
                        Quantite = p.Quantite,
                        PrixPrevente = p.PrixPrevente,
                        DateLimite = p.DateLimite,
                        StatutPrevente = p.StatutPrevente,

                        // Informations issues de la facture si elle existe.
                        IdClient = f?.IdClient,
                        NumeroFacture = f?.NumeroFacture,

                        // Avancement de livraison brut ; le libellé « Finit » / « En attente » est dérivé dans le ViewModel de ligne.
                        ExpeditionStatut = p.Expedition?.Statut
                    });
                }

                // Rafraîchit la vue filtrée affichée dans la DataGrid.
                FilteredOrders.Refresh();
            }
            catch (Exception ex)
            {
                // Les erreurs SQL sont affichées directement pour aider au développement.
                MessageBox.Show(ex.Message, "DB - Chargement commandes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private ICollectionView CreateView()
        {
            // CollectionViewSource protège Orders : filtrer la vue n'altère pas la liste source.
            var view = CollectionViewSource.GetDefaultView(Orders);
            view.Filter = Filter;
            return view;
        }

        // Ce prédicat est appelé par WPF pour chaque ligne.
        // Retourner true garde la ligne, retourner false la masque.
        private bool Filter(object obj)
        {
            // Any item that is not an OrderRow is hidden.
            if (obj is not OrderRow o) return false;

            // Now is read once per call. Comparing only the dates means a deadline falling today
            // still counts as ongoing, and yesterday's counts as passed. A row with no DateLimite
            // is never passed, so it appears under "ongoing" and never under "finished".
            var now = DateTime.Now;

            // Une commande est « finie au sens métier » si la date limite est dépassée ;
            // c'est une règle de date relative à maintenant, donc calculée en C# et non en SQL.
            bool deadlinePassed = o.DateLimite is DateTime limit && limit.Date < now.Date;
            // "all", or any other value, skips both date checks.
            if (SelectedFilter == "ongoing" && deadlinePassed) return false;
            if (SelectedFilter == "finished" && !deadlinePassed) return false;

            // Filtre de livraison sur l'état d'expédition de la prévente.
            bool isDelivered = string.Equals(o.ExpeditionStatut, "finit", StringComparison.OrdinalIgnoreCase);
            // The match ignores case. A null or unknown expedition status counts as pending.
            if (SelectedExpeditionFilter == "done" && !isDelivered) return false;
            if (SelectedExpeditionFilter == "pending" && isDelivered) return false;
            
            // A blank or whitespace-only search keeps every row. The trim lets " 12 " match 12.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Recherche texte globale sur plusieurs champs affichés : identifiant,
                // produit, facture, client ou état de livraison.
                var s = SearchText.Trim();
                // Numbers are compared as invariant-culture text by substring, so searching "1"
                // keeps preventes 1, 10 and 21. Searching "attente" keeps every row not marked
                // delivered.
                bool matchesSearch =
                    o.IdPrevente.ToString(CultureInfo.InvariantCulture).Contains(s, StringComparison.OrdinalIgnoreCase) ||
                    (o.ProduitNom?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (o.NumeroFacture?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (o.IdClient?.ToString(CultureInfo.InvariantCulture).Contains(s, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (o.ExpeditionAffichage?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false);
                if (!matchesSearch) return false;
            }
            return true;
        }

        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            // Strings compare by value here, while OrderRow compares by reference, so reselecting
            // the same row instance raises nothing.
            if (Equals(field, value)) return false;
            field = value;
            // CallerMemberName fills in the calling property's name, which is what the bindings
            // listen for.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }

    // Ligne de DataGrid volontairement simple : la vue affiche ce modèle, pas
    // directement les entités Entity Framework, ce qui garde l'écran stable.
    private sealed class OrderRow
    {
        public int IdPrevente { get; set; }
        public int? IdProduit { get; set; }
        public string ProduitNom { get; set; } = string.Empty;
        public int Quantite { get; set; }
        public int PrixPrevente { get; set; }
        public DateTime? DateLimite { get; set; }
        public bool? StatutPrevente { get; set; }
        public int? IdClient { get; set; }
        public string? NumeroFacture { get; set; }
        public string? ExpeditionStatut { get; set; }

        /// <summary>
        /// This must stay in step with isDelivered in Filter, or the label and the "done" filter
        /// would disagree.
        /// </summary>
        public string ExpeditionAffichage =>
            string.Equals(ExpeditionStatut, "finit", StringComparison.OrdinalIgnoreCase)
                ? "Finit"
                : "En attente";

        // État métier dérivé simple. "En cours" et "Finie" sont recalculés ici afin de ne pas les stocker deux fois
        // (la date limite est la source de vérité ; stocker ce libellé le ferait diverger avec le temps).
        public string StatutAffichage =>
            DateLimite is DateTime limit && limit.Date < DateTime.Now.Date
                ? "Finie (date limite passée)"
                : "En cours";
    }
}
