/*
 * Runs a parametric search page: the user picks a component table, builds rows of field, operator
 * and value joined by And/Or, can add extra output fields, runs the search into a grid, sorts or
 * exports the results, and manages personal or global saved queries. The row and extra-field
 * controls are created in code, so their counts and the shown query live in ViewState, and OnLoad
 * rebuilds them on every postback before any click handler reads them. GetSearchableFields gives
 * each field dropdown items whose values have the form "type|id|name". GenerateSearchQuery splits
 * those values back into SearchField objects, and LoadSearchGui goes the other way, from a
 * SearchQuery back to control selections. The last executed query and its sort settings are kept
 * so that sorting and CSV export rerun the same search through Global.dbAdapter.AdvancedSearch.
 */
using System;
using System.Data;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

namespace SYDALIX.CIP
{
    public class Search : Page
    {
        // Declare seperator for choosing extra fields
        protected const string COMP_MFR_SEPERATOR = "***********  Per Part Manufacturer  **********";
        /// <summary>
        /// Both separator strings are display texts of list items whose value is empty;
        /// GenerateSearchQuery recognises a separator by comparing the selected item's text to
        /// these constants and skips that row or field.
        /// </summary>
        protected const string MFR_SEPERATOR = "***************  Manufacturer  ***************";

        // Page controls
        protected Label lblSearchTable;
        protected DropDownList SearchTable;
        protected AjaxControlToolkit.ListSearchExtender SearchTable_ListSearchExtender;
        protected PlaceHolder SearchControls;
        protected Button cmdAddRow;
        protected Button cmdRemoveRow;
        protected CheckBox cbAdditional;
        /// <summary>
        /// Its Text is written into the page markup, so setting it to a style attribute hides the
        /// additional-fields area on the client, while an empty string shows it.
        /// </summary>
        protected Literal litAdditionalVisibility;
        protected PlaceHolder AdditionalControls;
        protected Button cmdAddField;
        protected Button cmdRemoveField;
        protected Button cmdSearch;
        protected Button clearSearchButton;
        protected Label savedQueryTypeLabel;
        protected Label savedQuerysLabel;
        protected DropDownList savedQueryTypeDropDownList;
        protected DropDownList savedQueriesDropDownList;
        protected AjaxControlToolkit.ListSearchExtender savedQuerysListSearchExtender;
        protected Button deleteSavedQueryButton;
        protected Button makeDefaultSavedQueryButton;
        protected Button clearDefaultSavedQueryButton;
        protected Label searchNameLabel;
        protected Label searchGlobalLabel;
        protected TextBox searchNameTextBox;
        protected RequiredFieldValidator searchNameRequiredFieldValidator;
        protected CheckBox searchGlobalCheckBox;
        protected Button saveQueryButton;
        protected HiddenField searchExistsModalKey;
        protected Button modalCancelButton;
        protected Button mdoalOverwriteButton;
        protected Panel searchExistsModalPanel;
        protected AjaxControlToolkit.ModalPopupExtender searchExistsModalPopupExtender;
        protected Button cmdExport;
        protected CheckBox cbExcel;
        protected PrettyDataGrid dgResults;

        /// <summary>
        /// Recomputed on every request by SetupPermissions at the start of OnLoad rather than kept
        /// in ViewState, so it always reflects the current user's permissions.
        /// </summary>
        protected bool canCreateGlobal;

        // Declarations for the additional dynamically added controls
        protected DropDownList[] searchFieldList;
        protected AjaxControlToolkit.ListSearchExtender[] searchFieldListSearchExtender;
        protected DropDownList[] searchTypeList;
        protected AjaxControlToolkit.ListSearchExtender[] searchTypeListSearchExtender;
        /// <summary>
        /// The condition arrays hold one entry fewer than the row arrays, because condition i joins
        /// row i to row i+1; every array here is recreated by BuildSearchControls or
        /// BuildAdditionalControls on each build.
        /// </summary>
        protected DropDownList[] searchConditionList;
        protected AjaxControlToolkit.ListSearchExtender[] searchConditionListSearchExtender;
        protected DropDownList[] additionalFieldList;
        protected AjaxControlToolkit.ListSearchExtender[] additionalFieldListSearchExtender;
        protected TextBox[] searchValueList;

        // Control holders
        public int AdditionalCount
        {
            get
            {
                object oCount = this.ViewState["AdditionalCount"];

                if (oCount == null)
                {
                    // With nothing stored yet, one extra-field dropdown is assumed, matching the
                    // setter's lower bound.
                    return 1;
                }
                else
                {
                    return ((int)oCount);
                }
            }
            set
            {
                // Values below one are raised to one, so at least one extra-field dropdown is
                // always built even when a loaded query has no extra fields.
                value = (value < 1) ? 1 : value;

                this.ViewState["AdditionalCount"] = value;
            }
        }

        /// <summary>
        /// Number of search rows; like AdditionalCount it reads as 1 when unset and the setter
        /// stores 1 for any value below one, so for example decrementing from 1 leaves it at 1.
        /// </summary>
        public int ControlCount
        {
            get
            {
                object oCount = this.ViewState["ControlCount"];

                if (oCount == null)
                {
                    return 1;
                }
                else
                {
                    return ((int)oCount);
                }
            }
            set
            {
                if (value < 1)
                {
                    this.ViewState["ControlCount"] = 1;
                }
                else
                {
                    this.ViewState["ControlCount"] = value;
                }
            }
        }

        /// <summary>
        /// The query that we will show/edit. This reset whenever searched is clicked or somethign similar.
        /// </summary>
        public SearchQuery ShownQuery
        {
            get
            {
                object obj = this.ViewState["ShownQuery"];
                if (obj == null)
                {
                    // When ViewState holds nothing, including after the property is set to null, a
                    // new query with an empty name and table "All" is returned, so callers never
                    // receive null from this getter.
                    return new SearchQuery("", "All");
                }
                else
                {
                    return (SearchQuery)obj;
                }
            }
            set
            {
                this.ViewState["ShownQuery"] = value;
            }
        }
        
