using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Web;

namespace Tests
{
    /// <summary>
    /// The adapter reads the signed-in user's name from HttpContext.Current; tests give one.
    /// Making an HttpContext outside a web host makes Mono's System.Web take over
    /// ConfigurationManager, which then fails to find a web application, so the test
    /// assembly's own kind of configuration system is put back afterwards.
    /// </summary>
    public static class Db
    {
        public static void AsUser(string name)
        {
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            context.User = new GenericPrincipal(new GenericIdentity(name), new string[0]);
            HttpContext.Current = context;
            Type clientSystem = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Activator.CreateInstance(clientSystem, true));
        }

        /// <summary>
        /// Runs SQL with ? parameters on the tests' database and returns what it selects.
        /// </summary>
        public static DataTable Sql(string sql, params object[] args)
        {
            using (OdbcConnection connection = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]))
            using (OdbcCommand command = new OdbcCommand(sql, connection))
            {
                foreach (object arg in args)
                {
                    command.Parameters.AddWithValue("p", arg);
                }
                connection.Open();
                DataTable table = new DataTable();
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            }
        }

        /// <summary>
        /// The first value that the SQL selects, as text; empty when it selects nothing.
        /// </summary>
        public static string Scalar(string sql, params object[] args)
        {
            DataTable table = Sql(sql, args);
            return table.Rows.Count > 0 && table.Columns.Count > 0 ? Convert.ToString(table.Rows[0][0]) : "";
        }

        public static string[] Column(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(row => row[column].ToString()).ToArray();
        }
    }
}
