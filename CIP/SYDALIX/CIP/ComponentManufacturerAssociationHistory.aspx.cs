/*
 * Shows the component–manufacturer association history for a part number taken from the form or
 * the query string. The page also offers navigation back to the component's info page or on to its
 * general history page. Both navigation buttons act only when the part number and category
 * parameters are both present, and otherwise nothing happens on click.
 */
using System.Data;

using System.Web;
using System.Web.UI.WebControls;

namespace SYDALIX.CIP
{
    public class ComponentManufacturerAssociationHistory : System.Web.UI.Page
    {
        // the controls that we're going to be accessing
        protected LinkButton componentHistoryLinkButton;
        protected Button backButton;
        protected GridView componentHistoryGridView;
        private string componentPN;
        private string category;

        #region Methods

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // The parameters are read on every request, including postbacks, so the click handlers
            // see the same values.
            componentPN = GetParam("componentpn");
            category = GetParam("category");

            // The lookup runs even when the part number is empty.
            this.GetHistory(componentPN);

            if (!string.IsNullOrEmpty(componentPN) && !string.IsNullOrEmpty(category))
            {
                backButton.Visible = true;
            }
            else
            {
                backButton.Visible = false;
            }
        }

        protected void GetHistory(string componentPN)
        {
            DataTable dt = new DataTable();
            try
            {
                dt = Global.dbAdapter.GetComponentMfrAssociationHistory(componentPN);
            }
            catch (System.ArgumentOutOfRangeException)
            {
            }
            componentHistoryGridView.DataSource = dt;
            componentHistoryGridView.DataBind();
        }

        /////<summary>
        /////Tries to retrive the requested parameter from the Form and then the URL
        /////</summary>
        /////<param name="strParam">The parameter to search for</param>
        /////<returns>The retrived paramter or an empty string</returns>
        protected string GetParam(string strParam)
        {
            if (Request.Form[strParam] != null)
            {
                return Request.Form[strParam];
            }
            else if (Request.QueryString[strParam] != null)
            {
                return Request.QueryString[strParam];
            }
            else
            {
                return "";
            }
        }

        #endregion

        #region Events

        protected void backButton_Click(object sender, System.EventArgs e)
        {
            if (!string.IsNullOrEmpty(componentPN) && !string.IsNullOrEmpty(category))
            {
                // Both values are URL-encoded, and passing true ends the response so nothing
                // further on this page runs.
                Response.Redirect("ComponentInfo.aspx?table=" + HttpUtility.UrlEncode(category) + "&originalpartnumber=" + HttpUtility.UrlEncode(componentPN), true);
            }
        }

        protected void componentHistoryLinkButton_Click(object sender, System.EventArgs e)
        {
            if (!string.IsNullOrEmpty(componentPN) && !string.IsNullOrEmpty(category))
            {
                Response.Redirect("ComponentHistory.aspx?category=" + HttpUtility.UrlEncode(category) + "&componentpn=" + HttpUtility.UrlEncode(componentPN), true);
            }
        }

        #endregion

    }
}
