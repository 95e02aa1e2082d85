/*
 * User account keyed by IdUser, with email and password hash, mapped to table utilisateur.
 */
using System.ComponentModel.DataAnnotations;

namespace projetGroupy2Back.Models
{
    public class Utilisateur
    {
        [Key]
        public int IdUser { get; set; }
        public string Email { get; set; } = string.Empty;
        // Hash bcrypt du mot de passe.
        public string MotDePasse { get; set; } = string.Empty;
    }
}
