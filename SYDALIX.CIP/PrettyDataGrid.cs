using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SYDALIX.CIP
{
    /// <summary>
    /// A results grid. The sort link of header column i has the id "Sort" + i, so a handler can
    /// read the column from the posted event target. Clicking a row raises ItemCommand with the
    /// command name "Link" for that row.
    /// </summary>
    public class PrettyDataGrid : DataGrid, IPostBackEventHandler
    {
        protected override void OnItemCreated(DataGridItemEventArgs e)
        {
            if (e.Item.ItemType == ListItemType.Header)
            {
                for (int i = 0; i < e.Item.Cells.Count; i++)
                {
                    foreach (Control control in e.Item.Cells[i].Controls)
                    {
                        if (control is LinkButton)
                        {
                            control.ID = "Sort" + i;
                        }
                    }
                }
            }
            else if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                e.Item.Attributes["onclick"] = Page.ClientScript.GetPostBackEventReference(this, "Link$" + e.Item.ItemIndex);
                e.Item.Style["cursor"] = "pointer";
            }
            base.OnItemCreated(e);
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            int index;
            if (eventArgument.StartsWith("Link$") && int.TryParse(eventArgument.Substring(5), out index) && index < Items.Count)
            {
                OnItemCommand(new DataGridCommandEventArgs(Items[index], this, new CommandEventArgs("Link", null)));
            }
        }
    }
}
