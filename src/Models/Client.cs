/*
 * Client entity, keyed by a user id that the code must supply itself.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace projetGroupy2Back.Models
{
    public class Client
    {
        /// <summary>
        /// With DatabaseGeneratedOption.None, the database does not generate this key, so the id
        /// must be set before insert.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int IdUser { get; set; }
    }
}