        /// <summary>
        /// The query used to cause the last search. This is important in case the sort order is changed later.
        /// </summary>
        public SearchQuery LastSearchQuery
        {
            get
            {
                object obj = this.ViewState["LastSearchQuery"];
                if (obj == null)
                {
                    // Same empty-state fallback as ShownQuery; sorting or exporting before any
                    // search therefore runs this blank "All" query.
                    return new SearchQuery("", "All");
                }
                else
                {
                    return (SearchQuery)obj;
                }
            }
            set
            {
                this.ViewState["LastSearchQuery"] = value;
            }
        }

        /// <summary>
        /// One-based column ordinal that is combined with LastSearchSortDirection into an order
        /// string such as "4 DESC" for AdvancedSearch; the default 1 sorts by the first column.
        /// </summary>
        public int LastSearchSortField
        {
            get
            {
                object obj = ViewState["LastSearchSortField"];
                if (obj == null)
                {
                    return 1;
                }
                else
                {
                    return (int)obj;
                }
            }
            set
            {
                ViewState["LastSearchSortField"] = value;
            }
        }

        /// <summary>
        /// Holds either "ASC" or "DESC"; SortResults toggles it when the same column is clicked
        /// twice in a row.
        /// </summary>
        public string LastSearchSortDirection
        {
            get
            {
                object obj = ViewState["LastSearchSortDirection"];
                if (obj == null)
                {
                    return "ASC";
                }
                else
                {
                    return (string)obj;
                }
            }
            set
            {
                ViewState["LastSearchSortDirection"] = value;
            }
        }
        
        protected override void OnLoad(EventArgs e)
        {
            // Must run first because SetupSavedQueryPermissions, called later in this method on
            // first load, reads canCreateGlobal.
            SetupPermissions();
            // Makes pressing Enter in the form submit through the search button.
            this.Form.DefaultButton = this.cmdSearch.UniqueID;

            // The master page may or may not contain the tab cell; when it does, the search tab is
            // marked as current.
            HtmlTableCell search_tab = (HtmlTableCell)Master.FindControl("search_tab");
            if (search_tab != null)
            {
                search_tab.Attributes["class"] = "current";
            }

            // Check for the add and remove buttons
            if (ControlCount < 1)
                ControlCount = 1;

            // Button click events fire after Load, but the dynamic rows must be built during Load
            // with the right count; so the raw posted form is checked for the button's UniqueID,
            // which is present only when that button submitted the form.
            if (GetParam(cmdAddRow.UniqueID).Length > 0)
            {
                ControlCount++;
            }
            else if (GetParam(cmdRemoveRow.UniqueID).Length > 0)
            {
                ControlCount--;
            }

            // On first load the table list is filled once and the user's default saved search is
            // shown; on postbacks the dropdown items survive through ViewState and only the
            // dynamic controls need rebuilding.
            if (!IsPostBack)
            {
                FillTableList(SearchTable, Global.Configuration.ComponentTables, true);

                // The default search's query becomes ShownQuery before the dropdowns are
                // populated, so that LoadSearchGui and every later rebuild use its table and rows.
                SavedSearch savedSearch = Global.dbAdapter.GetUserDefaultSearch();
                ShownQuery = savedSearch.Query;

                //Populate Type Drop Down AND generate the query and gui
                PopulateTypeAndQueriesDropDown(ShownQuery.Name, savedSearch.IsGlobal);

                //Setup permissions for saved query options
                SetupSavedQueryPermissions();

                //Generate the controls
                LoadSearchGui(ShownQuery);
            }
            else
            {
                //Since pobacks will clear out our hard won controls, we have to rebuild them every time.
                BuildSearchControls();

                // Check for the add and remove buttons
                if (GetParam(cmdAddField.UniqueID).Length > 0)
                {
                    // The extra-field count is adjusted here, after BuildSearchControls, and
                    // before BuildAdditionalControls, so an add or remove click takes effect in
                    // this same request.
                    AdditionalCount++;
                }
                else if (GetParam(cmdRemoveField.UniqueID).Length > 0)
                {
                    AdditionalCount--;
                }

                // Removing is disabled at one field because the AdditionalCount setter would not
                // go below one anyway.
                if (AdditionalCount <= 1)
                {
                    cmdRemoveField.Enabled = false;
                }
                else
                {
                    cmdRemoveField.Enabled = true;
                }

                BuildAdditionalControls();
            }

            // Disable uneeded buttons
            if (ControlCount <= 1)
            {
                cmdRemoveRow.Enabled = false;
            }
            else
            {
                cmdRemoveRow.Enabled = true;
            }

            // The checkbox's posted state decides visibility each request; LoadSearchGui may
            // override this later when it loads a query with extra fields.
            if (!this.cbAdditional.Checked)
            {
                this.litAdditionalVisibility.Text = "Style=\"display:none\"";
            }
            else
            {
                this.litAdditionalVisibility.Text = "";
            }

            // Adds a meta refresh that sends the browser to the login page with action=logout
            // shortly before the session expires; for example, a 20 minute Session.Timeout gives
            // 20*60-60 = 1140 seconds.
            HtmlMeta refresh = new HtmlMeta();
            refresh.HttpEquiv = "Refresh";
            refresh.Content = Convert.ToString(Session.Timeout * 60 - 60) //Give a 60 sec cushion
                                + "; url='" + FormsAuthentication.LoginUrl + "?action=logout'";                    
            this.Header.Controls.Add(refresh);


            base.OnLoad(e);
        }

        private void SetupPermissions()
        {
            // The current user must be a CIPPrinciple; the direct cast throws for any other
            // principal type.
            CIPPrinciple cipPrinciple = (CIPPrinciple)this.Page.User;
            canCreateGlobal = cipPrinciple.HasPermission(CIPPermission.UIOPT_GLOBAL_SAVEDSEARCH_WRITE);
        }

        protected override void OnPreRender(EventArgs e)
        {
            //Any needed pre-render logic goes here
            base.OnPreRender(e);
        }

        #region Event Handlers
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }
        #endregion
        #region EventConsumers

