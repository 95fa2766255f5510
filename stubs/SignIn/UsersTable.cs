// Part of the stand-in for the sign-in service: access to the database's Users table (UserName,
// LoweredUserName, Password as lowercase hex SHA-256 of the UTF-8 password, Roles comma-separated)
// over ODBC, with the connection string of appSettings["ConnectionString"].
using System;
using System.Configuration;
using System.Data.Odbc;
using System.Security.Cryptography;
using System.Text;

namespace SignIn
{
    internal static class UsersTable
    {
        /// <summary>
        /// The column's value for the user, found by lowered name; null when there is no such user
        /// or the value is NULL.
        /// </summary>
        internal static string GetValue(string userName, string column)
        {
            if (userName == null)
            {
                return null;
            }
            using (OdbcConnection connection = Open())
            using (OdbcCommand command = new OdbcCommand("SELECT " + column + " FROM Users WHERE LoweredUserName = ?", connection))
            {
                command.Parameters.Add(new OdbcParameter("LoweredUserName", userName.ToLowerInvariant()));
                return command.ExecuteScalar() as string;
            }
        }

        internal static bool SetPassword(string userName, string password)
        {
            using (OdbcConnection connection = Open())
            using (OdbcCommand command = new OdbcCommand("UPDATE Users SET Password = ? WHERE LoweredUserName = ?", connection))
            {
                command.Parameters.Add(new OdbcParameter("Password", Hash(password)));
                command.Parameters.Add(new OdbcParameter("LoweredUserName", userName.ToLowerInvariant()));
                return command.ExecuteNonQuery() > 0;
            }
        }

        internal static bool CheckPassword(string userName, string password)
        {
            string stored = GetValue(userName, "Password");
            return stored != null && password != null && string.Equals(stored.Trim(), Hash(password), StringComparison.OrdinalIgnoreCase);
        }

        private static string Hash(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hex = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(password)))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        private static OdbcConnection Open()
        {
            OdbcConnection connection = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]);
            connection.Open();
            return connection;
        }
    }
}
