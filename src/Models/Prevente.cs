/*
 * Pre-sale of a product, with quantity, price, deadline and an optional status, plus navigations
 * to its product and its expedition.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace projetGroupy2Back.Models
{
    public class Prevente
    {
        [Key]
        public int IdPrevente { get; set; }
        /// <summary>
        /// This value is nullable, so a prévente can exist without a product; ExpeditionsView
        /// excludes such rows from its list.
        /// </summary>
        public int? IdProduit { get; set; }
        public int Quantite { get; set; }
        public int PrixPrevente { get; set; }
        public DateTime? DateLimite { get; set; }
        /// <summary>
        /// A nullable bool has three states: true, false, or not set (null).
        /// </summary>
        public bool? StatutPrevente { get; set; }
        public DateTime? UpdatedAt { get; set; }

        [ForeignKey(nameof(IdProduit))]
        public Produit? Produit { get; set; }

        // Expédition de la prévente (au plus une), configurée dans GroupyContext.
        public Expedition? Expedition { get; set; }
    }
}
