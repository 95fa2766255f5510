using System;
using System.Configuration;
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
    }
}
