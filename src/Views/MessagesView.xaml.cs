/*
 * Lets the signed-in seller list, create, edit and delete their own messages, see which clients
 * each message is linked to, reply to a client's message, and link a message to a client. The
 * "send" is simulated by inserting a message_client row. The click handlers pass work to the
 * nested Vm and reload the list after each successful write. Each Vm operation opens its own
 * short-lived GroupyContext. Choosing a message sets SelectedMessageModel, which builds an
 * editable MessageVm copy and starts loading that message's client links.
 * CurrentSession.CurrentVendeurId gates the list, save and delete paths, and _pendingReplyClientId
 * carries a reply's target client from ReplyToClientMessage into the next insert made by
 * TrySaveAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using projetGroupy2Back.Data;
using projetGroupy2Back.Models;
using projetGroupy2Back.Security;
using System.Windows;
using Microsoft.EntityFrameworkCore;

namespace projetGroupy2Back.Views
{
    public partial class MessagesView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One view-model instance lives as long as the control and is the binding source for all
        /// of its bindings.
        /// </summary>
        private readonly Vm _vm = new Vm();

        public MessagesView()
        {
            InitializeComponent();
            DataContext = _vm;
            // Loaded can fire again whenever the control re-enters the visual tree, so the list is
            // re-queried each time.
            Loaded += async (_, _) => await _vm.LoadAsync();
        }

        private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => await _vm.LoadAsync();

        private void New_Click(object sender, System.Windows.RoutedEventArgs e) => _vm.NewMessage();

        private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // On failure nothing is reloaded, so the user's edits stay in the form and can be
            // corrected.
            var (ok, error) = await _vm.TrySaveAsync();
            if (!ok)
            {
                MessageBox.Show(error, "Enregistrement", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // TrySaveAsync has already put a MessageVm holding the real IdMessage into
            // SelectedMessage, so this reload can reselect the saved row by id.
            await _vm.LoadAsync();
        }

        private async void Delete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (MessageBox.Show("Supprimer ce message ?", "Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var (ok, error) = await _vm.TryDeleteAsync();
            if (!ok)
            {
                MessageBox.Show(error, "Suppression", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // After a delete SelectedMessage is null, so LoadAsync takes its branch that only
            // refreshes (and therefore empties) the client list.
            await _vm.LoadAsync();
        }

        private void ReplyToClient_Click(object sender, System.Windows.RoutedEventArgs e) => _vm.ReplyToClientMessage();

        private async void SendToClients_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // rows is the SaveChangesAsync count, which is 1 for the single inserted link.
            var (ok, error, rows) = await _vm.TrySendToClientsAsync();
            if (!ok)
            {
                MessageBox.Show(error, "Envoi (simulation)", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show($"Envoi simulé : {rows} destinataire(s) ajouté(s) dans message_client.", "Envoi", MessageBoxButton.OK, MessageBoxImage.Information);
            await _vm.LoadAsync();
        }

        /// <summary>
        /// Holds the message list, the selected message and its client links, and performs every
        /// database read and write for this view.
        /// </summary>
        private sealed class Vm : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            public ObservableCollection<projetGroupy2Back.Models.Message> Messages { get; } = new();
            public ObservableCollection<MessageClientRow> MessageClients { get; } = new();
            private projetGroupy2Back.Models.Message? _selectedMessageModel;
            public projetGroupy2Back.Models.Message? SelectedMessageModel
            {
                get => _selectedMessageModel;
                set
                {
                    // SetField returns false for an equal value, so reselecting the same item
                    // neither rebuilds the editable copy nor reloads the links.
                    if (!SetField(ref _selectedMessageModel, value)) return;
                    // Editing happens on a separate MessageVm copy, so the model shown in the list
                    // is left unchanged until a save and reload.
                    SelectedMessage = value == null ? null : new MessageVm(value);
                    // Started without awaiting. LoadMessageClientsAsync catches its own errors,
                    // and it reads SelectedMessage, which must already be set on the line above.
                    _ = LoadMessageClientsAsync();
                }
            }

            private MessageVm? _selectedMessage;
            public MessageVm? SelectedMessage
            {
                get => _selectedMessage;
                // Private setter: SelectedMessage can hold an unsaved draft (IdMessage 0) while
                // SelectedMessageModel is null.
                private set => SetField(ref _selectedMessage, value);
            }

            private MessageClientRow? _selectedMessageClientRow;
            public MessageClientRow? SelectedMessageClientRow
            {
                get => _selectedMessageClientRow;
                set => SetField(ref _selectedMessageClientRow, value);
            }

            public void NewMessage()
            {
                // Cleared first so that a blank new message is never linked automatically to a
                // client chosen by an earlier reply.
                _pendingReplyClientId = null;
                if (CurrentSession.CurrentVendeurId == null)
                {
                    MessageBox.Show("Session vendeur invalide.", "Messages", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var vendeurId = CurrentSession.CurrentVendeurId.Value;
                // Clearing the model also empties the client list. The draft created next has
                // IdMessage 0, which TrySaveAsync treats as an insert. Its IdPrevente of 0 fails
                // validation until the user enters a positive id.
                SelectedMessageModel = null;
                SelectedMessage = new MessageVm(new projetGroupy2Back.Models.Message
                {
                    IdMessage = 0,
                    IdPrevente = 0,
                    IdVendeur = vendeurId,
                    Titre = null,
                    Contenu = string.Empty,
                    TypeMessage = "info",
                    DateCreation = DateTime.Now,
                    DateModif = DateTime.Now
                });
            }

            /// <summary>
            /// Set by ReplyToClientMessage, then consumed and cleared by TrySaveAsync once the
            /// reply has been inserted. NewMessage also clears it.
            /// </summary>
            private int? _pendingReplyClientId;

            public void ReplyToClientMessage()
            {
                if (CurrentSession.CurrentVendeurId == null)
                {
                    MessageBox.Show("Session vendeur invalide.", "Messages", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The row is read before SelectedMessageModel is cleared, because clearing it
                // empties the MessageClients list the row came from.
                var selected = SelectedMessageClientRow;
                if (selected == null)
                {
                    MessageBox.Show("Sélectionne un message client à droite pour répondre.", "Messages", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var vendeurId = CurrentSession.CurrentVendeurId.Value;
                // For example, a title of "  Question " becomes "Re: Question", and a blank title
                // becomes "Re: (sans titre)".
                var title = string.IsNullOrWhiteSpace(selected.Titre) ? "(sans titre)" : selected.Titre.Trim();
                var original = selected.Contenu ?? string.Empty;

                SelectedMessageModel = null;
                var reply = new MessageVm(new projetGroupy2Back.Models.Message
                {
                    IdMessage = 0,
                    IdPrevente = 0,
                    IdVendeur = vendeurId,
                    Titre = $"Re: {title}",
                    Contenu = $"Bonjour,\n\nRéponse :\n\n\n\n--- Message client ---\n{original}",
                    TypeMessage = "info",
                    DateCreation = DateTime.Now,
                    DateModif = DateTime.Now
                });
                // The constructor set the prevente text to "0". Here it is replaced with the
                // client row's prevente, so the reply passes validation and points at the same
                // prevente.
                reply.IdPreventeText = selected.IdPrevente.ToString(CultureInfo.InvariantCulture);
                SelectedMessage = reply;

                // Set last, after the selection changes above, so that saving this draft links it
                // to the client being answered.
                _pendingReplyClientId = selected.IdClient;
            }

            /// <summary>
            /// Loads the current seller's messages, newest DateCreation first, with the higher
            /// IdMessage first on ties. Errors are shown in a box instead of being thrown, so
            /// callers always continue.
            /// </summary>
            public async System.Threading.Tasks.Task LoadAsync()
            {
                try
                {
                    // Without a seller session the list and selection are emptied; clearing
                    // SelectedMessageModel also empties the client list when it was set.
                    if (CurrentSession.CurrentVendeurId == null)
                    {
                        Messages.Clear();
                        SelectedMessageModel = null;
                        SelectedMessage = null;
                        return;
                    }

                    var vendeurId = CurrentSession.CurrentVendeurId.Value;
                    using var ctx = new GroupyContext();
                    var rows = await ctx.Messages
                        .AsNoTracking()
                        .Where(m => m.IdVendeur == vendeurId)
                        .OrderByDescending(m => m.DateCreation)
                        .ThenByDescending(m => m.IdMessage)
                        .ToListAsync();

                    // The list is cleared only after the query returns, so it is never shown empty
                    // while the await is pending.
                    Messages.Clear();
                    foreach (var r in rows) Messages.Add(r);

                    // Reselects the previously edited message by id. Assigning the freshly loaded
                    // row rebuilds the editable copy and its client links when it differs from the
                    // current model. If the id is gone, FirstOrDefault yields null and clears the
                    // selection.
                    if (SelectedMessage != null && SelectedMessage.IdMessage > 0)
                    {
                        SelectedMessageModel = rows.FirstOrDefault(x => x.IdMessage == SelectedMessage.IdMessage);
                    }
                    else
                    {
                        // For a draft or no selection, this only refreshes the client list, which
                        // leaves it empty.
                        await LoadMessageClientsAsync();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "DB - Messages", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            /// <summary>
            /// Generation counter that lets only the most recent LoadMessageClientsAsync call fill
            /// the list.
            /// </summary>
            private int _messageClientsLoad;

            private async System.Threading.Tasks.Task LoadMessageClientsAsync()
            {
                // Each call takes a new number. For example, selecting A starts load 1 and then
                // selecting B starts load 2; if A's query finishes last, 1 != 2 and its rows are
                // discarded.
                var load = ++_messageClientsLoad;
                MessageClients.Clear();
                // The list is cleared before this check, so drafts and an empty selection show no
                // links.
                if (SelectedMessage == null || SelectedMessage.IdMessage <= 0)
                    return;

                try
                {
                    using var ctx = new GroupyContext();
                    // The join copies the message's prevente, title and content onto each
                    // message_client row for the selected message, ordered by client id.
                    var rows = await ctx.MessageClients
                        .AsNoTracking()
                        .Join(ctx.Messages.AsNoTracking(),
                            mc => mc.IdMessage,
                            m => m.IdMessage,
                            (mc, m) => new { mc, m })
                        .Where(x => x.mc.IdMessage == SelectedMessage.IdMessage)
                        .OrderBy(x => x.mc.IdClient)
                        .Select(x => new MessageClientRow
                        {
                            IdMessage = x.mc.IdMessage,
                            IdPrevente = x.m.IdPrevente,
                            IdClient = x.mc.IdClient,
                            Titre = x.m.Titre,
                            Contenu = x.m.Contenu,
                            Lu = x.mc.Lu,
                            DateLu = x.mc.DateLu
                        })
                        .ToListAsync();
                    if (load != _messageClientsLoad) return;

                    foreach (var r in rows) MessageClients.Add(r);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "DB - Messages clients", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            /// <summary>
            /// Validates in a fixed order (selection, session, prevente id, content, prevente in
            /// the database) and reports every failure, including exceptions, as (false, message)
            /// instead of throwing.
            /// </summary>
            public async System.Threading.Tasks.Task<(bool ok, string error)> TrySaveAsync()
            {
                if (SelectedMessage == null)
                    return (false, "Aucun message sélectionné.");

                if (CurrentSession.CurrentVendeurId == null)
                    return (false, "Session vendeur invalide.");

                var vendeurIdSession = CurrentSession.CurrentVendeurId.Value;

                if (!SelectedMessage.TryGetIdPrevente(out var idPrevente, out var err))
                    return (false, err);

                if (string.IsNullOrWhiteSpace(SelectedMessage.Contenu))
                    return (false, "Le contenu du message est obligatoire.");

                try
                {
                    using var ctx = new GroupyContext();

                    // The prevente must exist for both the insert and the update path.
                    bool preventeExiste = await ctx.Preventes.AnyAsync(p => p.IdPrevente == idPrevente);
                    if (!preventeExiste)
                        return (false, $"Prévente #{idPrevente} introuvable.");

                    // IdMessage 0 marks a draft to insert. Any other id is looked up and updated.
                    if (SelectedMessage.IdMessage == 0)
                    {
                        var entity = new projetGroupy2Back.Models.Message
                        {
                            IdPrevente = idPrevente,
                            IdVendeur = vendeurIdSession,
                            Titre = string.IsNullOrWhiteSpace(SelectedMessage.Titre) ? null : SelectedMessage.Titre.Trim(),
                            Contenu = SelectedMessage.Contenu.Trim(),
                            TypeMessage = string.IsNullOrWhiteSpace(SelectedMessage.TypeMessage) ? "info" : SelectedMessage.TypeMessage.Trim(),
                            DateCreation = DateTime.Now,
                            DateModif = DateTime.Now
                        };
                        ctx.Messages.Add(entity);
                        // The first SaveChangesAsync lets EF fill entity.IdMessage with the
                        // generated key, which the client link below needs.
                        await ctx.SaveChangesAsync();

                        // Si on vient de "Répondre" : lier automatiquement ce nouveau message au client sélectionné.
                        if (_pendingReplyClientId is int clientId)
                        {
                            // The message is already committed at this point. A missing client
                            // returns false without removing it, and the pending id stays set.
                            // Clients are matched on IdUser.
                            var clientExists = await ctx.Clients.AsNoTracking().AnyAsync(c => c.IdUser == clientId);
                            if (!clientExists)
                                return (false, $"Client introuvable pour Id={clientId}.");

                            var alreadyLinked = await ctx.MessageClients.AnyAsync(mc => mc.IdMessage == entity.IdMessage && mc.IdClient == clientId);
                            if (!alreadyLinked)
                            {
                                ctx.MessageClients.Add(new MessageClient
                                {
                                    IdMessage = entity.IdMessage,
                                    IdClient = clientId,
                                    Lu = false,
                                    DateLu = null
                                });
                                await ctx.SaveChangesAsync();
                            }
                            // Cleared so that a later save of this message does not try to link it
                            // again.
                            _pendingReplyClientId = null;
                        }

                        // Replaces the draft with a copy holding the generated id, so the caller's
                        // LoadAsync can reselect the new row.
                        SelectedMessage = new MessageVm(entity);
                    }
                    else
                    {
                        // Loaded with tracking so that the property assignments below are written
                        // by SaveChangesAsync.
                        var entity = await ctx.Messages.FirstOrDefaultAsync(m => m.IdMessage == SelectedMessage.IdMessage);
                        if (entity == null)
                            return (false, "Message introuvable en base.");
                        // A seller may only modify messages whose IdVendeur matches the session.
                        if (entity.IdVendeur != vendeurIdSession)
                            return (false, "Accès refusé : ce message n'appartient pas à ce vendeur.");

                        entity.IdPrevente = idPrevente;
                        // The seller id always comes from the session. The editable IdVendeurText
                        // is never read here.
                        entity.IdVendeur = vendeurIdSession;
                        entity.Titre = string.IsNullOrWhiteSpace(SelectedMessage.Titre) ? null : SelectedMessage.Titre.Trim();
                        entity.Contenu = SelectedMessage.Contenu.Trim();
                        entity.TypeMessage = string.IsNullOrWhiteSpace(SelectedMessage.TypeMessage) ? "info" : SelectedMessage.TypeMessage.Trim();
                        entity.DateModif = DateTime.Now;
                        await ctx.SaveChangesAsync();
                        SelectedMessage = new MessageVm(entity);
                    }
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// Deletes only an already-saved message (IdMessage &gt; 0) owned by the session's
            /// seller, with the same lookup and ownership check as the update path.
            /// </summary>
            public async System.Threading.Tasks.Task<(bool ok, string error)> TryDeleteAsync()
            {
                if (SelectedMessage == null || SelectedMessage.IdMessage <= 0)
                    return (false, "Aucun message existant sélectionné.");

                if (CurrentSession.CurrentVendeurId == null)
                    return (false, "Session vendeur invalide.");

                var vendeurIdSession = CurrentSession.CurrentVendeurId.Value;

                try
                {
                    using var ctx = new GroupyContext();
                    var entity = await ctx.Messages.FirstOrDefaultAsync(m => m.IdMessage == SelectedMessage.IdMessage);
                    if (entity == null)
                        return (false, "Message introuvable en base.");
                    if (entity.IdVendeur != vendeurIdSession)
                        return (false, "Accès refusé : ce message n'appartient pas à ce vendeur.");

                    ctx.Messages.Remove(entity);
                    await ctx.SaveChangesAsync();
                    // Leaving the selection null makes the following LoadAsync skip reselection.
                    SelectedMessage = null;
                    return (true, string.Empty);
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }
            }

            /// <summary>
            /// Links the selected message to the client of the selected right-hand row by inserting
            /// a message_client row marked unread, and returns the saved row count.
            /// </summary>
            public async System.Threading.Tasks.Task<(bool ok, string error, int rows)> TrySendToClientsAsync()
            {
                if (SelectedMessage == null)
                    return (false, "Aucun message sélectionné.", 0);
                // A draft has no database id yet, so it cannot be linked.
                if (SelectedMessage.IdMessage == 0)
                    return (false, "Enregistre d'abord le message (IdMessage = 0).", 0);

                var selected = SelectedMessageClientRow;
                if (selected == null)
                    return (false, "Sélectionne un client (ligne à droite) avant d'envoyer.", 0);

                var idClient = selected.IdClient;

                try
                {
                    using var ctx = new GroupyContext();

                    // Each step and its outcome are written through DebugDb.Log.
                    DebugDb.Log($"[SendToClients] IdMessage={SelectedMessage.IdMessage} IdClient(selection)={idClient}");

                    var clientExists = await ctx.Clients.AsNoTracking().AnyAsync(c => c.IdUser == idClient);
                    DebugDb.Log($"[SendToClients] Client existe (Clients.IdUser == {idClient}) = {clientExists}");
                    if (!clientExists)
                        return (false, $"Client introuvable pour Id={idClient}.", 0);

                    var already = await ctx.MessageClients
                        .AnyAsync(mc => mc.IdMessage == SelectedMessage.IdMessage && mc.IdClient == idClient);
                    DebugDb.Log($"[SendToClients] Déjà envoyé = {already}");
                    if (already)
                        return (false, "Déjà envoyé à ce client (message_client existe déjà).", 0);

                    ctx.MessageClients.Add(new MessageClient
                    {
                        IdMessage = SelectedMessage.IdMessage,
                        IdClient = idClient,
                        Lu = false,
                        DateLu = null
                    });

                    var rows = await ctx.SaveChangesAsync();
                    DebugDb.Log($"[SendToClients] SaveChanges => {rows}");
                    return (true, string.Empty, rows);
                }
                catch (Exception ex)
                {
                    // The same dumped text is logged and returned as the error shown to the user.
                    var dump = DebugDb.Dump(ex);
                    DebugDb.Log(dump);
                    return (false, dump, 0);
                }
            }

            /// <summary>
            /// Assigns the field and raises PropertyChanged, with the caller's property name
            /// supplied by CallerMemberName, only when Equals reports a change. The return value
            /// tells setters whether to run their side effects.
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
        /// Editable copy of a Message for the form. Ids are exposed as text for binding, while
        /// IdMessage and the dates are read-only. Changes reach the database only through
        /// TrySaveAsync.
        /// </summary>
        private sealed class MessageVm : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            public int IdMessage { get; }
            public MessageVm(projetGroupy2Back.Models.Message model)
            {
                IdMessage = model.IdMessage;
                // Formatted with the invariant culture so TryGetIdPrevente can parse the same text
                // back.
                IdPreventeText = model.IdPrevente.ToString(CultureInfo.InvariantCulture);
                IdVendeurText = model.IdVendeur.ToString(CultureInfo.InvariantCulture);
                Titre = model.Titre;
                Contenu = model.Contenu;
                TypeMessage = model.TypeMessage;
                DateCreation = model.DateCreation;
                DateModif = model.DateModif;
            }

            private string _idPreventeText = "0";
            public string IdPreventeText { get => _idPreventeText; set => SetField(ref _idPreventeText, value); }

            private string _idVendeurText = "0";
            public string IdVendeurText { get => _idVendeurText; set => SetField(ref _idVendeurText, value); }

            private string? _titre;
            public string? Titre { get => _titre; set => SetField(ref _titre, value); }

            private string _contenu = string.Empty;
            public string Contenu { get => _contenu; set => SetField(ref _contenu, value); }

            private string _typeMessage = "info";
            public string TypeMessage { get => _typeMessage; set => SetField(ref _typeMessage, value); }

            public DateTime? DateCreation { get; }
            public DateTime? DateModif { get; }

            /// <summary>
            /// Accepts only integers greater than zero. For example, "12" and " 12 " give 12, while
            /// "0", "-3", "1.5" and "abc" fail with the error text.
            /// </summary>
            public bool TryGetIdPrevente(out int idPrevente, out string error)
            {
                if (!int.TryParse(IdPreventeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out idPrevente) || idPrevente <= 0)
                {
                    error = "IdPrévente invalide (entier > 0).";
                    return false;
                }
                error = string.Empty;
                return true;
            }

            /// <summary>
            /// Same change-notification rule as Vm.SetField, but raising this copy's own
            /// PropertyChanged.
            /// </summary>
            private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            {
                if (Equals(field, value)) return false;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                return true;
            }
        }
    }
}
