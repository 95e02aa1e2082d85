/*
 * Shows the logged-in seller's invoices in a grid, with a search box that filters them. On load or
 * refresh, LoadAsync reads the seller id from the session, queries invoices joined to the products
 * that seller owns, newest first, and refills the shared _rows collection that the grid is bound
 * to. A default collection view over _rows applies FilterRow, which reads the search box again on
 * each pass. Typing only refreshes that view and does not run a new query.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Data;
using projetGroupy2Back.Security;
using projetGroupy2Back.Models;

namespace projetGroupy2Back.Views
{
    public partial class FactureView : UserControl
    {
        /// <summary>
        /// One flat row per invoice, with its product name added; the Text properties give the
        /// display strings the grid uses.
        /// </summary>
        private sealed class FactureRow
        {
            public int IdFacture { get; set; }
            public string NumeroFacture { get; set; }
            public DateTime? DateFacture { get; set; }
            public int? IdClient { get; set; }
            public string ProduitNom { get; set; } = string.Empty;
            public int Quantite { get; set; }
            public decimal PrixUnitaire { get; set; }
            public decimal MontantTTC { get; set; }

            /// <summary>
            /// A missing date is shown as "-".
            /// </summary>
            public string DateFactureText => DateFacture?.ToString("dd/MM/yyyy") ?? "-";
            public string PrixUnitaireText => $"{PrixUnitaire:0.00} €";
            public string MontantTtcText => $"{MontantTTC:0.00} €";
        }

        /// <summary>
        /// This one instance is bound once as ItemsSource, so reloads clear and refill it instead
        /// of replacing it.
        /// </summary>
        private readonly ObservableCollection<FactureRow> _rows = new();
        /// <summary>
        /// Stays null until the first successful load, so typing before then filters nothing.
        /// </summary>
        private System.ComponentModel.ICollectionView? _view;

        public FactureView()
        {
            InitializeComponent();
            FacturesGrid.ItemsSource = _rows;

            // Loaded can fire again when the control re-enters the visual tree, and each time it
            // triggers a new load.
            Loaded += async (_, __) => await LoadAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _view?.Refresh();
        }

        private async Task LoadAsync()
        {
            try
            {
                // With no seller id, no query runs and the grid keeps whatever rows it already
                // had.
                if (!CurrentSession.CurrentVendeurId.HasValue)
                {
                    ResultText.Text = "❌ Aucun vendeur connecté.";
                    return;
                }
                int vendeurId = CurrentSession.CurrentVendeurId.Value;

                ResultText.Text = "⏳ Chargement...";

                using var context = new GroupyContext();

                // An inner join on product id, so an invoice only appears if its product matches
                // and belongs to this seller. Rows with the same date are ordered by invoice id,
                // highest first: ids 7 and 9 show as 9, then 7.
                var data = await context.Factures
                    .AsNoTracking()
                    .Join(
                        context.Produits.AsNoTracking(),
                        f => f.IdProduit,
                        p => p.IdProduit,
                        (f, p) => new { f, p }
                    )
                    .Where(x => x.p.IdVendeur == vendeurId)
                    .OrderByDescending(x => x.f.DateFacture)
                    .ThenByDescending(x => x.f.IdFacture)
                    .Select(x => new FactureRow
                    {
                        IdFacture = x.f.IdFacture,
                        NumeroFacture = x.f.NumeroFacture,
                        DateFacture = x.f.DateFacture,
                        IdClient = x.f.IdClient,
                        ProduitNom = x.p.Nom ?? $"Produit #{x.p.IdProduit}",
                        Quantite = x.f.Quantite,
                        PrixUnitaire = x.f.PrixUnitaire,
                        MontantTTC = x.f.MontantTTC
                    })
                    .ToListAsync();

                // Clearing and adding keeps the same instance that the grid and the view point to.
                _rows.Clear();
                foreach (var row in data)
                    _rows.Add(row);

                EnsureView();
                LastRefreshText.Text = $"Dernière MAJ : {DateTime.Now:dd/MM/yyyy HH:mm:ss}";
                ResultText.Text = $"✅ {_rows.Count} facture(s)";
            }
            catch (Exception ex)
            {
                // Any failure, database errors included, is shown both in the status text and in a
                // message box, and the existing rows are left as they were.
                ResultText.Text = $"❌ {ex.Message}";
                MessageBox.Show(ex.Message, "Factures", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EnsureView()
        {
            // The view is created only once; setting Filter again on later loads has no further
            // effect.
            _view ??= System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
            _view.Filter = FilterRow;
            _view.Refresh();
        }

        private bool FilterRow(object obj)
        {
            if (obj is not FactureRow row)
                return false;

            // The query is trimmed, so "  42 " is searched as "42".
            var q = (SearchTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(q))
                return true;

            // Case-insensitive substring match on the invoice number, invoice id, product name or
            // client id. For example, "12" matches invoice id 112 or client 12. A null client id
            // never matches.
            return (row.NumeroFacture?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   row.IdFacture.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                   (row.ProduitNom?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (row.IdClient?.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
        }
    }
}
