/*
 * Maps the application's entity classes onto the MariaDB "groupy" database through Entity
 * Framework Core. Each screen creates its own short-lived GroupyContext. OnConfiguring reads the
 * connection string every time a context is set up. OnModelCreating first declares the one-to-one
 * link from a prévente to its expédition. It then renames every table and column from the C#
 * names.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using projetGroupy2Back.Models;

namespace projetGroupy2Back.Data
{
    // Contexte EF Core de la base MariaDB « groupy » (schéma : database/schema.sql).
    public class GroupyContext : DbContext
    {
        // Réglage : variable d'environnement GROUPY_CONNECTION, sinon la base locale groupy.
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("GROUPY_CONNECTION")
            ?? "Server=localhost;Port=3306;Database=groupy;User=groupy;Password=groupy";

        public DbSet<Utilisateur> Utilisateurs => Set<Utilisateur>();
        public DbSet<Vendeur> Vendeurs => Set<Vendeur>();
        public DbSet<Client> Clients => Set<Client>();
        public DbSet<Produit> Produits => Set<Produit>();
        public DbSet<Stock> Stocks => Set<Stock>();
        public DbSet<MouvementStock> MouvementsStock => Set<MouvementStock>();
        public DbSet<Prevente> Preventes => Set<Prevente>();
        public DbSet<Facture> Factures => Set<Facture>();
        public DbSet<Message> Messages => Set<Message>();
        public DbSet<MessageClient> MessageClients => Set<MessageClient>();
        public DbSet<NoteInterne> NotesInternes => Set<NoteInterne>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The server version is given explicitly, so the provider does not have to query the
            // server to detect it.
            optionsBuilder.UseMySql(ConnectionString, new MariaDbServerVersion(new Version(10, 11)));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The key of this link is Expedition.IdPrevente, so an expedition row points to its
            // prévente and not the other way round.
            modelBuilder.Entity<Prevente>()
                .HasOne(p => p.Expedition)
                .WithOne()
                .HasForeignKey<Expedition>(e => e.IdPrevente);

            // Tables et colonnes en snake_case : MouvementStock -> mouvement_stock, MontantTTC -> montant_ttc.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // The loop covers every entity type in the model, including Expedition, which has
                // no DbSet here; IdPrevente becomes id_prevente and NumeroTracking becomes
                // numero_tracking.
                entity.SetTableName(ToSnakeCase(entity.ClrType.Name));
                foreach (var property in entity.GetProperties())
                    property.SetColumnName(ToSnakeCase(property.Name));
            }
        }

        /// <summary>
        /// An underscore goes in only where a lowercase letter or digit is followed by an uppercase
        /// letter, so a run of capitals stays together and "TTC" gives "ttc", not "t_t_c".
        /// </summary>
        private static string ToSnakeCase(string name) =>
            Regex.Replace(name, "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant();
    }
}
