/*
 * Vendeur entity, whose key is a user id that the code supplies itself.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace projetGroupy2Back.Models
{
    public class Vendeur
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int IdUser { get; set; }
    }
}
