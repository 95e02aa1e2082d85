/*
 * Message recipient keyed by both ids, so a given client appears at most once per message.
 */
using Microsoft.EntityFrameworkCore;

namespace projetGroupy2Back.Models
{
    // Destinataire d'un message (table message_client).
    [PrimaryKey(nameof(IdMessage), nameof(IdClient))]
    public class MessageClient
    {
        public int IdMessage { get; set; }
        public int IdClient { get; set; }
        public bool Lu { get; set; }
        public DateTime? DateLu { get; set; }
    }
}