        protected void SortResults(object sender, System.Web.UI.WebControls.DataGridSortCommandEventArgs e)
        {
            // The name of the control that raised the postback is read from the form, and its
            // trailing digits give a zero-based column index; for example, a name ending in "3"
            // gives columnID 3 and sort field 4. The name must end in digits, since
            // Convert.ToInt16 throws on an empty match.
            String resultsName = GetParam(postEventSourceID);
            Regex r = new Regex("\\d+$");
            int columnID = Convert.ToInt16(r.Match(resultsName).Value);
            DataTable dtResults = new DataTable();

            // Clicking the column that is already the sort field flips the direction; clicking any
            // other column starts again at ascending.
            if (this.LastSearchSortField == columnID + 1)
            {
                if (this.LastSearchSortDirection.Equals("ASC"))
                {
                    this.LastSearchSortDirection = "DESC";
                }
                else
                {
                    this.LastSearchSortDirection = "ASC";
                }
            }
            else
            {
                this.LastSearchSortDirection = "ASC";
            }

            this.LastSearchSortField = (columnID + 1);

            // Reruns the stored LastSearchQuery, not the current controls, so edits made after the
            // last search do not change what is being sorted.
            dtResults = Global.dbAdapter.AdvancedSearch(this.LastSearchQuery, (this.LastSearchSortField + " " + this.LastSearchSortDirection));

            this.dgResults.Caption = "Matches: " + dtResults.Rows.Count;

            this.dgResults.DataSource = dtResults;
            this.dgResults.DataBind();

        }

        protected void ItemClick(object source, DataGridCommandEventArgs e)
        {

            // The grid's first cell holds the table's display name and the second the part number;
            // the name is mapped to the table id from configuration, and no redirect happens when
            // no table name matches.
            if (e.CommandName == "Link")
            {

                String table = e.Item.Cells[0].Text;
                string tableId = "";
                String part = e.Item.Cells[1].Text;
                for (int i = 0; i < Global.Configuration.ComponentTables.Count; i++)
                {
                    if (Global.Configuration.ComponentTables[i].name.Equals(table))
                    {
                        tableId = Global.Configuration.ComponentTables[i].id;
                        break;
                    }
                }
                if (tableId.Length > 0)
                {                   
                    // Passing true ends the current response immediately after the redirect header
                    // is written.
                    Response.Redirect("ComponentInfo.aspx?table=" + HttpUtility.UrlEncode(tableId) + "&originalpartnumber=" + HttpUtility.UrlEncode(part), true);
                }
            }

        }

        protected void SearchDb(object sender, System.EventArgs e)
        {
            DataTable dtResults = new DataTable();

            // The query is built from the controls already rebuilt and filled with posted values
            // in OnLoad, then stored so that later sort and export requests can rerun it.
            SearchQuery query = GenerateSearchQuery();
            this.LastSearchQuery = query;

            dtResults = Global.dbAdapter.AdvancedSearch(query);

            this.dgResults.Caption = "Matches: " + dtResults.Rows.Count;
            this.dgResults.DataSource = dtResults;
            this.dgResults.DataBind();
            // Export stays disabled until a search has run in this page's lifetime, since
            // ExportSearchResults depends on LastSearchQuery.
            this.cmdExport.Enabled = true;
            this.cbExcel.Enabled = true;
        }
        #endregion
        #region Search Page Logic Methods
        protected void BuildSearchControls()
        {
            // Items come from the table stored in ShownQuery, not from the SearchTable dropdown,
            // so a table change only alters the field lists after a handler updates ShownQuery and
            // rebuilds.
            ListItemCollection items = GetSearchableFields(this.ShownQuery.Table);

            searchFieldList = new DropDownList[this.ControlCount];
            searchFieldListSearchExtender = new AjaxControlToolkit.ListSearchExtender[this.ControlCount];
            searchTypeList = new DropDownList[this.ControlCount];
            searchTypeListSearchExtender = new AjaxControlToolkit.ListSearchExtender[this.ControlCount];
            searchValueList = new TextBox[this.ControlCount];

            // ControlCount is never below one, so this branch always sizes the condition arrays at
            // ControlCount-1, for example two conditions for three rows.
            if (this.ControlCount > 0)
            {
                searchConditionList = new DropDownList[this.ControlCount - 1];
                searchConditionListSearchExtender = new AjaxControlToolkit.ListSearchExtender[this.ControlCount - 1];
            }
            else
            {
                searchConditionList = new DropDownList[0];
                searchConditionListSearchExtender = new AjaxControlToolkit.ListSearchExtender[0];
            }

            for (int i = 0; i < this.ControlCount; i++)
            {
                searchFieldList[i] = new DropDownList();
                searchFieldList[i].ID = "SearchField" + i;

                // Each dropdown gets its own ListItem copies so that selecting an item in one row
                // does not share selection state with the other rows.
                for (int j = 0; j < items.Count; j++)
                {
                    searchFieldList[i].Items.Add(new ListItem(items[j].Text, items[j].Value));
                }

                // Each row starts on the first configured table's primary key field; that
                // "C|id|name" value has to be among the items from GetSearchableFields, because
                // setting SelectedValue to a value that is not in the list throws.
                searchFieldList[i].SelectedValue = "C|" + Global.Configuration.ComponentTables[0].primaryKeyField.id + "|" + Global.Configuration.ComponentTables[0].primaryKeyField.name;

                searchFieldListSearchExtender[i] = new AjaxControlToolkit.ListSearchExtender();
                searchFieldListSearchExtender[i].ID = "searchFieldListSearchExtender" + i;
                // The extender is tied to its dropdown by the dropdown's ID, so both IDs must use
                // the same row index.
                searchFieldListSearchExtender[i].TargetControlID = "SearchField" + i;


                // The operator names are stored and restored by their display text, in
                // GenerateSearchQuery and LoadSearchGui, so renaming an entry changes what saved
                // queries match.
                searchTypeList[i] = new DropDownList();
                searchTypeList[i].ID = "SearchType" + i;
                searchTypeList[i].Items.Add("Contains");
                searchTypeList[i].Items.Add("Does Not Contain");
                searchTypeList[i].Items.Add("Equals");
                searchTypeList[i].Items.Add("Does Not Equal");
                searchTypeList[i].Items.Add("Starts With");
                searchTypeList[i].Items.Add("Does Not Start With");
                searchTypeList[i].Items.Add("Ends With");
                searchTypeList[i].Items.Add("Does Not End With");
                searchTypeList[i].Items.Add("Contains Data");
                searchTypeList[i].Items.Add("Does Not Contain Data");

                searchTypeListSearchExtender[i] = new AjaxControlToolkit.ListSearchExtender();
                searchTypeListSearchExtender[i].ID = "searchTypeListSearchExtender" + i;
                searchTypeListSearchExtender[i].TargetControlID = "SearchType" + i;

                searchValueList[i] = new TextBox();
                searchValueList[i].ID = "SearchValue" + i;

            }

            // We need (count-1) conditions
            for (int i = 0; i < searchConditionList.Length; i++)
            {
                searchConditionList[i] = new DropDownList();
                searchConditionList[i].ID = "SearchCondition" + i;
                // Values carry spaced SQL keywords, but GenerateSearchQuery stores only the
                // display text "And" or "Or", and LoadSearchGui matches on that text.
                searchConditionList[i].Items.Add(new ListItem("And", " AND "));
                searchConditionList[i].Items.Add(new ListItem("Or", " OR "));

                searchConditionListSearchExtender[i] = new AjaxControlToolkit.ListSearchExtender();
                searchConditionListSearchExtender[i].ID = "searchConditionListSearchExtender" + i;
                searchConditionListSearchExtender[i].TargetControlID = "SearchCondition" + i;

            }

            // Clearing first keeps repeated builds in one request, such as OnLoad followed by
            // LoadSearchGui, from doubling the rows.
            SearchControls.Controls.Clear();

            Label label_pf = new Label();
            Label label_op = new Label();
            Label label_prm = new Label();
            label_pf.Text = "Parametric Field";
            label_pf.CssClass = "search-label";
            label_op.Text = "Operator";
            label_op.CssClass = "search-label";
            label_prm.Text = "Parameter";
            label_prm.CssClass = "search-label";

            SearchControls.Controls.Add(new LiteralControl("<table cellpadding='1' cellspacing='0' border='0'><tr><td>"));
            SearchControls.Controls.Add(label_pf);
            SearchControls.Controls.Add(new LiteralControl("</td><td>"));
            SearchControls.Controls.Add(label_op);
            SearchControls.Controls.Add(new LiteralControl("</td><td>"));
            SearchControls.Controls.Add(label_prm);
            // A Condition heading column is added only when there are at least two rows, since a
            // single row has no condition dropdown.
            if (ControlCount == 1)
            {
                SearchControls.Controls.Add(new LiteralControl("</td></tr>"));
            }
            else
            {
                SearchControls.Controls.Add(new LiteralControl("</td><td><span class='search-label'>Condition</span></td></tr>"));
            }

            for (int i = 0; i < this.ControlCount; i++)
            {
                SearchControls.Controls.Add(new LiteralControl("<tr><td>"));
                SearchControls.Controls.Add(searchFieldList[i]);
                SearchControls.Controls.Add(searchFieldListSearchExtender[i]);

                SearchControls.Controls.Add(new LiteralControl("</td><td>"));
                SearchControls.Controls.Add(searchTypeList[i]);
                SearchControls.Controls.Add(searchTypeListSearchExtender[i]);

                SearchControls.Controls.Add(new LiteralControl("</td><td>"));
                SearchControls.Controls.Add(searchValueList[i]);

                // Every row except the last gets a condition cell, so condition i always sits on
                // the row it joins to the next.
                if (i < this.ControlCount - 1)
                {
                    SearchControls.Controls.Add(new LiteralControl("</td><td>"));
                    SearchControls.Controls.Add(searchConditionList[i]);
                    SearchControls.Controls.Add(searchConditionListSearchExtender[i]);
                }
                SearchControls.Controls.Add(new LiteralControl("</td></tr>"));
            }
            SearchControls.Controls.Add(new LiteralControl("</table>"));
        }

