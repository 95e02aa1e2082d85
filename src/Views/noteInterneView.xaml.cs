/*
 * Manages the internal notes of the seller held in CurrentSession, each note tied to a pre-sale.
 * ReloadAsync fills the grid with that seller's notes, newest first. Selecting a row copies its
 * fields into the form and stores its id in _selectedNoteId, which update and delete then act on.
 * Each action first reads the session seller id. It then checks the form, and re-reads the note
 * and the pre-sale filtered by that seller, so another seller's note or pre-sale is refused. Every
 * handler opens its own GroupyContext and reports errors in message boxes instead of letting them
 * escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Data;
using projetGroupy2Back.Security;

namespace projetGroupy2Back.Views
{
    /// <summary>
    /// Plain row shape for a client message: the message, pre-sale and client ids, a title, the
    /// content, and a read flag with its read date.
    /// </summary>
    public sealed class MessageClientRow
    {
        public int IdMessage { get; set; }
        public int IdPrevente { get; set; }
        public int IdClient { get; set; }
        public string Titre { get; set; }
        public string Contenu { get; set; } = string.Empty;
        public bool Lu { get; set; }
        public DateTime? DateLu { get; set; }
    }

    public partial class noteInterneView : UserControl
    {
        /// <summary>
        /// Id of the note picked in the grid; null means none is selected, and update and delete
        /// then refuse to act.
        /// </summary>
        private int? _selectedNoteId;

        public noteInterneView()
        {
            InitializeComponent();
            Loaded += async (_, _) => await ReloadAsync();
        }

        /// <summary>
        /// Throws when no seller is logged in; every caller runs inside a try block whose catch
        /// shows the message.
        /// </summary>
        private int GetCurrentVendeurIdOrThrow()
        {
            if (!CurrentSession.CurrentVendeurId.HasValue)
                throw new InvalidOperationException("Aucun vendeur connecté.");

            return CurrentSession.CurrentVendeurId.Value;
        }

        /// <summary>
        /// Uses the selected item's text, or "info" when nothing is selected or its content is not
        /// a non-blank string.
        /// </summary>
        private static string GetSelectedTypeNote(ComboBox cmb)
        {
            var item = cmb.SelectedItem as ComboBoxItem;
            if (item?.Content is string s && !string.IsNullOrWhiteSpace(s))
                return s;

            return "info";
        }

        /// <summary>
        /// The text is trimmed before parsing, and zero, negative or non-numeric input fails: " 12
        /// " gives 12, while "0" returns false.
        /// </summary>
        private bool TryGetIdPrevente(out int idPrevente)
        {
            return int.TryParse(TxtIdPrevente.Text?.Trim(), out idPrevente) && idPrevente > 0;
        }

        /// <summary>
        /// Resets the form to a new-note state; index 0 gives the first note type in the combo.
        /// </summary>
        private void ClearForm()
        {
            _selectedNoteId = null;
            TxtIdPrevente.Text = string.Empty;
            TxtContenu.Text = string.Empty;
            CmbTypeNote.SelectedIndex = 0;
            NotesGrid.SelectedItem = null;
        }

        /// <summary>
        /// Read-only query without tracking; notes with the same creation time are ordered by
        /// descending id, so the order is stable.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadAsync()
        {
            try
            {
                var vendeurId = GetCurrentVendeurIdOrThrow();

                await using var db = new GroupyContext();
                var notes = await db.NotesInternes
                    .AsNoTracking()
                    .Where(n => n.IdVendeur == vendeurId)
                    .OrderByDescending(n => n.DateCreation)
                    .ThenByDescending(n => n.Id)
                    .ToListAsync();

                NotesGrid.ItemsSource = notes;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A null or non-note selection clears the stored id but leaves the form text as it was.
        /// </summary>
        private void NotesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NotesGrid.SelectedItem is not Models.NoteInterne n)
            {
                _selectedNoteId = null;
                return;
            }

            _selectedNoteId = n.Id;
            TxtIdPrevente.Text = n.IdPrevente.ToString();
            TxtContenu.Text = n.Contenu;

            // Sélection combo sur le type
            for (var i = 0; i < CmbTypeNote.Items.Count; i++)
            {
                // The combo is matched on its displayed text, and a null note type counts as
                // "info"; if no item matches, the previous combo selection stays.
                if (CmbTypeNote.Items[i] is ComboBoxItem item &&
                    (item.Content?.ToString() ?? "") == (n.TypeNote ?? "info"))
                {
                    CmbTypeNote.SelectedIndex = i;
                    break;
                }
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

        private void BtnNew_Click(object sender, RoutedEventArgs e) => ClearForm();

        /// <summary>
        /// Checks run in this order: seller, pre-sale id, content, then pre-sale ownership; the
        /// first failure shows a warning and stops before anything is saved.
        /// </summary>
        private async void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vendeurId = GetCurrentVendeurIdOrThrow();

                if (!TryGetIdPrevente(out var idPrevente))
                {
                    MessageBox.Show("IdPrévente invalide.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var contenu = TxtContenu.Text?.Trim();
                if (string.IsNullOrWhiteSpace(contenu))
                {
                    MessageBox.Show("Le contenu est obligatoire.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await using var db = new GroupyContext();

                // A pre-sale counts as the seller's only through its product; a pre-sale with no
                // product is refused.
                var ownsPrevente = await db.Preventes
                    .AsNoTracking()
                    .AnyAsync(p => p.IdPrevente == idPrevente && p.Produit != null && p.Produit.IdVendeur == vendeurId);
                if (!ownsPrevente)
                {
                    MessageBox.Show("Prévente introuvable ou non associée à votre vendeur.", "Accès refusé", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var note = new Models.NoteInterne
                {
                    IdPrevente = idPrevente,
                    IdVendeur = vendeurId,
                    Contenu = contenu,
                    TypeNote = GetSelectedTypeNote(CmbTypeNote),
                    DateCreation = DateTime.Now
                };

                db.NotesInternes.Add(note);
                await db.SaveChangesAsync();

                // The grid is reloaded before the form is cleared, so the new note appears and the
                // form is ready for another one.
                await ReloadAsync();
                ClearForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vendeurId = GetCurrentVendeurIdOrThrow();

                if (_selectedNoteId == null)
                {
                    MessageBox.Show("Sélectionnez une note à modifier.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!TryGetIdPrevente(out var idPrevente))
                {
                    MessageBox.Show("IdPrévente invalide.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var contenu = TxtContenu.Text?.Trim();
                if (string.IsNullOrWhiteSpace(contenu))
                {
                    MessageBox.Show("Le contenu est obligatoire.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await using var db = new GroupyContext();

                // Filtering on the seller as well as the id means a note belonging to another
                // seller is treated as not found.
                var note = await db.NotesInternes.FirstOrDefaultAsync(n => n.Id == _selectedNoteId.Value && n.IdVendeur == vendeurId);
                if (note == null)
                {
                    MessageBox.Show("Note introuvable (ou non autorisée).", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The note may have been deleted elsewhere, so the grid is refreshed and the
                    // form cleared to drop the stale row.
                    await ReloadAsync();
                    ClearForm();
                    return;
                }

                // The pre-sale id in the form is checked again, because the user can move the note
                // to another pre-sale.
                var ownsPrevente = await db.Preventes
                    .AsNoTracking()
                    .AnyAsync(p => p.IdPrevente == idPrevente && p.Produit != null && p.Produit.IdVendeur == vendeurId);
                if (!ownsPrevente)
                {
                    MessageBox.Show("Prévente introuvable ou non associée à votre vendeur.", "Accès refusé", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The note was loaded with tracking, so setting these fields and saving updates
                // the existing row; the creation date is left unchanged.
                note.IdPrevente = idPrevente;
                note.Contenu = contenu;
                note.TypeNote = GetSelectedTypeNote(CmbTypeNote);

                await db.SaveChangesAsync();
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vendeurId = GetCurrentVendeurIdOrThrow();

                if (_selectedNoteId == null)
                {
                    MessageBox.Show("Sélectionnez une note à supprimer.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Confirmation comes before any database access, so answering No costs no query.
                var confirm = MessageBox.Show(
                    "Confirmer la suppression de la note sélectionnée ?",
                    "Suppression",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                    return;

                await using var db = new GroupyContext();
                // The note is looked up again by id and seller, so a stale selection or another
                // seller's note cannot be deleted.
                var note = await db.NotesInternes.FirstOrDefaultAsync(n => n.Id == _selectedNoteId.Value && n.IdVendeur == vendeurId);
                if (note == null)
                {
                    MessageBox.Show("Note introuvable (ou non autorisée).", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                    await ReloadAsync();
                    ClearForm();
                    return;
                }

                db.NotesInternes.Remove(note);
                await db.SaveChangesAsync();

                await ReloadAsync();
                ClearForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
