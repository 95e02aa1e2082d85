using System.Diagnostics;
using System.Text;

namespace projetGroupy2Back.Data
{
    // Traces de mise au point des accès à la base.
    public static class DebugDb
    {
        public static void Log(string message)
        {
            Debug.WriteLine($"[DB {DateTime.Now:HH:mm:ss}] {message}");
        }

        // Type et message de l'exception puis de chaque exception interne.
        public static string Dump(Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception? e = ex; e != null; e = e.InnerException)
                sb.AppendLine($"{e.GetType().Name}: {e.Message}");
            return sb.ToString().TrimEnd();
        }
    }
}
