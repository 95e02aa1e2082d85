/*
 * Stock movement that records the quantity moved and the stock level before and after it, with a
 * reason, for one product and vendeur.
 */
namespace projetGroupy2Back.Models
{
    public class MouvementStock
    {
        /// <summary>
        /// The property is named Id, so EF Core uses it as the key by convention, in column "id".
        /// </summary>
        public int Id { get; set; }
        public int IdProduit { get; set; }
        public int IdVendeur { get; set; }
        // "entree" ou "sortie".
        public string TypeMouvement { get; set; } = string.Empty;
        public int Quantite { get; set; }
        public int StockAvant { get; set; }
        public int StockApres { get; set; }
        public string Motif { get; set; } = string.Empty;
        public string? MotifDetaille { get; set; }
        public DateTime DateMouvement { get; set; }
    }
}
