/*
 * Stock level of a product: physical and reserved quantities, alert threshold, purchase price and
 * location.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace projetGroupy2Back.Models
{
    public class Stock
    {
        public int Id { get; set; }
        public int IdProduit { get; set; }
        public int StockPhysique { get; set; }
        public int StockReserve { get; set; }
        public int SeuilAlerte { get; set; }
        public decimal? PrixAchat { get; set; }
        public string Emplacement { get; set; } = string.Empty;
        public DateTime DateCreation { get; set; }
        public DateTime DateModification { get; set; }

        /// <summary>
        /// IdProduit is the foreign key to Produit, and queries can load the product through this
        /// navigation.
        /// </summary>
        [ForeignKey(nameof(IdProduit))]
        public Produit? Produit { get; set; }
    }
}
