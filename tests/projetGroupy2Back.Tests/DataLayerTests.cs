/*
 * Integration tests for the data layer, run against a real MariaDB database that
 * TestDatabase.Reset rebuilds at the start of each test. Each test writes through one
 * GroupyContext and then checks the result through a separate one, so what is read comes from the
 * database and not from the first context's change tracker. The tests check four things: the
 * mapping of every DbSet, which dependent rows disappear when a parent is removed, the seeded
 * login data, and the limit of one stock row per product.
 */
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Data;
using projetGroupy2Back.Models;
using Xunit;

namespace projetGroupy2Back.Tests
{
    public class DataLayerTests
    {
        /// <summary>
        /// A fixed timestamp with no fractional seconds, reused for every date so that the
        /// read-back equality checks compare against exactly the value that was written.
        /// </summary>
        private static readonly DateTime Now = new(2026, 12, 10, 14, 30, 0);

        [Fact]
        public async Task EveryDbSetRoundTripsThroughTheSchema()
        {
            // Without a seed the schema starts empty, so the ids chosen below cannot collide with
            // existing rows.
            TestDatabase.Reset();
            using (var db = new GroupyContext())
            {
                db.Utilisateurs.AddRange(
                    new Utilisateur { IdUser = 1, Email = "v@x.fr", MotDePasse = "hash" },
                    new Utilisateur { IdUser = 2, Email = "c@x.fr", MotDePasse = "hash" });
                // Les clés étrangères sans navigation sont inconnues d'EF : on enregistre parents puis enfants.
                await db.SaveChangesAsync();
                // Seller and client rows reuse the user ids 1 and 2, so they can be saved only
                // after the Utilisateur rows exist.
                db.Vendeurs.Add(new Vendeur { IdUser = 1 });
                db.Clients.Add(new Client { IdUser = 2 });
                await db.SaveChangesAsync();
                // Product 5 belongs to seller 1; the stock, movement and pre-sale rows below all
                // point to it.
                db.Produits.Add(new Produit { IdProduit = 5, IdVendeur = 1, Nom = "Casque" });
                await db.SaveChangesAsync();
                db.Stocks.Add(new Stock { IdProduit = 5, StockPhysique = 8, StockReserve = 3, SeuilAlerte = 10, PrixAchat = 12.5m, Emplacement = "A1", DateCreation = Now, DateModification = Now });
                db.MouvementsStock.Add(new MouvementStock { IdProduit = 5, IdVendeur = 1, TypeMouvement = "entree", Quantite = 8, StockAvant = 0, StockApres = 8, Motif = "Import CSV", MotifDetaille = "stock.csv", DateMouvement = Now });
                // The Expedition is attached through the navigation, so it gets IdPrevente 7 from
                // its parent; the read-back later checks that value.
                db.Preventes.Add(new Prevente { IdPrevente = 7, IdProduit = 5, Quantite = 2, PrixPrevente = 49, DateLimite = Now.AddDays(3), StatutPrevente = true, Expedition = new Expedition { Statut = "finit", NumeroTracking = "TRK1" } });
                db.Factures.Add(new Facture { NumeroFacture = "FAC-1", DateFacture = Now, IdClient = 2, IdProduit = 5, IdPrevente = 7, Quantite = 2, PrixUnitaire = 49m, MontantTTC = 98.40m });
                // Titre is left null on purpose, and the read-back checks that null survives the
                // round trip.
                db.Messages.Add(new Message { IdMessage = 3, IdPrevente = 7, IdVendeur = 1, Titre = null, Contenu = "Bonjour", TypeMessage = "info", DateCreation = Now });
                await db.SaveChangesAsync();
                // These rows reference message 3 and pre-sale 7, so they go in a later batch after
                // those parents have been saved.
                db.MessageClients.Add(new MessageClient { IdMessage = 3, IdClient = 2, Lu = true, DateLu = Now });
                db.NotesInternes.Add(new NoteInterne { IdPrevente = 7, IdVendeur = 1, Contenu = "Rappeler", TypeNote = "info", DateCreation = Now });
                await db.SaveChangesAsync();
            }

            // A fresh context, so that no entity tracked during the writes can answer these
            // queries.
            using var read = new GroupyContext();
            Assert.Equal(2, await read.Utilisateurs.CountAsync());
            Assert.True(await read.Vendeurs.AnyAsync(v => v.IdUser == 1));
            Assert.True(await read.Clients.AnyAsync(c => c.IdUser == 2));

            var prevente = await read.Preventes.AsNoTracking().Include(p => p.Produit).Include(p => p.Expedition).SingleAsync();
            Assert.Equal(("Casque", 1, 49, true), (prevente.Produit!.Nom, prevente.Produit.IdVendeur, prevente.PrixPrevente, prevente.StatutPrevente));
            Assert.Equal(("finit", "TRK1", 7), (prevente.Expedition!.Statut, prevente.Expedition.NumeroTracking, prevente.Expedition.IdPrevente));

            var stock = await read.Stocks.AsNoTracking().Include(s => s.Produit).SingleAsync();
            // The second value is the available quantity: 8 physical minus 3 reserved gives 5.
            Assert.Equal(("Casque", 5, 12.5m, "A1"), (stock.Produit!.Nom, stock.StockPhysique - stock.StockReserve, stock.PrixAchat, stock.Emplacement));

            var mouvement = await read.MouvementsStock.SingleAsync();
            Assert.Equal(("entree", 0, 8, "stock.csv"), (mouvement.TypeMouvement, mouvement.StockAvant, mouvement.StockApres, mouvement.MotifDetaille));

            var facture = await read.Factures.SingleAsync();
            Assert.Equal((Now, 98.40m, 49m, 7), (facture.DateFacture, facture.MontantTTC, facture.PrixUnitaire, facture.IdPrevente));

            var message = await read.Messages.SingleAsync();
            Assert.Equal((null, "Bonjour", Now), (message.Titre, message.Contenu, message.DateCreation));
            var destinataire = await read.MessageClients.SingleAsync();
            Assert.Equal((3, 2, true), (destinataire.IdMessage, destinataire.IdClient, destinataire.Lu));

            var note = await read.NotesInternes.SingleAsync();
            Assert.Equal((7, 1, "Rappeler"), (note.IdPrevente, note.IdVendeur, note.Contenu));
        }

