/*
 * Lets the logged-in seller view, filter, create, edit and delete stock records for their own
 * products, record stock entries and exits, and bulk-add stock from a CSV file. Click handlers in
 * the control hand each action to the nested view model Vm, then call LoadAsync with the current
 * selection's Id so the rebuilt list can reselect the same row. Every database action opens its
 * own GroupyContext, first requires CurrentSession.CurrentVendeurId, and checks ownership through
 * the product's IdVendeur. Selecting a row starts an async reload of the edit fields and movement
 * history, which drops results that arrive after the selection has changed again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using projetGroupy2Back.Data;
using projetGroupy2Back.Models;
using projetGroupy2Back.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace projetGroupy2Back.Views
{
    public partial class StockView : UserControl
    {
        /// <summary>
        /// The single view model for this control; it is also the DataContext, so the XAML bindings
        /// and the click handlers share the same state.
        /// </summary>
        private readonly Vm _vm = new();

        public StockView()
        {
            InitializeComponent();
            DataContext = _vm;

            // Loaded may fire more than once, such as when the control is taken out of the visual
            // tree and added back, so the data is reloaded each time.
            Loaded += async (_, __) => await _vm.LoadAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await _vm.LoadAsync();
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            _vm.New();
        }

        /// <summary>
        /// The session is checked before the file dialog opens. After an import, the list is
        /// reloaded with the current selection so the new movements show up. Any failure, including
        /// a missing or empty file or a save error, ends in an error box with nothing saved.
        /// </summary>
        private async void ImportStockCsv_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentSession.CurrentVendeurId == null)
            {
                MessageBox.Show("Aucun vendeur connecté.", "Sécurité", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new OpenFileDialog
            {
                Title = "Importer un CSV de stock",
                Filter = "CSV (*.csv)|*.csv|Tous les fichiers (*.*)|*.*",
                CheckFileExists = true
            };

            // ShowDialog returns a nullable bool, and both cancel and closing the dialog give
            // something other than true.
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                int vendeurId = CurrentSession.CurrentVendeurId.Value;
                var (imported, skipped) = await ImportStockCsvAsync(dlg.FileName, vendeurId);
                // LoadAsync builds new row objects and reselects by Id, which starts a fresh
                // history load for the selected stock.
                await _vm.LoadAsync(_vm.SelectedStock?.Id);
                MessageBox.Show(
                    $"Import terminé.\n- Lignes importées: {imported}\n- Lignes ignorées: {skipped}",
                    "Import CSV (stock)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Import CSV (stock)", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each data row holds a product id and a positive quantity, which are added to that
        /// product's StockPhysique as an "entree" movement. Rows are skipped if they are blank,
        /// have fewer than two columns, have an id or quantity that is not an integer, have a
        /// quantity ≤ 0, or name a product the seller does not own. Nothing is written until the
        /// single SaveChangesAsync at the end, so any exception leaves the database unchanged. A
        /// detected header row is counted as neither imported nor skipped.
        /// </summary>
        private static async Task<(int Imported, int Skipped)> ImportStockCsvAsync(string filePath, int vendeurId)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Fichier introuvable.", filePath);
            }

            var lines = await File.ReadAllLinesAsync(filePath);
            if (lines.Length == 0)
            {
                throw new InvalidOperationException("Le fichier CSV est vide.");
            }

            int imported = 0;
            int skipped = 0;
            await using var context = new GroupyContext();

            var index = 0;
            // The first line is read as a header only when it has at least two columns and at
            // least one of the first two is not an integer. For example, "id_produit;quantite"
            // starts the loop at 1, while "12;5" stays at 0 and is imported as data. A one-column
            // first line also stays at 0 and is counted as skipped.
            var headerCols = SplitCsv(lines[0]);

            if (headerCols.Length >= 2)
            {
                if (!int.TryParse(headerCols[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
                    !int.TryParse(headerCols[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                {
                    index = 1;
                }
            }

            for (; index < lines.Length; index++)
            {
                var line = lines[index];
                if (string.IsNullOrWhiteSpace(line))
                {
                    skipped++;
                    continue;
                }

                var cols = SplitCsv(line);
                if (cols.Length < 2)
                {
                    skipped++;
                    continue;
                }

                // Columns after the second are ignored.
                if (!int.TryParse(cols[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var idProduit))
                {
                    skipped++;
                    continue;
                }

                if (!int.TryParse(cols[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                {
                    skipped++;
                    continue;
                }

                // Produit du vendeur courant
                bool produitOwned = await context.Produits
                    .AsNoTracking()
                    .AnyAsync(p => p.IdProduit == idProduit && p.IdVendeur == vendeurId);

                // The ownership check runs as one database query per row, with no tracking because
                // the product is only read.
                if (!produitOwned)
                {
                    skipped++;
                    continue;
                }

                // The search looks in Local first because a Stock created by an earlier row of the
                // same file is not in the database until the final save. With rows "7;5" then
                // "7;3" and no existing stock, the first row creates the entity (0→5), and the
                // second finds it in Local and brings it to 8 instead of adding a second Stock for
                // product 7.
                var stock = context.Stocks.Local.FirstOrDefault(s => s.IdProduit == idProduit)
                            ?? await context.Stocks.FirstOrDefaultAsync(s => s.IdProduit == idProduit);
                if (stock == null)
                {
                    // These defaults match the ones that Vm.New puts in the edit form: reserve 0,
                    // alert threshold 10, no purchase price and an empty location.
                    stock = new Stock
                    {
                        IdProduit = idProduit,
                        StockPhysique = 0,
                        StockReserve = 0,
                        SeuilAlerte = 10,
                        PrixAchat = null,
                        Emplacement = string.Empty,
                        DateCreation = DateTime.Now,
                        DateModification = DateTime.Now
                    };
                    context.Stocks.Add(stock);
                }

                // The before-value comes from the tracked entity, so it includes earlier rows of
                // the same file. For the example above, the two audit rows read 0→5 and 5→8.
                var stockAvant = stock.StockPhysique;
                var stockApres = stockAvant + qty;

                // Mouvement d'entrée (audit)
                context.MouvementsStock.Add(new MouvementStock
                {
                    IdProduit = idProduit,
                    IdVendeur = vendeurId,
                    TypeMouvement = "entree",
                    Quantite = qty,
                    StockAvant = stockAvant,
                    StockApres = stockApres,
                    Motif = "Import CSV",
                    MotifDetaille = Path.GetFileName(filePath),
                    DateMouvement = DateTime.Now
                });

                // This only changes the tracked entity; it is saved with everything else at the
                // end.
                stock.StockPhysique = stockApres;
                stock.DateModification = DateTime.Now;

                imported++;
            }

            await context.SaveChangesAsync();
            return (imported, skipped);
        }

        /// <summary>
        /// TryAddAsync does not change SelectedStock, so the reload reselects the row that was
        /// selected before, if any. The new row is not selected automatically.
        /// </summary>
        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            var result = await _vm.TryAddAsync();
            if (!result.Ok)
            {
                MessageBox.Show(result.Error, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await _vm.LoadAsync(_vm.SelectedStock?.Id);
        }

        /// <summary>
        /// Reselecting by Id after the save reloads the edit fields from the database, so they show
        /// the stored values.
        /// </summary>
        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            var result = await _vm.TryUpdateAsync();
            if (!result.Ok)
            {
                MessageBox.Show(result.Error, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await _vm.LoadAsync(_vm.SelectedStock?.Id);
        }

        /// <summary>
        /// The selection is checked before the Yes/No confirmation, so the dialog always has a
        /// product name to show. The reload passes no Id because the deleted row is gone.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedStock is null)
            {
                MessageBox.Show("Sélectionne une ligne à supprimer.", "Suppression", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"Supprimer le stock du produit '{_vm.SelectedStock.ProduitNom}' ?",
                "Suppression",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            var result = await _vm.TryDeleteSelectedAsync();
            if (!result.Ok)
            {
                MessageBox.Show(result.Error, "Suppression", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            await _vm.LoadAsync();
        }

        /// <summary>
        /// The type string is checked again in TryAddMovementAsync, which accepts only "entree" and
        /// "sortie".
        /// </summary>
        private async void MoveIn_Click(object sender, RoutedEventArgs e)
        {
            var result = await _vm.TryAddMovementAsync("entree");
            if (!result.Ok)
            {
                MessageBox.Show(result.Error, "Mouvement", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await _vm.LoadAsync(_vm.SelectedStock?.Id);
        }

        private async void MoveOut_Click(object sender, RoutedEventArgs e)
        {
            var result = await _vm.TryAddMovementAsync("sortie");
            if (!result.Ok)
            {
                MessageBox.Show(result.Error, "Mouvement", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await _vm.LoadAsync(_vm.SelectedStock?.Id);
        }

        // Gestion CSV simple : supporte ',' et ';'
        internal static string[] SplitCsv(string line)
        {
            char delimiter = line.Contains(';') ? ';' : ',';
            return line.Split(delimiter).Select(s => s.Trim()).ToArray();
        }

        /// <summary>
        /// A read-only snapshot of one Stock for the grid. Only ProduitNom is settable, and
        /// LoadAsync fills it through an object initializer. Edits go through the database and a
        /// reload, never through these objects.
        /// </summary>
        private sealed class StockRow
        {
            public int Id { get; }
            public int IdProduit { get; }
            public int StockPhysique { get; }
            public int StockReserve { get; }
            public int SeuilAlerte { get; }
            public decimal? PrixAchat { get; }
            public string Emplacement { get; } = string.Empty;
            public string ProduitNom { get; set; } = string.Empty;
            /// <summary>
            /// For example, physique 20 and reserve 5 give 15 available.
            /// </summary>
            public int StockDisponible => StockPhysique - StockReserve;
            /// <summary>
            /// The comparison is strict: physique 10 with threshold 10 is not in alert, and 9 is.
            /// </summary>
            public bool EnAlerte => StockPhysique < SeuilAlerte;

            public StockRow(Stock s)
            {
                Id = s.Id;
                IdProduit = s.IdProduit;
                StockPhysique = s.StockPhysique;
                StockReserve = s.StockReserve;
                SeuilAlerte = s.SeuilAlerte;
                PrixAchat = s.PrixAchat;
                Emplacement = s.Emplacement;
            }
        }

        /// <summary>
        /// Holds the bound collections, the selection, and the form fields as raw strings, which
        /// are parsed with the invariant culture only when an action runs. The Try* methods report
        /// problems as an (Ok, Error) tuple for the caller to show. LoadAsync and the selection
        /// loader show their own message boxes.
        /// </summary>
        private sealed class Vm : INotifyPropertyChanged
        {
            public ObservableCollection<Produit> Produits { get; } = new();
            public ObservableCollection<StockRow> Stocks { get; } = new();
            public ObservableCollection<MouvementStock> Mouvements { get; } = new();

            private ICollectionView? _filteredStocks;
            /// <summary>
            /// The view is created on first access. It is the default view of Stocks, which
            /// CollectionViewSource shares with anything bound directly to Stocks, so the filter
            /// applies there too.
            /// </summary>
            public ICollectionView FilteredStocks => _filteredStocks ??= CreateView();

            private string _searchText = string.Empty;
            public string SearchText
            {
                get => _searchText;
                set
                {
                    // SetField returns false when the text is unchanged, which skips a needless
                    // re-filter. A changed filter input needs an explicit Refresh.
                    if (!SetField(ref _searchText, value)) return;
                    FilteredStocks.Refresh();
                }
            }

            private StockRow? _selectedStock;
            public StockRow? SelectedStock
            {
                get => _selectedStock;
                set
                {
                    if (!SetField(ref _selectedStock, value)) return;
                    // The load is fire-and-forget. OnSelectedStockChangedAsync catches its own
                    // exceptions and ignores results for a selection that is no longer current.
                    _ = OnSelectedStockChangedAsync(value);
                }
            }

            private Produit? _selectedProduit;
            public Produit? SelectedProduit
            {
                get => _selectedProduit;
                set => SetField(ref _selectedProduit, value);
            }

            /// <summary>
            /// The form fields stay as strings so any typed text can be held. ValidateStockInputs
            /// parses them on add and update. The initial values match the ones New restores.
            /// </summary>
            private string _editStockPhysiqueText = "0";
            public string EditStockPhysiqueText
            {
                get => _editStockPhysiqueText;
                set => SetField(ref _editStockPhysiqueText, value);
            }

            private string _editStockReserveText = "0";
            public string EditStockReserveText
            {
                get => _editStockReserveText;
                set => SetField(ref _editStockReserveText, value);
            }

            private string _editSeuilAlerteText = "10";
            public string EditSeuilAlerteText
            {
                get => _editSeuilAlerteText;
                set => SetField(ref _editSeuilAlerteText, value);
            }

            private string _editPrixAchatText = string.Empty;
            public string EditPrixAchatText
            {
                get => _editPrixAchatText;
                set => SetField(ref _editPrixAchatText, value);
            }

            private string _editEmplacement = string.Empty;
            public string EditEmplacement
            {
                get => _editEmplacement;
                set => SetField(ref _editEmplacement, value);
            }

            private string _moveQuantiteText = "1";
            public string MoveQuantiteText
            {
                get => _moveQuantiteText;
                set => SetField(ref _moveQuantiteText, value);
            }

            private string _moveMotif = "Ajustement";
            public string MoveMotif
            {
                get => _moveMotif;
                set => SetField(ref _moveMotif, value);
            }

            private string _moveMotifDetaille = string.Empty;
            public string MoveMotifDetaille
            {
                get => _moveMotifDetaille;
                set => SetField(ref _moveMotifDetaille, value);
            }

            public string Error { get; private set; } = string.Empty;

            /// <summary>
            /// Resets the form to its defaults. Setting SelectedStock to null starts the history
            /// clear only if something was selected, because SetField skips unchanged values, so
            /// Mouvements is also cleared explicitly.
            /// </summary>
            public void New()
            {
                SelectedStock = null;
                SelectedProduit = null;
                EditStockPhysiqueText = "0";
                EditStockReserveText = "0";
                EditSeuilAlerteText = "10";
                EditPrixAchatText = string.Empty;
                EditEmplacement = string.Empty;

                MoveQuantiteText = "1";
                MoveMotif = "Ajustement";
                MoveMotifDetaille = string.Empty;
                Mouvements.Clear();
            }

            /// <summary>
            /// Both queries finish before either collection is touched, so a database error leaves
            /// the previous lists on screen. Stocks are limited to the seller through the owning
            /// product, which is loaded with Include for its name.
            /// </summary>
            public async Task LoadAsync(int? selectStockId = null)
            {
                if (!CurrentSession.CurrentVendeurId.HasValue)
                {
                    MessageBox.Show("Aucun vendeur connecté.", "Sécurité", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int vendeurId = CurrentSession.CurrentVendeurId.Value;

                try
                {
                    await using var context = new GroupyContext();
                    var produits = await context.Produits
                        .AsNoTracking()
                        .Where(p => p.IdVendeur == vendeurId)
                        .OrderBy(p => p.Nom)
                        .ToListAsync();

                    var stocks = await context.Stocks
                        .AsNoTracking()
                        .Include(s => s.Produit)
                        .Where(s => s.Produit != null && s.Produit.IdVendeur == vendeurId)
                        .OrderBy(s => s.Id)
                        .ToListAsync();

                    Produits.Clear(); foreach (var p in produits) Produits.Add(p);

                    Stocks.Clear();
                    foreach (var s in stocks)
                    {
                        Stocks.Add(new StockRow(s) { ProduitNom = s.Produit?.Nom ?? $"Produit #{s.IdProduit}" });
                    }


                    // This applies the current SearchText to the rebuilt rows.
                    FilteredStocks.Refresh();

                    // The rows are new instances, so the old selection object is no longer in the
                    // list and is matched by Id instead. StockRow uses reference equality, so
                    // assigning the match always counts as a change and reloads the form and
                    // history. If the Id is gone, SelectedStock becomes null and the history is
                    // cleared.
                    if (selectStockId is not null)
                        SelectedStock = Stocks.FirstOrDefault(s => s.Id == selectStockId.Value);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "DB - Chargement stocks", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            /// <summary>
            /// The checks run in order: session, numeric inputs, chosen product, the product's
            /// owner, then whether a stock already exists. The first failure is returned without
            /// touching the database, except for the existence query.
            /// </summary>
            public async Task<(bool Ok, string Error)> TryAddAsync()
            {
                if (!CurrentSession.CurrentVendeurId.HasValue)
                    return (false, "Aucun vendeur connecté.");

                if (!ValidateStockInputs(out var error, out var stockPhys, out var stockRes, out var seuil, out var prixAchat))
                    return (false, error);

                if (SelectedProduit is null)
                    return (false, "Sélectionne un produit.");

                // produit d'un autre vendeur => refus
                if (SelectedProduit.IdVendeur != CurrentSession.CurrentVendeurId.Value)
                    return (false, "Produit non autorisé pour ce vendeur.");

                try
                {
                    await using var context = new GroupyContext();

                    // Only one Stock may exist per product. A row inserted by someone else between
                    // this check and the save would show up as a save exception, returned by the
                    // catch below.
                    bool exists = await context.Stocks.AnyAsync(s => s.IdProduit == SelectedProduit.IdProduit);
                    if (exists) return (false, "Un stock existe déjà pour ce produit (contrainte UNIQUE id_produit).");

                    var entity = new Stock
                    {
                        IdProduit = SelectedProduit.IdProduit,
                        StockPhysique = stockPhys,
                        StockReserve = stockRes,
                        SeuilAlerte = seuil,
                        PrixAchat = prixAchat,
                        Emplacement = EditEmplacement?.Trim() ?? string.Empty,
                        DateCreation = DateTime.Now,
                        DateModification = DateTime.Now
                    };

                    context.Stocks.Add(entity);
                    await context.SaveChangesAsync();
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// The entity is loaded again by Id and ownership is checked against the database, not
            /// the row snapshot. The product cannot be changed here (SelectedProduit is ignored).
            /// StockPhysique is overwritten directly, and no MouvementStock is written, unlike in
            /// TryAddMovementAsync.
            /// </summary>
            public async Task<(bool Ok, string Error)> TryUpdateAsync()
            {
                if (!CurrentSession.CurrentVendeurId.HasValue)
                    return (false, "Aucun vendeur connecté.");

                if (SelectedStock is null) return (false, "Sélectionne un stock à modifier.");

                if (!ValidateStockInputs(out var error, out var stockPhys, out var stockRes, out var seuil, out var prixAchat))
                    return (false, error);

                try
                {
                    await using var context = new GroupyContext();

                    var vendeurId = CurrentSession.CurrentVendeurId.Value;

                    var entity = await context.Stocks
                        .Include(s => s.Produit)
                        .FirstOrDefaultAsync(s => s.Id == SelectedStock.Id);

                    if (entity is null) return (false, "Stock introuvable en base.");
                    // A stock whose product did not load gives null here, which is not equal to
                    // vendeurId, so it is refused too.
                    if (entity.Produit?.IdVendeur != vendeurId)
                        return (false, "Stock non autorisé pour ce vendeur.");

                    entity.StockPhysique = stockPhys;
                    entity.StockReserve = stockRes;
                    entity.SeuilAlerte = seuil;
                    entity.PrixAchat = prixAchat;
                    entity.Emplacement = EditEmplacement?.Trim() ?? string.Empty;
                    entity.DateModification = DateTime.Now;

                    await context.SaveChangesAsync();
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// Uses the same load and ownership check as the update. Only the Stock entity is
            /// removed in this method.
            /// </summary>
            public async Task<(bool Ok, string Error)> TryDeleteSelectedAsync()
            {
                if (!CurrentSession.CurrentVendeurId.HasValue)
                    return (false, "Aucun vendeur connecté.");

                if (SelectedStock is null) return (false, "Sélectionne un stock à supprimer.");

                try
                {
                    await using var context = new GroupyContext();

                    var vendeurId = CurrentSession.CurrentVendeurId.Value;

                    var entity = await context.Stocks
                        .Include(s => s.Produit)
                        .FirstOrDefaultAsync(s => s.Id == SelectedStock.Id);

                    if (entity is null) return (false, "Stock introuvable en base.");
                    if (entity.Produit?.IdVendeur != vendeurId)
                        return (false, "Stock non autorisé pour ce vendeur.");

                    context.Stocks.Remove(entity);
                    await context.SaveChangesAsync();
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// The quantity must be a positive integer. A "sortie" subtracts it and may not take
            /// StockPhysique below zero: stock 3 with an exit of 5 gives -2 and is refused with
            /// nothing saved, while an entry of 4 gives 7. The movement row and the new stock value
            /// are saved together in one SaveChangesAsync.
            /// </summary>
            public async Task<(bool Ok, string Error)> TryAddMovementAsync(string typeMouvement)
            {
                if (!CurrentSession.CurrentVendeurId.HasValue)
                    return (false, "Aucun vendeur connecté.");

                if (SelectedStock is null)
                    return (false, "Sélectionne un stock pour ajouter un mouvement.");

                if (!int.TryParse(MoveQuantiteText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                    return (false, "La quantité de mouvement doit être un entier > 0.");

                if (string.IsNullOrWhiteSpace(MoveMotif))
                    return (false, "Le motif est obligatoire.");

                // The type is compared without regard to case, then stored in lowercase below, so
                // "Entree" is saved as "entree".
                if (!string.Equals(typeMouvement, "entree", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(typeMouvement, "sortie", StringComparison.OrdinalIgnoreCase))
                    return (false, "Type mouvement invalide (attendu: entree / sortie).");

                try
                {
                    await using var context = new GroupyContext();

                    var vendeurId = CurrentSession.CurrentVendeurId.Value;
                    var stock = await context.Stocks.Include(s => s.Produit).FirstOrDefaultAsync(s => s.Id == SelectedStock!.Id);
                    if (stock is null) return (false, "Stock introuvable en base.");
                    if (stock.Produit?.IdVendeur != vendeurId)
                        return (false, "Stock non autorisé pour ce vendeur.");

                    var stockAvant = stock.StockPhysique;
                    var delta = string.Equals(typeMouvement, "entree", StringComparison.OrdinalIgnoreCase) ? qty : -qty;
                    var stockApres = stockAvant + delta;
                    if (stockApres < 0) return (false, "Stock insuffisant pour effectuer une sortie.");

                    var mouvement = new MouvementStock
                    {
                        IdProduit = stock.IdProduit,
                        IdVendeur = vendeurId,
                        TypeMouvement = typeMouvement.ToLowerInvariant(),
                        Quantite = qty,
                        StockAvant = stockAvant,
                        StockApres = stockApres,
                        Motif = MoveMotif.Trim(),
                        MotifDetaille = MoveMotifDetaille?.Trim(),
                        DateMouvement = DateTime.Now
                    };

                    context.MouvementsStock.Add(mouvement);
                    stock.StockPhysique = stockApres;
                    stock.DateModification = DateTime.Now;

                    await context.SaveChangesAsync();
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// Fills the form and history from the database, not from the row snapshot, so they
            /// show current values. After each await it compares the requested row with
            /// SelectedStock and stops if they differ. If the user selects A and then B, and A's
            /// query finishes last, A's results are dropped and cannot overwrite B's.
            /// </summary>
            private async Task OnSelectedStockChangedAsync(StockRow? selected)
            {
                if (selected is null)
                {
                    Mouvements.Clear();
                    return;
                }

                if (!CurrentSession.CurrentVendeurId.HasValue)
                {
                    Mouvements.Clear();
                    return;
                }

                var vendeurId = CurrentSession.CurrentVendeurId.Value;

                try
                {
                    await using var context = new GroupyContext();
                    var entity = await context.Stocks
                        .Include(s => s.Produit)
                        .FirstOrDefaultAsync(s => s.Id == selected.Id);
                    if (selected != SelectedStock) return;

                    if (entity is null || entity.Produit?.IdVendeur != vendeurId)
                    {
                        Mouvements.Clear();
                        return;
                    }

                    // SelectedProduit
                    SelectedProduit = Produits.FirstOrDefault(p => p.IdProduit == entity.IdProduit);
                    EditStockPhysiqueText = entity.StockPhysique.ToString(CultureInfo.InvariantCulture);
                    EditStockReserveText = entity.StockReserve.ToString(CultureInfo.InvariantCulture);
                    EditSeuilAlerteText = entity.SeuilAlerte.ToString(CultureInfo.InvariantCulture);
                    EditPrixAchatText = entity.PrixAchat?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                    EditEmplacement = entity.Emplacement ?? string.Empty;

                    // The history is limited to the seller's own movements for this product,
                    // newest first. Movements with the same date are ordered by Id, highest first.
                    var mouvements = await context.MouvementsStock
                        .AsNoTracking()
                        .Where(m => m.IdProduit == entity.IdProduit && m.IdVendeur == vendeurId)
                        .OrderByDescending(m => m.DateMouvement)
                        .ThenByDescending(m => m.Id)
                        .ToListAsync();
                    if (selected != SelectedStock) return;

                    Mouvements.Clear();
                    foreach (var m in mouvements) Mouvements.Add(m);
                }
                catch (Exception ex)
                {
                    // The error is shown, not thrown again, because this task is started without
                    // being awaited.
                    MessageBox.Show(ex.Message, "DB - Chargement mouvements", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            private ICollectionView CreateView()
            {
                var view = CollectionViewSource.GetDefaultView(Stocks);
                view.Filter = FilterStock;
                return view;
            }

            /// <summary>
            /// A row matches if its product name, location or Id contains the trimmed query,
            /// ignoring case. For example, "12" matches Id 112 and a product named "Lot 12". An
            /// empty or whitespace-only query shows every row.
            /// </summary>
            private bool FilterStock(object obj)
            {
                if (obj is not StockRow s) return false;
                if (string.IsNullOrWhiteSpace(SearchText)) return true;

                var q = SearchText.Trim();
                return (s.ProduitNom?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
                       || (s.Emplacement?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
                       || s.Id.ToString(CultureInfo.InvariantCulture).Contains(q, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Checks physique, reserve, threshold and price in that order and returns at the first
            /// failure with its message. An out parameter must be assigned on every path, so each
            /// early return gives defaults to the ones not yet parsed. Integer fields must be ≥ 0.
            /// An empty price is valid and means null.
            /// </summary>
            private bool ValidateStockInputs(out string error, out int stockPhys, out int stockRes, out int seuil, out decimal? prixAchat)
            {
                if (!int.TryParse(EditStockPhysiqueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out stockPhys) || stockPhys < 0)
                {
                    error = "Stock physique invalide (entier >= 0).";
                    stockRes = 0; seuil = 0; prixAchat = null;
                    return false;
                }

                if (!int.TryParse(EditStockReserveText, NumberStyles.Integer, CultureInfo.InvariantCulture, out stockRes) || stockRes < 0)
                {
                    error = "Stock réservé invalide (entier >= 0).";
                    seuil = 0; prixAchat = null;
                    return false;
                }

                if (!int.TryParse(EditSeuilAlerteText, NumberStyles.Integer, CultureInfo.InvariantCulture, out seuil) || seuil < 0)
                {
                    error = "Seuil alerte invalide (entier >= 0).";
                    prixAchat = null;
                    return false;
                }

                if (string.IsNullOrWhiteSpace(EditPrixAchatText))
                {
                    prixAchat = null;
                }
                else
                {
                    // With the invariant culture, '.' is the decimal separator, so "12.50" parses
                    // to 12.50.
                    if (!decimal.TryParse(EditPrixAchatText, NumberStyles.Number, CultureInfo.InvariantCulture, out var pa) || pa < 0m)
                    {
                        error = "Prix achat invalide (décimal >= 0). Astuce: utiliser '.' comme séparateur.";
                        prixAchat = null;
                        return false;
                    }
                    prixAchat = pa;
                }

                error = string.Empty;
                return true;
            }

            /// <summary>
            /// Returns whether the value actually changed, using the type's default equality
            /// (reference equality for StockRow and Produit). CallerMemberName fills in the calling
            /// property's name for the change notification.
            /// </summary>
            private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return false;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                return true;
            }

            /// <summary>
            /// WPF bindings subscribe to this event to pick up changes to the properties set
            /// through SetField.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
