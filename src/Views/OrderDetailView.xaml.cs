/*
 * Shows one pre-sale chosen by id and lets the user edit it or delete it, alongside read-only
 * product, invoice and shipment details. The control creates a private view model and binds it as
 * DataContext. On Loaded, the model reads the pre-sale with its product and shipment, then the
 * invoice that has the same pre-sale id, and copies the values into properties that raise change
 * notifications. Save checks the text fields, writes them back through a new context and then
 * reloads. Delete asks for confirmation, removes the row and returns to the order list in the main
 * window's content area. Each database call opens its own short-lived GroupyContext, so load, save
 * and delete share no tracked entities.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Data;

namespace projetGroupy2Back.Views
{
    public partial class OrderDetailView : UserControl
    {
        /// <summary>
        /// Binding source for the view: it holds the displayed values of one pre-sale and does all
        /// database reads and writes for it, always filtered on IdPrevente.
        /// </summary>
        private sealed class Vm : INotifyPropertyChanged
        {
            private string _produitNom = string.Empty;
            private DateTime? _dateLimite;
            private bool? _statutPrevente;
            /// <summary>
            /// Quantity and price are kept as text so the user can type anything, and they are
            /// parsed only in TrySaveAsync; "1" and "0" stay on screen until the first load
            /// finishes.
            /// </summary>
            private string _quantiteText = "1";
            private string _prixPreventeText = "0";
            private int? _idClient;
            private string? _numeroFacture;
            private string? _expeditionStatut;
            private string? _expeditionTracking;

            public Vm(int idPrevente)
            {
                IdPrevente = idPrevente;
            }

            public int IdPrevente { get; }

            public string ProduitNom
            {
                get => _produitNom;
                set => SetField(ref _produitNom, value);
            }

            public DateTime? DateLimite
            {
                get => _dateLimite;
                set => SetField(ref _dateLimite, value);
            }

            public bool? StatutPrevente
            {
                get => _statutPrevente;
                set => SetField(ref _statutPrevente, value);
            }

            public string QuantiteText
            {
                get => _quantiteText;
                set => SetField(ref _quantiteText, value);
            }

            public string PrixPreventeText
            {
                get => _prixPreventeText;
                set => SetField(ref _prixPreventeText, value);
            }

            public int? IdClient
            {
                get => _idClient;
                set => SetField(ref _idClient, value);
            }

            public string? NumeroFacture
            {
                get => _numeroFacture;
                set => SetField(ref _numeroFacture, value);
            }

            public string? ExpeditionStatut
            {
                get => _expeditionStatut;
                set => SetField(ref _expeditionStatut, value);
            }

            public string? ExpeditionTracking
            {
                get => _expeditionTracking;
                set => SetField(ref _expeditionTracking, value);
            }

            /// <summary>
            /// Failures are shown in a message box and not rethrown, so callers never see an error;
            /// properties assigned before the failure keep their new values.
            /// </summary>
            public async System.Threading.Tasks.Task LoadAsync()
            {
                try
                {
                    using var context = new GroupyContext();

                    var prevente = await context.Preventes
                        .Include(p => p.Produit)
                        .Include(p => p.Expedition)
                        .FirstOrDefaultAsync(p => p.IdPrevente == IdPrevente);

                    if (prevente == null)
                    {
                        // Throwing here sends a missing pre-sale to the same error message box as
                        // a database failure.
                        throw new InvalidOperationException("Prévente introuvable.");
                    }

                    ProduitNom = prevente.Produit?.Nom ?? "(sans produit)";
                    DateLimite = prevente.DateLimite;
                    StatutPrevente = prevente.StatutPrevente;
                    // Invariant culture gives text in the same format that TrySaveAsync parses
                    // back, so 12 becomes "12" whatever the user's locale.
                    QuantiteText = prevente.Quantite.ToString(CultureInfo.InvariantCulture);
                    PrixPreventeText = prevente.PrixPrevente.ToString(CultureInfo.InvariantCulture);

                    // The invoice is a separate query on the pre-sale id and may not exist; then
                    // the client id and invoice number become null.
                    var facture = await context.Factures
                        .FirstOrDefaultAsync(f => f.IdPrevente == IdPrevente);

                    IdClient = facture?.IdClient;
                    NumeroFacture = facture?.NumeroFacture;

                    ExpeditionStatut = prevente.Expedition?.Statut;
                    ExpeditionTracking = prevente.Expedition?.NumeroTracking;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "DB - Détail commande", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            /// <summary>
            /// Both fields are checked before any database access, and the result tuple carries the
            /// message to show. For example, quantity "0" or "-3" is rejected, "3.5" fails because
            /// NumberStyles.Integer takes no decimal point, and price "0" is accepted.
            /// </summary>
            public async System.Threading.Tasks.Task<(bool Ok, string Error)> TrySaveAsync()
            {
                if (!int.TryParse(QuantiteText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var qte) || qte <= 0)
                {
                    return (false, "Quantité invalide (entier > 0).");
                }

                if (!int.TryParse(PrixPreventeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var prix) || prix < 0)
                {
                    return (false, "Prix prévente invalide (entier >= 0).");
                }

                try
                {
                    using var context = new GroupyContext();
                    // The entity is loaded again in a fresh context, so only the properties set
                    // below are marked as changed.
                    var prevente = await context.Preventes.FirstOrDefaultAsync(p => p.IdPrevente == IdPrevente);
                    if (prevente == null)
                    {
                        return (false, "Prévente introuvable.");
                    }

                    prevente.Quantite = qte;
                    prevente.PrixPrevente = prix;
                    // Only quantity, price, deadline and status are written back; product name,
                    // invoice and shipment values are display-only.
                    prevente.DateLimite = DateLimite;
                    prevente.StatutPrevente = StatutPrevente;
                    prevente.UpdatedAt = DateTime.Now;

                    await context.SaveChangesAsync();
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    // Database errors are turned into the returned message instead of being
                    // thrown.
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// Same lookup pattern as TrySaveAsync; if the row is already gone, it reports failure
            /// with a message.
            /// </summary>
            public async System.Threading.Tasks.Task<(bool Ok, string Error)> TryDeleteAsync()
            {
                try
                {
                    using var context = new GroupyContext();
                    var prevente = await context.Preventes.FirstOrDefaultAsync(p => p.IdPrevente == IdPrevente);
                    if (prevente == null)
                    {
                        return (false, "Prévente introuvable.");
                    }

                    context.Preventes.Remove(prevente);
                    await context.SaveChangesAsync();
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged only when the new value differs according to object.Equals,
            /// and returns whether it changed; a reload that returns the same values raises no
            /// events.
            /// </summary>
            private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
            {
                if (Equals(field, value)) return false;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                return true;
            }
        }

        private readonly Vm _vm;

        public OrderDetailView(int idPrevente)
        {
            InitializeComponent();
            _vm = new Vm(idPrevente);
            DataContext = _vm;

            // The model reloads on every Loaded event, so the data is read again each time the
            // control is shown.
            Loaded += async (_, _) => await _vm.LoadAsync();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the application's main window is a MainWindow.
            if (Application.Current.MainWindow is not MainWindow mw) return;
            mw.ContentArea.Content = new OrdersView();
        }

        /// <summary>
        /// Reloading after a successful save shows the values as they are stored in the database.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var (ok, err) = await _vm.TrySaveAsync();
            if (!ok)
            {
                MessageBox.Show(err, "Enregistrement", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await _vm.LoadAsync();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Supprimer cette prévente ?",
                "Suppression",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            var (ok, err) = await _vm.TryDeleteAsync();
            if (!ok)
            {
                MessageBox.Show(err, "Suppression", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // After a successful delete, it goes back to the order list the same way the back
            // button does.
            Back_Click(sender, e);
        }
    }
}
