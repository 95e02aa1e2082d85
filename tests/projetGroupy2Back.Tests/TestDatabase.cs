/*
 * Points the application's context at a throwaway groupy_test database and rebuilds it from the
 * SQL scripts. Each call drops everything, so tests that share this database must not run at the
 * same time.
 */
using MySqlConnector;
using projetGroupy2Back.Data;

namespace projetGroupy2Back.Tests
{
    // Base MariaDB des tests (groupy_test), recréée depuis database/schema.sql ; GroupyContext y est dirigé.
    internal static class TestDatabase
    {
        public static void Reset(bool seed = false)
        {
            // Only the database name changes; host and credentials come from the application's own
            // connection string.
            var builder = new MySqlConnectionStringBuilder(GroupyContext.ConnectionString) { Database = "groupy_test" };
            Environment.SetEnvironmentVariable("GROUPY_CONNECTION", builder.ConnectionString);

            // schema.sql and optionally seed.sql must sit under database in the test output
            // directory, and are appended after the drop and create statements.
            var sql = "DROP DATABASE IF EXISTS groupy_test; CREATE DATABASE groupy_test; USE groupy_test;\n"
                      + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "database", "schema.sql"));
            if (seed)
                sql += File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "database", "seed.sql"));

            // The connection names no database, because groupy_test may not exist yet when it
            // opens.
            builder.Database = string.Empty;
            using var connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }
    }
}
