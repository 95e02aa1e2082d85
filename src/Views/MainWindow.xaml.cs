/*
 * Runs the back-office shell, a collapsible menu whose buttons each put a newly created view into
 * ContentArea, or plain text into ContentText. ShowView and ShowText switch between these two
 * regions so that only one is visible at a time, and both collapse the menu afterwards. Settings
 * open as a modal dialog owned by this window. Logout asks for confirmation and then ends the
 * application.
 */
using System.Windows;
using System.Windows.Controls;

namespace projetGroupy2Back.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than Visible, whether Collapsed or Hidden, becomes Visible.
            MenuPanel.Visibility = MenuPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DashboardButton_Click(object sender, RoutedEventArgs e)
        {
            // The Dashboard and Statistics buttons both show Stat, and each click builds a fresh
            // instance, so view state is not kept between clicks.
            ShowView(new Stat());
        }

        private void OrdersButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new OrdersView());
        }

        private void StockButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new StockView());
        }

        private void StatisticsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new Stat());
        }

        private void MessageButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new MessagesView());
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Owner ties the dialog to this window, so it stays above it and minimizes with it.
            var parametres = new ParametreView();
            parametres.Owner = this;
            // ShowDialog blocks until the settings window closes, so the menu collapses only after
            // that.
            parametres.ShowDialog();
            MenuPanel.Visibility = Visibility.Collapsed; // Hide menu after settings
        }

        private void FacturesButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new FactureView());
        }

        private void NoteInterneButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new noteInterneView());
        }

        private void TestDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new TestDatabaseView());
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // The text goes through ShowText, which also drops the currently displayed view.
            ShowText("projetGroupy2Back\nBack-office vendeur de la boutique d'achats groupés Groupy");
        }

        private void ExpeditionsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowView(new ExpeditionsView());
        }


        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Voulez-vous vraiment vous déconnecter ?",
                "Déconnexion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Ends the whole application instead of returning to the login window.
                Application.Current.Shutdown();
            }
        }

        // Méthode pour charger le Dashboard
        private void LoadDashboard()
        {
            // Does the same as the Dashboard button, but can be called from code.
            ShowView(new Stat());
        }

        // Méthode utilitaire pour afficher les vues
        private void ShowView(UserControl view)
        {
            // Masquer le message par défaut
            ContentText.Visibility = Visibility.Collapsed;

            // Afficher la zone de contenu
            ContentArea.Visibility = Visibility.Visible;
            // Assigning new content replaces the previous view instance.
            ContentArea.Content = view;

            // Fermer le menu
            MenuPanel.Visibility = Visibility.Collapsed;
        }

        // Méthode pour afficher du texte simple
        private void ShowText(string text)
        {
            ContentText.Text = text;
            ContentText.Visibility = Visibility.Visible;

            // Cacher la zone de contenu
            ContentArea.Content = null;
            // Content is cleared and the area is collapsed, so the next ShowView must make it
            // visible again, which it does.
            ContentArea.Visibility = Visibility.Collapsed;

            // Fermer le menu
            MenuPanel.Visibility = Visibility.Collapsed;
        }

        // Propriété pour vérifier si le menu est visible
        public bool IsMenuVisible => MenuPanel.Visibility == Visibility.Visible;

        // Méthode pour afficher/masquer le menu
        public void SetMenuVisibility(bool isVisible)
        {
            // Sets the state directly, unlike MenuButton_Click, which toggles it.
            MenuPanel.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
