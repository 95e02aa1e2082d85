/*
 * Internal note that a vendeur writes on a prévente; the key is Id by EF Core convention.
 */
namespace projetGroupy2Back.Models
{
    public class NoteInterne
    {
        public int Id { get; set; }
        public int IdPrevente { get; set; }
        public int IdVendeur { get; set; }
        public string Contenu { get; set; } = string.Empty;
        public string? TypeNote { get; set; }
        public DateTime DateCreation { get; set; }
    }
}
