/*
 * Shipment of a prévente, linked to it only by IdPrevente, as configured in GroupyContext.
 */
using System.ComponentModel.DataAnnotations;

namespace projetGroupy2Back.Models
{
    public class Expedition
    {
        [Key]
        public int IdExpedition { get; set; }
        public int IdPrevente { get; set; }
        // "en attente" ou "finit" (livrée).
        public string? Statut { get; set; }
        public string? NumeroTracking { get; set; }
    }
}
