/*
 * Product owned by a vendeur through IdVendeur, used to filter préventes by owner.
 */
using System.ComponentModel.DataAnnotations;

namespace projetGroupy2Back.Models
{
    public class Produit
    {
        [Key]
        public int IdProduit { get; set; }
        public int IdVendeur { get; set; }
        public string? Nom { get; set; }
    }
}
