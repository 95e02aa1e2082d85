using System.Windows;

namespace projetGroupy2Back
{
    /// <summary>
    /// Point d'entrée : StartupUri ouvre la fenêtre de connexion vendeur.
    /// </summary>
    public partial class App : Application
    {
    }
}
