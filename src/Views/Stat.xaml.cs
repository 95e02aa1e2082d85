/*
 * Builds a statistics screen for the logged-in seller. Whenever the control loads or the refresh
 * button is clicked, it reads the seller id from CurrentSession, opens a GroupyContext and runs
 * read-only queries that join invoices or presales to products owned by that seller. Results fill
 * KPI text blocks and two observable collections that stay bound to the grids, so each refresh
 * clears and refills them rather than replacing them. Any failure, including no seller or no
 * database connection, lands in the catch block, which shows the message and hides the data panel.
 */
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Data;
using projetGroupy2Back.Models;
using projetGroupy2Back.Security;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace projetGroupy2Back.Views
{
    public partial class Stat : UserControl
    {
        /// <summary>
        /// Refilled with at most 10 rows per refresh, highest 30-day revenue first.
        /// </summary>
        private readonly ObservableCollection<TopProductRow> _topProducts = new();
        /// <summary>
        /// Refilled with 7 rows per successful refresh, one per day from the oldest day to today.
        /// </summary>
        private readonly ObservableCollection<RevenueByDayRow> _revenueByDay = new();

        public Stat()
        {
            InitializeComponent();

            TopProductsGrid.ItemsSource = _topProducts;
            RevenueByDayGrid.ItemsSource = _revenueByDay;

            // Runs a refresh each time Loaded fires. Errors are caught inside RefreshStatsAsync,
            // so none escape the async lambda.
            Loaded += async (_, __) => await RefreshStatsAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshStatsAsync();
        }

        private async Task RefreshStatsAsync()
        {
            try
            {
                // This check runs before the loading text is set, so without a seller the catch
                // block reports this message directly.
                if (!CurrentSession.CurrentVendeurId.HasValue)
                    throw new Exception("Aucun vendeur connecté.");

                var vendeurId = CurrentSession.CurrentVendeurId.Value;

                ResultText.Text = "⏳ Chargement Statistiques...";
                ResultText.Foreground = System.Windows.Media.Brushes.Orange;
                // The panel stays hidden until every query has succeeded, so partial figures are
                // not shown while loading.
                DataPanel.Visibility = Visibility.Collapsed;

                // One context serves all queries and is disposed when the method returns or
                // throws.
                using var db = new GroupyContext();

                // Testing the connection first turns an unreachable database into a readable
                // message instead of a failure inside the first query.
                var ok = await db.Database.CanConnectAsync();
                if (!ok)
                    throw new Exception("Impossible de se connecter à la base de données.");

                // DateTime.Today is midnight, so every window covers whole days. With today 30/06:
                // start7d is 24/06, start30d is 01/06 and tomorrow is 01/07. Filtering with
                // DateFacture < tomorrow keeps invoices from any time today.
                var today = DateTime.Today;
                var start7d = today.AddDays(-6);   // 7 jours glissants
                var start30d = today.AddDays(-29); // ~30 jours
                // The query below sums MontantTTC for the seller's invoices in the 7-day window.
                // The decimal? cast lets an empty set give null, which becomes 0m.
                var tomorrow = today.AddDays(1);

                // --- KPI : CA 7 jours + nb factures ---
                var revenue7d = await db.Factures
                    .AsNoTracking()
                    .Join(db.Produits.AsNoTracking(),
                          f => f.IdProduit,
                          p => p.IdProduit,
                          (f, p) => new { f, p })
                    .Where(x =>
                        x.p.IdVendeur == vendeurId &&
                        x.f.DateFacture >= start7d &&
                        x.f.DateFacture < tomorrow)
                    .SumAsync(x => (decimal?)x.f.MontantTTC) ?? 0m;

                // Counts joined invoice rows using the same join and filter as the revenue sum, so
                // both KPIs cover the same invoices.
                var invoices7d = await db.Factures
                    .AsNoTracking()
                    .Join(db.Produits.AsNoTracking(),
                          f => f.IdProduit,
                          p => p.IdProduit,
                          (f, p) => new { f, p })
                    .Where(x =>
                        x.p.IdVendeur == vendeurId &&
                        x.f.DateFacture >= start7d &&
                        x.f.DateFacture < tomorrow)
                    .Select(x => x.f.IdFacture)
                    .CountAsync();

                Revenue7dText.Text = $"{revenue7d:0.00} €";
                // The hints show the inclusive range, e.g. "Du 24/06 au 30/06".
                Revenue7dHintText.Text = $"Du {start7d:dd/MM} au {today:dd/MM}";
                Invoices7dText.Text = invoices7d.ToString();
                Invoices7dHintText.Text = $"Du {start7d:dd/MM} au {today:dd/MM}";

                // --- KPI : Prévente validées ---
                var confirmed30d = await db.Preventes
                    .AsNoTracking()
                    .Join(db.Produits.AsNoTracking(),
                          pr => pr.IdProduit,
                          prod => (int?)prod.IdProduit,
                          (pr, prod) => new { pr, prod })
                    .Where(x =>
                        x.prod.IdVendeur == vendeurId &&
                        x.pr.DateLimite != null &&
                        x.pr.DateLimite.Value.Date >= start30d &&
                        x.pr.DateLimite.Value.Date <= today &&
                        x.pr.StatutPrevente == true)
                    .Select(x => x.pr.IdPrevente)
                    .CountAsync();

                // confirmed30d counts presales of the seller's products where StatutPrevente is
                // true and the DateLimite date falls between start30d and today inclusive. The
                // int? cast on the product key matches the presale's key type, so presales without
                // a product or without a deadline are left out.
                Confirmed30dText.Text = confirmed30d.ToString();
                Confirmed30dHintText.Text = $"Du {start30d:dd/MM} au {today:dd/MM}";

                // --- Tableau : CA par jour sur 7 jours ---
                var revByDay = await db.Factures
                    .AsNoTracking()
                    .Join(db.Produits.AsNoTracking(),
                          f => f.IdProduit,
                          p => p.IdProduit,
                          (f, p) => new { f, p })
                    .Where(x =>
                        x.p.IdVendeur == vendeurId &&
                        x.f.DateFacture >= start7d &&
                        x.f.DateFacture < tomorrow)
                    .GroupBy(x => x.f.DateFacture.Date, x => x.f)
                    .Select(g => new
                    {
                        Day = g.Key,
                        Revenue = g.Sum(x => x.MontantTTC),
                        Invoices = g.Count()
                    })
                    .ToListAsync();

                // revByDay holds only the days that had invoices, grouped by the date part of
                // DateFacture.
                _revenueByDay.Clear();

                // Walking all seven days gives a zero row for each day without sales. For example,
                // if only 26/06 had invoices, six rows show 0.00 € and 0 invoices.
                for (int i = 0; i < 7; i++)
                {
                    var day = start7d.AddDays(i).Date;
                    // Day values are midnight dates on both sides, so equality matches each
                    // grouped day.
                    var row = revByDay.FirstOrDefault(x => x.Day == day);

                    _revenueByDay.Add(new RevenueByDayRow
                    {
                        Day = day,
                        Revenue = row?.Revenue ?? 0m,
                        Invoices = row?.Invoices ?? 0
                    });
                }

                // --- Tableau meilleures ventes ---
                var topProducts = await db.Factures
                    .AsNoTracking()
                    .Join(db.Produits.AsNoTracking(),
                          f => f.IdProduit,
                          p => p.IdProduit,
                          (f, p) => new { f, p })
                    .Where(x =>
                        x.p.IdVendeur == vendeurId &&
                        x.f.DateFacture >= start30d &&
                        x.f.DateFacture < tomorrow)
                    .GroupBy(x => new { x.f.IdProduit, x.p.Nom }, x => x.f)
                    .OrderByDescending(g => g.Sum(x => x.MontantTTC))
                    .Select(g => new
                    {
                        ProduitNom = g.Key.Nom,
                        Quantite = g.Sum(x => x.Quantite),
                        Revenu = g.Sum(x => x.MontantTTC)
                    })
                    .Take(10)
                    .ToListAsync();

                // topProducts groups the 30-day invoices by product id and name, so two products
                // sharing a name stay separate. Groups are ranked by summed MontantTTC before
                // Take(10).
                _topProducts.Clear();
                // A null product name is shown as "(produit)".
                foreach (var row in topProducts)
                    _topProducts.Add(new TopProductRow
                    {
                        ProduitNom = row.ProduitNom ?? "(produit)",
                        Quantite = row.Quantite,
                        Revenu = row.Revenu
                    });

                LastRefreshText.Text = $"Dernière MAJ : {DateTime.Now:dd/MM/yyyy HH:mm:ss}";
                // These counts come from the refilled collections, so Jours reads 7 after success.
                ResultText.Text = $"✅ Statistiques chargées (Top produits: {_topProducts.Count}, Jours: {_revenueByDay.Count})";
                ResultText.Foreground = System.Windows.Media.Brushes.SeaGreen;
                DataPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Only the message changes here. KPI texts and rows already written stay as they
                // are, but the panel is hidden.
                ResultText.Text = "❌ Erreur Statistiques : " + ex.Message;
                ResultText.Foreground = System.Windows.Media.Brushes.IndianRed;
                DataPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Row shape for the top-products grid. RevenuText formats Revenu with two decimals using
        /// the current culture's separator.
        /// </summary>
        public sealed class TopProductRow
        {
            public string ProduitNom { get; set; } = "";
            public int Quantite { get; set; }
            public decimal Revenu { get; set; }
            public string RevenuText => $"{Revenu:0.00} €";
        }

        /// <summary>
        /// Row shape for the daily revenue grid. DayText and RevenueText are computed from Day and
        /// Revenue each time they are read.
        /// </summary>
        public sealed class RevenueByDayRow
        {
            public DateTime Day { get; set; }
            public decimal Revenue { get; set; }
            public int Invoices { get; set; }

            public string DayText => Day.ToString("dd/MM");
            public string RevenueText => $"{Revenue:0.00} €";
        }
    }
}
