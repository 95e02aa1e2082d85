/*
 * Checks that the database can be reached with GroupyContext's settings, once on load and again on
 * each button click, and shows the result as coloured text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using projetGroupy2Back.Data;

namespace projetGroupy2Back.Views
{
    public partial class TestDatabaseView : UserControl
    {
        public TestDatabaseView()
        {
            InitializeComponent();
            Loaded += async (_, __) => await TestConnectionAsync();
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            await TestConnectionAsync();
        }

        private async Task TestConnectionAsync()
        {
            ResultText.Text = "⏳ Test de connexion...";
            ResultText.Foreground = System.Windows.Media.Brushes.Orange;

            try
            {
                using var db = new GroupyContext();
                // A false result is turned into an exception, so it goes through the same error
                // display as a thrown failure.
                if (!await db.Database.CanConnectAsync())
                    throw new Exception("Impossible de se connecter à la base de données.");

                ResultText.Text = "✅ Connexion à la base de données réussie.";
                ResultText.Foreground = System.Windows.Media.Brushes.SeaGreen;
            }
            catch (Exception ex)
            {
                // Dump lists the exception and each of its inner exceptions, one per line, which
                // often carry the actual cause of a database error.
                ResultText.Text = "❌ Erreur base de données :\n" + DebugDb.Dump(ex);
                ResultText.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
        }
    }
}
