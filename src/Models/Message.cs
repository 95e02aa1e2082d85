/*
 * Message that a vendeur posts on a prévente; its recipients are stored separately in
 * MessageClient rows.
 */
using System.ComponentModel.DataAnnotations;

namespace projetGroupy2Back.Models
{
    public class Message
    {
        [Key]
        public int IdMessage { get; set; }
        public int IdPrevente { get; set; }
        public int IdVendeur { get; set; }
        public string? Titre { get; set; }
        public string Contenu { get; set; } = string.Empty;
        /// <summary>
        /// A new message gets the type "info" unless the code sets another value.
        /// </summary>
        public string TypeMessage { get; set; } = "info";
        public DateTime? DateCreation { get; set; }
        public DateTime? DateModif { get; set; }
    }
}
