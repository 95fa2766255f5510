/*
 * Hosts the standard ChangePassword control and, on the first request, points its cancel and
 * continue links at the referring page, or at Search.aspx when there is no referrer.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Linq.Expressions;

public class ChangePassword : System.Web.UI.Page
{
    protected System.Web.UI.WebControls.ChangePassword ChangePasswordUser;

    protected void Page_Load(object sender, EventArgs e)
    {
    }

    protected override void OnPreRender(EventArgs e)
    {
        base.OnPreRender(e);
        if (!IsPostBack)
        {
            string returnURL = Page.Request.UrlReferrer == null ? "~/Search.aspx" : Page.Request.UrlReferrer.ToString();
            ChangePasswordUser.CancelDestinationPageUrl = returnURL;
            ChangePasswordUser.ContinueDestinationPageUrl = returnURL;
        }
    }
}