        [Fact]
        public async Task DeletesFromTheScreensTakeOnlyTheRowsThatBelongToTheDeletedOne()
        {
            // The test relies on seed rows with id 1 for the pre-sale, product and seller, on
            // client 2, and on an invoice for pre-sale 1, since it adds none of these itself.
            TestDatabase.Reset(seed: true);
            using (var db = new GroupyContext())
            {
                // An Expedition and a message recipient are created so the test can check that
                // they go away with their parents.
                db.Add(new Expedition { IdPrevente = 1, Statut = "en attente" });
                db.Messages.Add(new Message { IdMessage = 9, IdPrevente = 1, IdVendeur = 1, Contenu = "Info", DateCreation = Now });
                await db.SaveChangesAsync();
                db.MessageClients.Add(new MessageClient { IdMessage = 9, IdClient = 2 });
                db.NotesInternes.Add(new NoteInterne { IdPrevente = 1, IdVendeur = 1, Contenu = "Note", DateCreation = Now });
                db.Stocks.Add(new Stock { IdProduit = 1, StockPhysique = 4, DateCreation = Now, DateModification = Now });
                db.MouvementsStock.Add(new MouvementStock { IdProduit = 1, IdVendeur = 1, TypeMouvement = "entree", Quantite = 4, StockApres = 4, Motif = "Ajustement", DateMouvement = Now });
                await db.SaveChangesAsync();
            }

            // Comme OrderDetailView, MessagesView et StockView : chargement sans dépendances puis Remove.
            using (var db = new GroupyContext())
            {
                // Parents are loaded without their dependents, so the test expects the removal of
                // the Expedition and recipient rows to come from the database rather than from EF.
                db.Preventes.Remove(await db.Preventes.FirstAsync(p => p.IdPrevente == 1));
                db.Messages.Remove(await db.Messages.FirstAsync(m => m.IdMessage == 9));
                // Produit is included, yet the final check expects product 1 to remain, so
                // removing a stock must not reach its product.
                db.Stocks.Remove(await db.Stocks.Include(s => s.Produit).FirstAsync(s => s.IdProduit == 1));
                await db.SaveChangesAsync();
            }

            using var read = new GroupyContext();
            Assert.False(await read.Preventes.AnyAsync(p => p.IdPrevente == 1));
            Assert.False(await read.Set<Expedition>().AnyAsync());
            Assert.False(await read.MessageClients.AnyAsync(mc => mc.IdMessage == 9));
            Assert.False(await read.Stocks.AnyAsync());

            // La facture, la note et l'historique de stock restent.
            Assert.True(await read.Factures.AnyAsync(f => f.IdPrevente == 1));
            Assert.True(await read.NotesInternes.AnyAsync(n => n.IdPrevente == 1));
            Assert.True(await read.MouvementsStock.AnyAsync(m => m.IdProduit == 1));
            Assert.True(await read.Produits.AnyAsync(p => p.IdProduit == 1));
        }

        [Fact]
        public async Task SeededSellerLogsInAndTheClientIsNoSeller()
        {
            TestDatabase.Reset(seed: true);
            using var db = new GroupyContext();

            // Même chemin que LoginVendeurBack.TryLoginAsync.
            var user = await db.Utilisateurs.AsNoTracking().SingleAsync(u => u.Email == "vendeur@groupy.local");
            // The stored value is a BCrypt hash; changing a single character of the password must
            // make the check fail.
            Assert.True(BCrypt.Net.BCrypt.Verify("vendeur123", user.MotDePasse));
            Assert.False(BCrypt.Net.BCrypt.Verify("vendeur124", user.MotDePasse));
            // A valid password is not enough on its own: the user also needs a matching seller
            // row.
            Assert.True(await db.Vendeurs.AnyAsync(v => v.IdUser == user.IdUser));

            var client = await db.Utilisateurs.AsNoTracking().SingleAsync(u => u.Email == "client@groupy.local");
            // The seeded client user exists but has no seller row.
            Assert.False(await db.Vendeurs.AnyAsync(v => v.IdUser == client.IdUser));
        }

        [Fact]
        public async Task AProductHasAtMostOneStock()
        {
            TestDatabase.Reset(seed: true);
            using var db = new GroupyContext();
            // Two stock rows for the same product, product 2, are added in one batch.
            db.Stocks.AddRange(
                new Stock { IdProduit = 2, DateCreation = Now, DateModification = Now },
                new Stock { IdProduit = 2, DateCreation = Now, DateModification = Now });

            // The test expects the failure to come at save time from the database, not when the
            // entities are added.
            await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        }
    }
}
