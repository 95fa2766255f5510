using System;
using System.Configuration;

namespace SYDALIX.CIP
{
    public static class CIPProperties
    {
        /// <summary>
        /// Whether the database takes the SQL Server session statements (SET NOCOUNT, ARITHABORT,
        /// CONTEXT_INFO) before a non-query. Read from appSettings["SupportsNonQuery"]; false when
        /// missing.
        /// </summary>
        public static bool SupportsNonQuery
        {
            get
            {
                bool supports;
                return Boolean.TryParse(ConfigurationManager.AppSettings["SupportsNonQuery"], out supports) && supports;
            }
        }
    }
}
