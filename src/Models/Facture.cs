/*
 * Invoice line linking a client, a product and a prévente, with quantity, unit price and total
 * amount, stored in table facture.
 */
using System.ComponentModel.DataAnnotations;

namespace projetGroupy2Back.Models
{
    public class Facture
    {
        [Key]
        public int IdFacture { get; set; }
        public string NumeroFacture { get; set; } = string.Empty;
        public DateTime DateFacture { get; set; }
        public int IdClient { get; set; }
        public int IdProduit { get; set; }
        public int IdPrevente { get; set; }
        public int Quantite { get; set; }
        public decimal PrixUnitaire { get; set; }
        /// <summary>
        /// The snake_case mapping turns this column name into montant_ttc.
        /// </summary>
        public decimal MontantTTC { get; set; }
    }
}
