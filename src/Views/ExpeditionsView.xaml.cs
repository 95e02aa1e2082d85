/*
 * Lists the préventes whose product belongs to the connected vendeur, with each one's shipping
 * status and tracking number, and lets the user edit the shipment of the selected one. The
 * code-behind keeps a private view model as DataContext. Each load or save opens its own
 * GroupyContext and reads the vendeur id from CurrentSession. Selecting a row copies its values
 * into separate edit fields. Saving writes those fields to the database, then reloads the whole
 * list, because the rows are plain snapshots.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Data;
using projetGroupy2Back.Models;
using projetGroupy2Back.Security;

namespace projetGroupy2Back.Views
{
    // Suivi des expéditions des préventes du vendeur connecté.
    public partial class ExpeditionsView : UserControl
    {
        private readonly Vm _vm = new();

        public ExpeditionsView()
        {
            InitializeComponent();
            DataContext = _vm;
            // The list reloads on every Loaded event, so it is refreshed each time the control is
            // shown again.
            Loaded += async (_, _) => await _vm.LoadAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await _vm.LoadAsync();

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var (ok, error) = await _vm.TrySaveAsync();
            // On failure the list is not reloaded, so the selection and the values being typed
            // stay in place for correction.
            if (!ok)
            {
                MessageBox.Show(error, "Expédition", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await _vm.LoadAsync();
        }

        private sealed class Vm : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            public ObservableCollection<ExpeditionRow> Rows { get; } = new();

            private ExpeditionRow? _selectedRow;
            public ExpeditionRow? SelectedRow
            {
                get => _selectedRow;
                set
                {
                    // Choosing the same row again, or clearing the selection, leaves the edit
                    // fields unchanged, so unsaved input is not overwritten.
                    if (!SetField(ref _selectedRow, value) || value == null) return;
                    // A row with no expedition yet shows "en attente" and an empty tracking
                    // number.
                    EditStatut = value.Statut ?? "en attente";
                    EditNumeroTracking = value.NumeroTracking ?? string.Empty;
                }
            }

            private string _editStatut = "en attente";
            public string EditStatut { get => _editStatut; set => SetField(ref _editStatut, value); }

            private string _editNumeroTracking = string.Empty;
            public string EditNumeroTracking { get => _editNumeroTracking; set => SetField(ref _editNumeroTracking, value); }

            public async System.Threading.Tasks.Task LoadAsync()
            {
                // Without a connected vendeur, nothing is queried and the current rows stay as
                // they were.
                if (CurrentSession.CurrentVendeurId == null)
                {
                    MessageBox.Show("Aucun vendeur connecté.", "Sécurité", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int vendeurId = CurrentSession.CurrentVendeurId.Value;

                try
                {
                    using var context = new GroupyContext();
                    // The read is untracked because the rows are only displayed. A prévente with
                    // no product, or a product owned by another vendeur, is not listed.
                    var preventes = await context.Preventes
                        .AsNoTracking()
                        .Include(p => p.Produit)
                        .Include(p => p.Expedition)
                        .Where(p => p.Produit != null && p.Produit.IdVendeur == vendeurId)
                        .OrderBy(p => p.IdPrevente)
                        .ToListAsync();

                    // The rows are cleared only after the query has succeeded, so a database error
                    // keeps the previous list on screen.
                    Rows.Clear();
                    foreach (var p in preventes)
                    {
                        Rows.Add(new ExpeditionRow
                        {
                            IdPrevente = p.IdPrevente,
                            ProduitNom = p.Produit?.Nom ?? $"Produit #{p.IdProduit}",
                            Statut = p.Expedition?.Statut,
                            NumeroTracking = p.Expedition?.NumeroTracking
                        });
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "DB - Expéditions", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Met à jour l'expédition de la prévente sélectionnée, ou la crée si elle n'en a pas.
            public async System.Threading.Tasks.Task<(bool Ok, string Error)> TrySaveAsync()
            {
                if (CurrentSession.CurrentVendeurId == null)
                    return (false, "Aucun vendeur connecté.");

                if (SelectedRow == null)
                    return (false, "Sélectionnez une prévente.");

                int vendeurId = CurrentSession.CurrentVendeurId.Value;

                try
                {
                    using var context = new GroupyContext();
                    // This query is tracked, unlike the one in LoadAsync, so SaveChangesAsync can
                    // detect the changes to the expedition.
                    var prevente = await context.Preventes
                        .Include(p => p.Produit)
                        .Include(p => p.Expedition)
                        .FirstOrDefaultAsync(p => p.IdPrevente == SelectedRow.IdPrevente);

                    // Ownership is checked again against the database. A missing prévente, one
                    // without a product (IdVendeur is then null) and one owned by another vendeur
                    // all get the same message.
                    if (prevente == null || prevente.Produit?.IdVendeur != vendeurId)
                        return (false, "Prévente introuvable ou non associée à votre vendeur.");

                    // A new Expedition attached through the navigation is inserted on save, and EF
                    // Core fills in its IdPrevente from the relationship.
                    prevente.Expedition ??= new Expedition();
                    prevente.Expedition.Statut = EditStatut;
                    // A blank entry is stored as null; otherwise the value is trimmed, so " AB12 "
                    // is saved as "AB12". The status is saved as it is.
                    prevente.Expedition.NumeroTracking = string.IsNullOrWhiteSpace(EditNumeroTracking) ? null : EditNumeroTracking.Trim();

                    await context.SaveChangesAsync();
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    // Errors are returned as a message instead of being thrown, and Save_Click
                    // shows that message.
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// Returns false when the value is unchanged, so no notification is raised; the
            /// SelectedRow setter relies on this result.
            /// </summary>
            private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            {
                if (Equals(field, value)) return false;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                return true;
            }
        }

        /// <summary>
        /// Rows do not raise change notifications, so edits go through EditStatut and
        /// EditNumeroTracking and are shown only after a reload.
        /// </summary>
        private sealed class ExpeditionRow
        {
            public int IdPrevente { get; set; }
            public string ProduitNom { get; set; } = string.Empty;
            public string? Statut { get; set; }
            public string? NumeroTracking { get; set; }
        }
    }
}
