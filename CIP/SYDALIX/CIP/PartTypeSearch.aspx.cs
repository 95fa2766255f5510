/*
 * Lets the user browse part types as a tree and list the matching component parts in a sortable
 * grid. The root nodes come from the configured component tables, each using the table id as its
 * value. Deeper levels are fetched from the database adapter when a root is expanded. Each tree
 * lookup splits the node's value path on backslashes into the table id (the first segment) and the
 * rest of the part-type path. Selecting a node fills the grid, clicking a column header re-sorts
 * it, and clicking a row's link opens the component info page for that part.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;


namespace SYDALIX.CIP
{
    public partial class PartTypeSearch : System.Web.UI.Page
    {
        /// <summary>
        /// Kept in ViewState so it survives postbacks. An empty string means ascending order,
        /// "DESC" means descending, and the getter also returns "" before anything has been stored.
        /// </summary>
        public string SortDirection
        {
            get
            {
                if (ViewState["SortDirection"] != null)
                    return ViewState["SortDirection"].ToString();
                return "";
            }
            set { ViewState["SortDirection"] = value; }
        }

        /// <summary>
        /// The column used for the last sort, also kept in ViewState. BindResults compares the
        /// requested column with this value to decide whether to reverse the direction.
        /// </summary>
        public string SortField
        {
            get
            {
                if (ViewState["SortField"] != null)
                    return ViewState["SortField"].ToString();
                return "";
            }
            set { ViewState["SortField"] = value; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Marks the master page's search tab as current, if the master page has one.
            HtmlTableCell tabSearch = (HtmlTableCell)Master.FindControl("search_tab");

            if (tabSearch != null)
            {
                tabSearch.Attributes["class"] = "current";
            }

            // The roots are built only on the first request, so postbacks keep the existing nodes
            // instead of adding the tables a second time.
            if (!IsPostBack) 
            {
                PopulateTableNodes();
            }
        }

        /// <summary>
        /// Raised when a node marked PopulateOnDemand is expanded. Only the table roots carry that
        /// flag.
        /// </summary>
        protected void TreeView1_TreeNodePopulate(Object sender, TreeNodeEventArgs e)
        {
            PopulatePartTypeNodes(e.Node);
        }

        private void PopulateTableNodes()
        {
            foreach (ComponentTable c in Global.Configuration.ComponentTables)
            {
                // The text is the table name and the value is the table id, so a root's ValuePath
                // is exactly the id that later becomes masterPath.
                TreeNode node = new TreeNode(c.name, c.id);
                node.PopulateOnDemand = true;
                // Table roots can't be selected, so a selection always lies inside a table.
                node.SelectAction = TreeNodeSelectAction.None;
                TreeView1.Nodes.Add(node);
            }
        }

        private void PopulatePartTypeNodes(TreeNode node)
        {
            string valuePath = node.ValuePath;
            // For example, the ValuePath "T1\Resistor\SMD" gives masterPath "T1" and subPath
            // "Resistor\SMD", while the root "T1" alone gives an empty subPath.
            List<string> paths = new List<string>(valuePath.Split('\\'));
            string subPath = "";
            string masterPath = "";
            if (paths.Count >= 1)
            {
                masterPath = paths[0];
                for (int i = 1; i < paths.Count; i++)
                {
                    if (!string.IsNullOrEmpty(subPath))
                    {
                        subPath += "\\";
                    }
                    subPath += paths[i];
                }
            }

            // With no table id there is no query, and the node's existing children stay untouched.
            if (!string.IsNullOrEmpty(masterPath)) 
            {
                List<string> subpaths = Global.dbAdapter.GetSubPartType(masterPath, subPath);
                ParseChildNodes(node, subpaths);
            }
        }

        /// <summary>
        /// Turns flat backslash-delimited paths into nested nodes. Paths are grouped by their first
        /// segment, and the remainders are handed to a recursive call, so the whole subtree below
        /// the expanded node is built at once.
        /// </summary>
        private void ParseChildNodes(TreeNode node, List<string> subpaths) 
        {
            Dictionary<string, List<string>> nodes = new Dictionary<string,List<string>>();
            
            // Clearing first keeps a repeated populate from adding duplicate children.
            node.ChildNodes.Clear();
            
            if (subpaths.Count > 0)
            {
                //separate each level before '\' as the parent node with first subnodes coming
                //after '\'.
                foreach (string path in subpaths)
                {
                    if (!string.IsNullOrEmpty(path.Trim()))
                    {
                        string nodeText = "";
                        string childNodeText = "";
                        if (path.Contains("\\"))
                        {
                            // For "Resistor\SMD\0603" this gives nodeText "Resistor" and
                            // childNodeText "SMD\0603". A trailing backslash, as in "Cap\", leaves
                            // childNodeText empty because of the length check.
                            nodeText = path.Substring(0, path.IndexOf("\\")).Trim();
                            if (path.Length > path.IndexOf("\\") + 1)
                            {
                                childNodeText = path.Substring(path.IndexOf("\\") + 1);
                            }
                        }
                        else
                        {
                            nodeText = path.Trim();
                            childNodeText = "";
                        }

                        if (!string.IsNullOrEmpty(nodeText.Trim()))
                        {
                            // Paths that share a first segment merge into one node, so duplicate
                            // or overlapping paths produce a single branch.
                            if (!nodes.ContainsKey(nodeText))
                            {
                                nodes[nodeText] = new List<string>();
                            }

                            if (!string.IsNullOrEmpty(childNodeText.Trim()))
                            {
                                //only add if there is actually a string to add
                                nodes[nodeText].Add(childNodeText);
                            }
                        }
                    }   
                    
                }

                //now create tree nodes based off dictionary node names as parent nodes 
                //with strings that contain '\' as childnodes
                foreach (KeyValuePair<string, List<string>> kvp in nodes)
                {
                    // No value is given, so the value falls back to the text, and ValuePath for
                    // deeper nodes is made of the part-type names themselves.
                    TreeNode childNode = new TreeNode(kvp.Key);
                    if (kvp.Value.Count > 0)
                    {
                        ParseChildNodes(childNode, kvp.Value);
                    }

                    if (childNode.ChildNodes.Count > 0)
                    {
                        childNode.SelectAction = TreeNodeSelectAction.Select;
                    }
                    else
                    {
                        childNode.SelectAction = TreeNodeSelectAction.Select;
                    }

                    node.ChildNodes.Add(childNode);
                }

            }
        }

        /// <summary>
        /// Expects a node to be selected, and splits its path the same way PopulatePartTypeNodes
        /// does.
        /// </summary>
        protected DataTable GetComponentPartsLikePartType()
        {
            string valuePath = TreeView1.SelectedNode.ValuePath;
            List<string> paths = new List<string>(valuePath.Split('\\'));
            string subPath = "";
            string masterPath = "";
            if (paths.Count >= 1)
            {
                masterPath = paths[0];
                for (int i = 1; i < paths.Count; i++)
                {
                    if (!string.IsNullOrEmpty(subPath))
                    {
                        subPath += "\\";
                    }
                    subPath += paths[i];
                }
            }

            return Global.dbAdapter.GetComponentPartsLikePartType(masterPath, subPath);
        }

        protected void BindResults(string sortField)
        {
            DataTable selectComponentPT = GetComponentPartsLikePartType();
            DataView view = new DataView(selectComponentPT);

            // Asking for the current column again flips between ascending and "DESC", while a
            // different column starts ascending. Clicking "Name" three times gives ascending, then
            // descending, then ascending. The empty column from a tree selection is compared the
            // same way.
            if (sortField.Equals(this.SortField))
            {
                if (SortDirection == "")
                    SortDirection = "DESC";
                else
                    SortDirection = "";
            }
            else
            {
                SortDirection = "";
            }

            this.SortField = sortField;

            if (!string.IsNullOrEmpty(sortField))
            {
                // The brackets let column names with spaces or other special characters work in
                // DataView.Sort.
                view.Sort = string.Format("[{0}] {1}", sortField, this.SortDirection);
            }
            else
            {
                // With no column requested, the view sorts by the table's first column, so the
                // result needs at least one column.
                view.Sort = string.Format("[{0}] {1}", selectComponentPT.Columns[0].ColumnName, this.SortDirection);
            }

            // The caption reads "1 Result" or, say, "3 Results".
            dgResults.Caption = string.Format("{0} Result{1}", view.Count, (view.Count == 1 ? "" : "s"));
            dgResults.DataSource = view;
            dgResults.DataBind();
        }

        protected void TreeView1_SelectedNodeChanged(Object sender, EventArgs e)
        {
            BindResults("");
        }

        protected void dgResults_SortCommand(Object source, DataGridSortCommandEventArgs e)
        {
            BindResults(e.SortExpression);
        }

        protected void dgResults_RowClick(Object source, DataGridCommandEventArgs e)
        {
            // The table id is worked out again from the selected node so the redirect can name the
            // right table.
            string valuePath = TreeView1.SelectedNode.ValuePath;
            List<string> paths = new List<string>(valuePath.Split('\\'));
            string subPath = "";
            string masterPath = "";
            if (paths.Count >= 1)
            {
                masterPath = paths[0];
                for (int i = 1; i < paths.Count; i++)
                {
                    if (!string.IsNullOrEmpty(subPath))
                    {
                        subPath += "\\";
                    }
                    subPath += paths[i];
                }
            }

            if (e.CommandName == "Link")
            {
                string id = "";
                // The part number is taken from the row's first cell.
                string partNumber = e.Item.Cells[0].Text;
                for (int i = 0; i < Global.Configuration.ComponentTables.Count; i++)
                {
                    // Finds the configured table whose id (the root node's value) matches the first
                    // path segment. If none matches, id stays empty and no redirect happens.
                    if (Global.Configuration.ComponentTables[i].id.Equals(masterPath))
                    {

                        id = Global.Configuration.ComponentTables[i].id;
                        break;
                    }

                }

                if (id.Length > 0)
                {
                    // Both values are URL-encoded, and passing true ends the response at once.
                    Response.Redirect("ComponentInfo.aspx?table=" + System.Web.HttpUtility.UrlEncode(id) + "&originalpartnumber=" + System.Web.HttpUtility.UrlEncode(partNumber), true);
                }
            }
        }
    }
}
