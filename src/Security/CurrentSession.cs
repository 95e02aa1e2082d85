namespace projetGroupy2Back.Security
{
    // Identité du vendeur connecté, fixée par LoginVendeurBack et lue par chaque écran.
    public static class CurrentSession
    {
        public static int? CurrentVendeurId { get; private set; }

        public static void SetVendeur(int userId, int vendeurId)
        {
            CurrentVendeurId = vendeurId;
        }
    }
}
