using System;
using System.Web;

namespace SYDALIX.CIP
{
    /// <summary>
    /// The application class behind Global.asax. It holds the shared database adapter, the
    /// configuration and the logger, and makes each signed-in user's principal a CIPPrinciple.
    /// </summary>
    public class Global : HttpApplication
    {
        public static ICIPDatabase dbAdapter = new CIPODBCDatabaseAdapter();

        public static CIPLogger Logger = new CIPLogger();

        public static CIPConfiguration Configuration
        {
            get { return CIPConfiguration.LoadFromDatabase(); }
        }

        protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
        {
            if (User != null && User.Identity.IsAuthenticated)
            {
                Context.User = new CIPPrinciple(User.Identity);
            }
        }
    }
}
