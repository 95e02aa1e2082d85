/*
 * Authenticates a seller against the database and, on success, stores the identity in
 * CurrentSession and replaces the login window with the back-office MainWindow. Login_Click checks
 * the input, awaits TryLoginAsync and shows any failure in ErrorText. TryLoginAsync looks the user
 * up by email, verifies the password against the stored BCrypt hash, and then requires a matching
 * seller row.
 */
using System;
using System.Linq;
using System.Windows;
using projetGroupy2Back.Data;
using projetGroupy2Back.Security;
using Microsoft.EntityFrameworkCore;
using BCrypt.Net;

namespace projetGroupy2Back.Views
{
    public partial class LoginVendeurBack : Window
    {
        public LoginVendeurBack()
        {
            InitializeComponent();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so that an earlier failure message does not stay on screen after a
            // retry.
            ErrorText.Text = string.Empty;

            // Only the email is trimmed, so spaces typed in the password still count.
            var email = (EmailTextBox.Text ?? string.Empty).Trim();
            var passwordPlain = PasswordBox.Password ?? string.Empty;

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(passwordPlain))
            {
                ErrorText.Text = "Email et mot de passe obligatoires.";
                return;
            }

            try
            {
                // userId and vendeurId are non-null only when ok is true, and the null-forgiving
                // accesses below depend on that.
                var (ok, error, userId, vendeurId) = await TryLoginAsync(email, passwordPlain);
                if (!ok)
                {
                    ErrorText.Text = error;
                    return;
                }

                // Session = identité
                CurrentSession.SetVendeur(userId!.Value, vendeurId!.Value);

                // Ouvre ta app back-office (MainWindow)
                var main = new MainWindow();
                // The main window is shown before this one closes, so an open window remains when
                // the login window goes away.
                Application.Current.MainWindow = main;
                main.Show();

                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the query or the hash check is shown here, so it does not
                // escape the async void handler.
                ErrorText.Text = ex.Message;
            }
        }

        private static async System.Threading.Tasks.Task<(bool ok, string error, int? userId, int? vendeurId)> TryLoginAsync(string email, string password)
        {
            // The context is disposed asynchronously when the method returns, on every exit path.
            await using var db = new GroupyContext();

            // 1) récupérer user (AsNoTracking, minimal)
            var user = await db.Utilisateurs
                .AsNoTracking()
                .Where(u => u.Email == email)
                .Select(u => new { u.IdUser, u.MotDePasse })
                .FirstOrDefaultAsync();

            // An unknown email, an empty hash and a wrong password all return the same message, so
            // the reply does not say which check failed.
            if (user is null)
                return (false, "Identifiants invalides.", null, null);

            if (string.IsNullOrWhiteSpace(user.MotDePasse))
                return (false, "Identifiants invalides.", null, null);

            // 2) vérifier bcrypt
            var okPass = BCrypt.Net.BCrypt.Verify(password, user.MotDePasse);
            if (!okPass)
                return (false, "Identifiants invalides.", null, null);

            // 3) vérifier vendeur via utilisateur_id
            var vendeurId = await db.Vendeurs
                .AsNoTracking()
                .Where(v => v.IdUser == user.IdUser)
                .Select(v => (int?)v.IdUser)
                .FirstOrDefaultAsync();

            // The cast to int? lets FirstOrDefaultAsync return null when no seller row exists,
            // rather than 0.
            if (vendeurId is null)
                return (false, "Cet utilisateur n'est pas un vendeur.", null, null);

            // vendeurId comes from the seller row's IdUser, so it equals user.IdUser.
            return (true, string.Empty, user.IdUser, vendeurId.Value);
        }
    }
}