        protected void BuildAdditionalControls()
        {
            ListItemCollection items = GetSearchableFields(this.ShownQuery.Table);

            additionalFieldList = new DropDownList[this.AdditionalCount];
            additionalFieldListSearchExtender = new AjaxControlToolkit.ListSearchExtender[this.AdditionalCount];

            AdditionalControls.Controls.Clear();

            // Extra-field dropdowns are disabled while the checkbox is unchecked, and disabled
            // controls do not post values; GenerateSearchQuery also ignores them unless the box is
            // checked.
            bool enable_add_controls = cbAdditional.Checked;
            AdditionalControls.Controls.Add(new LiteralControl("<table cellpadding='1' cellspacing='0' border='0'>"));

            for (int i = 0; i < this.AdditionalCount; i++)
            {
                additionalFieldList[i] = new DropDownList();
                additionalFieldList[i].ID = "AdditionalField" + i;
                additionalFieldList[i].Enabled = enable_add_controls;

                for (int j = 0; j < items.Count; j++)
                {
                    additionalFieldList[i].Items.Add(new ListItem(items[j].Text, items[j].Value));
                }

                // Defaults to the same primary key item as the search rows, with the same
                // requirement that the value exist in the list.
                additionalFieldList[i].SelectedValue =  "C|" + Global.Configuration.ComponentTables[0].primaryKeyField.id
                                                        + "|" + Global.Configuration.ComponentTables[0].primaryKeyField.name;

                additionalFieldListSearchExtender[i] = new AjaxControlToolkit.ListSearchExtender();
                additionalFieldListSearchExtender[i].ID = "additionalFieldListSearchExtender" + i;
                additionalFieldListSearchExtender[i].TargetControlID = "AdditionalField" + i;

                AdditionalControls.Controls.Add(new LiteralControl("<tr><td>"));
                AdditionalControls.Controls.Add(additionalFieldList[i]);
                AdditionalControls.Controls.Add(additionalFieldListSearchExtender[i]);

                AdditionalControls.Controls.Add(new LiteralControl("</td></tr>"));
            }

            AdditionalControls.Controls.Add(new LiteralControl("</table>"));

        }
        #endregion


        #region Event and Supporting Methods

        protected void SearchTable_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            //Save the previous query before we stomp it.
            SearchQuery query = GenerateSearchQuery();
            this.ShownQuery = query;

            //Start over
            this.LoadSearchGui(query); //use the current query which will have the previous table chosen info    
        }

        /// <summary>
        /// Builds the field dropdown items for a table name: sorted component fields with "C|"
        /// values, then optionally a per-part manufacturer separator with "CM|" fields, then always
        /// the manufacturer separator with "M|" fields. A blank or "All" name uses every configured
        /// table, and any other name uses the first table whose name matches case-insensitively.
        /// </summary>
        protected ListItemCollection GetSearchableFields(string tableName)
        {
            ComponentTableList tablesToSearch = new ComponentTableList();
            DataFieldList compFields = new DataFieldList();
            DataFieldList compMfrFields = new DataFieldList();            
            DataFieldList mfrFields = new DataFieldList();
            List<DataField> list; //working list

            ListItemCollection searchFields = new ListItemCollection();

            //Determine which tables you need to search within so you can harvest the fields
            if (tableName.Trim() == string.Empty ||
                tableName.Equals("All", StringComparison.InvariantCultureIgnoreCase))
            {
                // For "All", the configured list itself is used, and it is only iterated, never
                // modified, below.
                tablesToSearch = Global.Configuration.ComponentTables;
            }
            else
            {
                foreach (ComponentTable table in Global.Configuration.ComponentTables)
                {
                    if (tableName.Equals(table.name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // If no table name matches, tablesToSearch stays empty, and the result
                        // holds only per-part manufacturer fields, if any, plus the manufacturer
                        // separator.
                        tablesToSearch.Add(table);
                        break;
                    }
                }
            }

            //Go through the tables you need to search within and aggregate the fields, seperate the mfr fields            
            foreach (ComponentTable table in tablesToSearch)
            {
                // get all the normal searchable fields and don't bother recording dups
                foreach (DataField field in table.fields)
                {
                    // Only searchable fields are added, and a field already recorded by HasField,
                    // for example from another table, is not added again.
                    if (field.isSearchable && !compFields.HasField(field))
                        compFields.Add(field);
                }

                //Now get the manufacturer fields for this component table.  non-MFR fields are copied to the normal
                //fields wile MFR fields are put into another collection.  Also since you could have tables with
                //same MFR names, you have to enumerated each table.
                int mfrNum = 1; // We want to number our duplicates so that we properly separate mfr fields that are the over tables (we did the non-mfr fields already).
                // mfrNum is the manufacturer's one-based position within this component table and
                // starts again at 1 for each table.
                foreach (ManufacturerTable mfr in table.manufacturers)
                {
                    // Manufacturers with their own table contribute their searchable fields
                    // unchanged, de-duplicated against the other manufacturer fields gathered so
                    // far.
                    if (mfr.UsesTable)
                    {
                        foreach (DataField field in mfr.Fields)
                        {
                            if (field.isSearchable && !mfrFields.HasField(field))
                                mfrFields.Add(field);
                        }
                    }
                    else
                    {
                        foreach (DataField field in mfr.Fields)
                        {
                            if (field.isSearchable && !compFields.HasField(field))
                            {
                                //This is different...rename and append the number
                                DataField mfrPlaceHolderField = field.Copy();
                                // Manufacturers without their own table contribute renamed copies,
                                // so the shared field names stay apart by position; for example, a
                                // searchable field "Name" from the second manufacturer becomes
                                // "Name (2)". Only the copy is renamed, leaving the configured
                                // field untouched.
                                mfrPlaceHolderField.name = mfrPlaceHolderField.name +
                                                  " (" + mfrNum + ")";
                                mfrFields.Add(mfrPlaceHolderField);
                            }
                        }
                    }
                    mfrNum++;
                }
            }

           
            //Per Part Manufacturer fields
            if (Global.Configuration.ComponentManufacturerPartTable != null && Global.Configuration.ComponentManufacturerPartTable.Fields != null)
            {
                // Per-part manufacturer fields come from one global table, independent of which
                // component table is chosen.
                foreach (DataField compMfrField in Global.Configuration.ComponentManufacturerPartTable.Fields)
                {
                    if (compMfrField.isSearchable && !compMfrFields.HasField(compMfrField))
                        compMfrFields.Add(compMfrField);
                }
            }


            //Finally Build the search field drop down collection from all these fields you have accumulated.
            //Get out the comp fields and sort them...output them
            list = new List<DataField>(compFields);
            // Each group is ordered by DataField's default comparison before it is turned into
            // list items.
            list.Sort();
            foreach (DataField compField in list)
            {
                // The value packs field type, id and name with '|' separators; GenerateSearchQuery
                // requires exactly three parts, so this format and that parser must change
                // together.
                searchFields.Add(new ListItem(compField.name, "C|" + compField.id + "|" + compField.name));
            }

            //Get out the Comp-Mfr fields and sort them...output them
            if (Global.Configuration.ComponentManufacturerPartTable != null && Global.Configuration.ComponentManufacturerPartTable.Fields != null && compMfrFields.Count > 0)
            {
                list = new List<DataField>(compMfrFields);
                list.Sort();
                // The separator is added only when this group has fields, unlike the manufacturer
                // separator below, which is always present.
                searchFields.Add(new ListItem(COMP_MFR_SEPERATOR, ""));
                foreach (DataField compMfrField in list)
                {
                    searchFields.Add(new ListItem(compMfrField.name, "CM|" + compMfrField.id + "|" + compMfrField.name));
                }
            }

            //Get out the manufacturer fields and sort them...output them
            searchFields.Add(new ListItem(MFR_SEPERATOR, ""));
            list = new List<DataField>(mfrFields);
            list.Sort();
            foreach (DataField mfrField in list)
            {
                // Manufacturer items use the possibly renamed name, such as "Name (2)", both as
                // text and inside the value.
                searchFields.Add(new ListItem(mfrField.name, "M|" + mfrField.id + "|" + mfrField.name));
            }


            // clean out some memory.
            compFields.Clear();
            mfrFields.Clear();
            list.Clear();

            return searchFields;
        }

        /// <summary>
        /// This just fills a drop down list with the table names for the choose table control.
        /// </summary>
        /// <param name="ddlTables"></param>
        /// <param name="bAllInstead"></param>
        protected void FillTableList(DropDownList ddlTables, ComponentTableList dtlSchema, bool bAllInstead)
        {
            if (bAllInstead)
            {
                // With bAllInstead the first item reads "All" with an empty value; otherwise the
                // first item is blank. Items are appended, not replaced, so repeated calls would
                // duplicate the list.
                ddlTables.Items.Add(new ListItem("All", ""));
            }
            else
            {
                ddlTables.Items.Add(new ListItem());
            }

            int i;
            ListItem item;
            for (i = 0; i < dtlSchema.Count; i++)
            {
                // Item text is the table name and the value is its id; the rest of the page stores
                // and matches tables by this text.
                item = new ListItem(dtlSchema[i].name, dtlSchema[i].id);
                ddlTables.Items.Add(item);
            }

        }

        /// <summary>
        /// deprecated
        /// </summary>
        /// <param name="strParam"></param>
        /// <returns></returns>
        protected String GetParam(String strParam)
        {
            // Form values take priority over the query string, and a missing key yields an empty
            // string rather than null, so callers can test Length directly.
            if (Request.Form[strParam] != null)
                return Request.Form[strParam];
            else if (Request.QueryString[strParam] != null)
                return Request.QueryString[strParam];
            else
                return "";
        }

        protected void ExportSearchResults(object sender, System.EventArgs e)
        {
            DataTable dtResults = new DataTable();

            // Export reruns the last executed query with the current sort rather than reusing the
            // grid's data, so the file matches what the grid last showed.
            dtResults = Global.dbAdapter.AdvancedSearch(this.LastSearchQuery, (this.LastSearchSortField + " " + this.LastSearchSortDirection));

            Response.ClearHeaders();
            Response.ClearContent();
            Response.ContentType = "text/csv";
            Response.AddHeader("Content-Disposition", "inline;filename=SearchResults.csv");
            // The separator comes from configuration, and the Excel checkbox is passed through as
            // a formatting flag to CSV.CreateCSV.
            Response.Write(CSV.CreateCSV(dtResults.DefaultView, Global.Configuration.ImportExportSeparator, true, this.cbExcel.Checked));
            Response.Flush();
            // Ending the response stops the rest of the page lifecycle, so the page markup is not
            // appended to the CSV.
            Response.End();
        }
        #endregion

        #region saved Query Functions
        protected void savedQueryTypeDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            String type = this.savedQueryTypeDropDownList.SelectedItem.Text;
            // Type is decided from the selected item's display text, compared case-insensitively
            // to "Global".
            bool qglobal = type.Equals("Global", StringComparison.InvariantCultureIgnoreCase);
            
            PopulateTypeAndQueriesDropDown("", qglobal);

            // Setting null removes the stored query, so the ShownQuery getter returns a blank
            // "All" query and LoadSearchGui resets the rows to it.
            this.ShownQuery = null;
            this.LoadSearchGui(this.ShownQuery);
        }

        protected void savedQueriesDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            String type = this.savedQueryTypeDropDownList.SelectedItem.Text;
            bool qglobal = type.Equals("Global", StringComparison.InvariantCultureIgnoreCase);

            String name = this.savedQueriesDropDownList.SelectedItem.Text;
            // Saved searches are looked up by display name plus the global flag; the same name can
            // exist once as personal and once as global.
            SavedSearch search = Global.dbAdapter.GetSearch(name, qglobal);

            this.ShownQuery = search.Query;

            //Setup the global check box as appropriate
            if (this.searchGlobalCheckBox.Visible)
            {
                // The checkbox is updated only when the user may see it, that is when
                // SetupSavedQueryPermissions found global write permission.
                this.searchGlobalCheckBox.Checked = qglobal;
            }

            this.LoadSearchGui(this.ShownQuery); //this watches out for null so nothing is loaded if nothign is loaded
            SetupSavedQueryPermissions();
        }

        /// <summary>
        /// Re-populates types and query names as well as selecting given name.
        /// </summary>
        /// <param name="name"></param>
        protected void PopulateTypeAndQueriesDropDown(string name, bool global)
        {
            if (global)
            {
                // The type dropdown is expected to have item values "global" and "personal", which
                // SetupSavedQueryPermissions also compares against.
                this.savedQueryTypeDropDownList.SelectedValue = "global";
                this.savedQueriesDropDownList.DataSource = Global.dbAdapter.GetGlobalSearches();
            }
            else
            {
                this.savedQueryTypeDropDownList.SelectedValue = "personal";
                this.savedQueriesDropDownList.DataSource = Global.dbAdapter.GetUsersSearches();

            }
            this.savedQueriesDropDownList.DataTextField = "Name";
            // Text and value are both the search name, which is why setting SelectedValue to a
            // name further down selects the item whose text matches.
            this.savedQueriesDropDownList.DataValueField = "Name";
            this.savedQueriesDropDownList.DataBind();
            // The blank first row lets the list show no selection, which is what
            // SetupSavedQueryPermissions treats as nothing selected.
            this.savedQueriesDropDownList.Items.Insert(0, new ListItem("")); //make a blank top row
            //so it replaces.
            if (name != null && name.Trim() != string.Empty &&
                this.savedQueriesDropDownList.Items.FindByText(name) != null)
            {
                this.savedQueriesDropDownList.SelectedValue = name;
            }
            else
            {
                this.savedQueriesDropDownList.SelectedValue = String.Empty;
            }
            SetupSavedQueryPermissions();
        }

        protected void SetupSavedQueryPermissions()
        {
            bool nameSelected = false;
            bool isUserSaved = false;

            //Personal queries can be always deleted by everyone
            isUserSaved = this.savedQueryTypeDropDownList.SelectedValue == "personal";
            // Example: a personal query selected gives true for any user; a global query selected
            // needs canCreateGlobal; the blank row always disables delete.
            nameSelected = this.savedQueriesDropDownList.SelectedValue.Trim() != string.Empty;
            if ((this.canCreateGlobal || isUserSaved) && nameSelected)
            {
                this.deleteSavedQueryButton.Enabled = true;
            }
            else
            {
                this.deleteSavedQueryButton.Enabled = false;
            }

            //Only priv users can save global queries
            if (this.canCreateGlobal)
            {
                searchGlobalLabel.Visible = true;
                searchGlobalCheckBox.Visible = true;
            }
        }

        /// <summary>
        /// Rebuilds all search and extra-field controls from a query, then selects each row's
        /// field, operator and condition by display text; items that are not found leave the
        /// default selection. A null query resets the page to one empty row and one hidden extra
        /// field.
        /// </summary>
        protected void LoadSearchGui(SearchQuery query)
        {
            if (query != null)
            {
                //Reset the gui and load controls
                SearchField field;
                string opName, parameter, condition, additionalFieldName;

                // Works on a copy so that removing the row fields below does not change the
                // query's own Fields list.
                List<SearchField> fieldsToShow = new List<SearchField>(query.Fields);

                // The table is matched by display text; if no item matches, IndexOf gets null and
                // returns -1.
                this.SearchTable.SelectedIndex = this.SearchTable.Items.IndexOf(this.SearchTable.Items.FindByText(query.Table));
                // Must be set before BuildSearchControls so the arrays have one slot per saved
                // row; zero rows becomes one through the setter.
                this.ControlCount = query.SearchRows.Count;
                BuildSearchControls();

                for (int i = 0; i < query.SearchRows.Count; i++)
                {
                    field = query.SearchRows[i].SearchField;
                    opName = query.SearchRows[i].SearchOperator;
                    parameter = query.SearchRows[i].SearchParameter;
                    condition = query.SearchRows[i].SearchCondition;

                    if (this.searchFieldList[i].Items.FindByText(field.Name) != null)
                    {
                        this.searchFieldList[i].SelectedValue = this.searchFieldList[i].Items.FindByText(field.Name).Value;
                    }

                    if (this.searchTypeList[i].Items.FindByText(opName) != null)
                    {
                        this.searchTypeList[i].SelectedValue = this.searchTypeList[i].Items.FindByText(opName).Value;
                    }

                    // The parameter text is restored as-is, since the text box has no list to
                    // match against.
                    this.searchValueList[i].Text = parameter;

                    // The last row has no condition dropdown, so its stored condition is not
                    // applied.
                    if (i < (this.ControlCount - 1))
                    {
                        if (this.searchConditionList[i].Items.FindByText(condition) != null)
                        {
                            this.searchConditionList[i].SelectedValue = this.searchConditionList[i].Items.FindByText(condition).Value;
                        }
                    }

                    //The additional fields get all fields not already selected...so remove this one
                    fieldsToShow.Remove(field);
                }

                //Control additional fields
                this.AdditionalCount = fieldsToShow.Count;
                if (fieldsToShow.Count > 0)
                {
                    // The checkbox is only turned on here, never off, so an already checked box
                    // stays checked when the query has no extra fields.
                    this.cbAdditional.Checked = true;
                    this.litAdditionalVisibility.Text = "";
                }

                BuildAdditionalControls();

                for (int i = 0; i < fieldsToShow.Count; i++)
                {
                    additionalFieldName = fieldsToShow[i].Name;

                    if (this.additionalFieldList[i].Items.FindByText(additionalFieldName) != null)
                    {
                        this.additionalFieldList[i].SelectedValue = this.additionalFieldList[i].Items.FindByText(additionalFieldName).Value;
                    }
                }

                this.searchNameTextBox.Text = query.Name; //just do the query one now because the detached one. 
            }
            else
            {
                //No query: reset to an empty gui
                this.ControlCount = 1;
                this.AdditionalCount = 1;
                this.SearchTable.SelectedIndex = 0;
                BuildSearchControls();
                BuildAdditionalControls();
                this.cbAdditional.Checked = false;
                this.litAdditionalVisibility.Text = "Style=\"display:none\"";
                this.searchGlobalCheckBox.Checked = false;
                this.searchNameTextBox.Text = String.Empty;
            }
        }

        protected void deleteSavedQueryButton_Click(object sender, EventArgs e)
        {
            // Type and name are read from display text; with the blank row selected the name is
            // empty, although the delete button is disabled in that state.
            String type = this.savedQueryTypeDropDownList.SelectedItem.Text;
            bool qglobal = type.Equals("Global", StringComparison.InvariantCultureIgnoreCase);
            String name = this.savedQueriesDropDownList.SelectedItem.Text;

            Global.dbAdapter.DeleteSearch(name, qglobal);
            
            //Reset the dropdown controls and reset the gui
            PopulateTypeAndQueriesDropDown("", qglobal);
        }

        /// <summary>
        /// Makes the currently selected query default. If its named global, then the users have no default. 
        /// </summary>
        protected void makeDefaultSavedQueryButton_Click(object sender, EventArgs e)
        {
            String type = this.savedQueryTypeDropDownList.SelectedItem.Text;
            bool qglobal = type.Equals("Global", StringComparison.InvariantCultureIgnoreCase);
            String name = this.savedQueriesDropDownList.SelectedItem.Text;

            // Stores the selected name and type as the user's default, which GetUserDefaultSearch
            // returns on the page's next first load.
            Global.dbAdapter.SaveUserDefaultSearch(name, qglobal);
        }

        /// <summary>
        /// clears the user's default query
        /// </summary>
        protected void clearDefaultSavedQueryButton_Click(object sender, EventArgs e)
        {
            // An empty name with the personal flag is what this page writes as "no default".
            Global.dbAdapter.SaveUserDefaultSearch("", false);
        }

        /// <summary>
        /// This and the saveQuery function both use the GenerateSearchQuery() method to pull the current gui query
        /// so that you can save it or clear it.
        /// </summary>
        protected void saveQueryButton_Click(object sender, EventArgs e)
        {
            //We will save the query, but first we will check for existence...if they add names of existing queries, we will cause
            //an alert...this alert calls itself again, reshowing the alert.

            bool searchExists = true;
            // Existence is checked against the personal or global store according to the checkbox.
            string searchName = this.searchNameTextBox.Text;
            searchExists = Global.dbAdapter.DoesSearchExist(searchName, this.searchGlobalCheckBox.Checked);
            if (searchExists)
            {
                //The user must click okay (generating another callback) or they can cancel
                searchExistsModalPopupExtender.Show();
            }
            else
            {
                SaveSearch();
            }           
        }

        protected void modalCancelButton_Click(object sender, EventArgs e)
        {
            
        }

        protected void mdoalOverwriteButton_Click(object sender, EventArgs e)
        {
            //Save the query...overwriting!
            SaveSearch();
        }


        /// <summary>
        /// Save the query...if it already exists, it will be overwritten. Global, if true, will write to the global table. Otherwise you will write to the
        /// user saved query table.
        /// </summary>
        protected void SaveSearch()
        {
            // The query is taken from the controls as they stand, and its Name comes from the name
            // text box.
            SearchQuery query = GenerateSearchQuery();
            Global.dbAdapter.SaveSearch(this.searchGlobalCheckBox.Checked, query);
            // Reloads the list of the store just written to and selects the saved name, which also
            // recomputes the delete button state.
            PopulateTypeAndQueriesDropDown(query.Name, this.searchGlobalCheckBox.Checked);

        }

        /// <summary>
        /// Gets the query of ALL searchs on the page and generates a search query.
        /// </summary>
        /// <returns></returns>
        protected SearchQuery GenerateSearchQuery()
        {
            SearchQuery query = new SearchQuery();
            // Table is stored by its display text, for example "All", which is what
            // GetSearchableFields and LoadSearchGui match against.
            query.Name = searchNameTextBox.Text;
            query.Table = this.SearchTable.SelectedItem.Text;

            //Add the SearchRows
            SearchRow row;
            int i;
            string field, fieldId;
            SearchFieldType fieldType;
            string opName, parameter, condition;
            SearchField newField;
            string[] selectedSearchField;

            for (i = 0; i < this.ControlCount; i++)
            {
                field = "";
                fieldId = "";
                opName = "";
                parameter = "";
                condition = "";

                field = this.searchFieldList[i].SelectedItem.Text; 

                //Ignore all the seperators
                if (field != MFR_SEPERATOR && field != COMP_MFR_SEPERATOR)
                {
                    //Need to split this up:  the type of search field, the id of the seach field, the field name.
                    // C | 3306994 | Name
                    selectedSearchField = this.searchFieldList[i].SelectedItem.Value.Split('|');

                    // Only values with exactly three parts are used; for example "M|17|Name (2)"
                    // gives a Manufacturer field with id "17" and name "Name (2)", while a name
                    // that itself contains '|' would split into more parts and be skipped.
                    if (selectedSearchField.Length == 3)
                    {
                        //CIP-65 Scoped Variables to be safe
                        {
                            switch (selectedSearchField[0])
                            {
                                case "C":
                                    {
                                        fieldType = SearchFieldType.Component;
                                        break;
                                    }
                                case "CM":
                                    {
                                        fieldType = SearchFieldType.ComponentManufacturer;
                                        break;
                                    }
                                case "M":
                                    {
                                        fieldType = SearchFieldType.Manufacturer;
                                        break;
                                    }
                                default:
                                    {
                                        // Any unknown prefix is treated as a component field.
                                        fieldType = SearchFieldType.Component;
                                        break;
                                    }

                            }
                        }

                        fieldId = selectedSearchField[1];
                        field = selectedSearchField[2];
                        newField = new SearchField(fieldId, field, fieldType);

                        opName = searchTypeList[i].SelectedItem.Text;
                        parameter = searchValueList[i].Text;

                        // Only non-last rows have a condition dropdown, so the last row keeps an
                        // empty condition; the stored value is the text "And" or "Or", not the
                        // spaced keyword in the item value.
                        if (i < this.ControlCount - 1)
                        {
                            condition = searchConditionList[i].SelectedItem.Text;
                        }

                        row = new SearchRow(newField, opName, parameter, condition, 0, 0);
                        query.SearchRows.Add(row);
                        // Each row's field is also added to Fields, ahead of the extra fields;
                        // LoadSearchGui depends on this order and removes these again.
                        query.Fields.Add(newField);
                    }
                }
            }

            //Add additional Fields
            if (this.cbAdditional.Checked)
            {
                for (i = 0; i < this.AdditionalCount; i++)
                {
                    field = this.additionalFieldList[i].SelectedItem.Text;
                    
                    if (field != MFR_SEPERATOR && field != COMP_MFR_SEPERATOR)
                    {
                        //Need to split this up
                        selectedSearchField = this.additionalFieldList[i].SelectedItem.Value.Split('|');
                        if (selectedSearchField.Length == 3)
                        {
                            //CIP-65 Scoped Variables to be Safer
                            {
                                switch (selectedSearchField[0])
                                {
                                    case "C":
                                        {
                                            fieldType = SearchFieldType.Component;
                                            break;
                                        }
                                    case "CM":
                                        {
                                            fieldType = SearchFieldType.ComponentManufacturer;
                                            break;
                                        }
                                    case "M":
                                        {
                                            fieldType = SearchFieldType.Manufacturer;
                                            break;
                                        }
                                    default:
                                        {
                                            fieldType = SearchFieldType.Component;
                                            break;
                                        }

                                }
                            }

                            fieldId = selectedSearchField[1];
                            field = selectedSearchField[2];

                            // Extra fields become output columns only; they add no SearchRow and
                            // no condition.
                            query.Fields.Add(new SearchField(fieldId, field, fieldType));
                        }
                    }
                }
            }


            return query;
        }

        /// <summary>
        /// clears the current query, but it doesnt clear it from teh drop down list. The selected dd value is left, but you clear the gui controls.
        /// The query is set to nulland reloaded...
        /// </summary>
        protected void clearSearchButton_Click(object sender, EventArgs e)
        {
            // A fresh query is stored rather than null, so LoadSearchGui takes its query branch
            // and rebuilds the controls from this empty query.
            this.ShownQuery = new SearchQuery();
            // Switches the type dropdown to personal and reloads personal searches, selecting the
            // blank row unless one matches the new query's name.
            PopulateTypeAndQueriesDropDown(this.ShownQuery.Name, false);
            SetupSavedQueryPermissions();
            LoadSearchGui(this.ShownQuery);
        }
        #endregion
    }
}
