using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Web.SessionState;
using System.Data;

namespace SYDALIX.CIP {
	public partial class AdminPreferences : System.Web.UI.Page {

		#region Member Vars & Constants
        protected const string COMP_MFR_SEPERATOR = "***********  Per Part Manufacturer  **********";
        protected const string MFR_SEPERATOR = "***************  Manufacturer  ***************";
		private bool isEmailAdmin;
		private bool isUserFieldAdmin;
		private bool isIncrementalPNAdmin;
		#endregion

		#region Page LifeCycle Events

        protected void Page_Load(object sender, EventArgs e) {

            SetupPermissions();

            // A user holding none of the three permissions is sent away. Passing true ends the
            // response, so nothing below runs for that user.
            if (!isEmailAdmin && !isUserFieldAdmin && !isIncrementalPNAdmin) {
                Response.Redirect("Search.aspx", true);
            }

            // The page sits two master levels deep, so the tab cells are looked up through
            // Master.Master. The null checks let the page load when a master does not contain
            // them.
            HtmlTableCell adminTab = (HtmlTableCell)Master.Master.FindControl("admin_tab");
            if (adminTab != null)
                adminTab.Attributes["class"] = "current last";

            ContentPlaceHolder phd = (ContentPlaceHolder)Master.Master.FindControl("ContentPlaceHolder1");
            if (phd != null) {
                HtmlTableCell tableCell = (HtmlTableCell)phd.FindControl("admin_preferences_tab");
                if (tableCell != null)
                    tableCell.Attributes["class"] = "current";
            }
		
			//set section visibility
			emailTable.Visible = isEmailAdmin;
			incrementalPNTable.Visible = isIncrementalPNAdmin;
			userfieldsTable.Visible = isUserFieldAdmin;

			if (!IsPostBack) {
				//load site email preferences
				SitePreferences sitePrefs = new SitePreferences();
				chkNotification.Checked = sitePrefs.EmailEnabled;
				txtUpdateAlias.Text = sitePrefs.UpdateAlias;
				txtInsertAlias.Text = sitePrefs.InsertAlias;
				txtDeleteAlias.Text = sitePrefs.DeleteAlias;
                chkAssignTempNotify.Checked = sitePrefs.TempAssignedNotify;
                //wire e-mail checkbox
				SetControlStatus();

				//bind user field tables
				BindUserFieldTableDropDown();

				lblDBUpdateStatus.Visible = false;
				errorBox.Visible = false;

				pnEnabledCheckBox.Checked = Global.Configuration.IncrementalPNEnabled;
				pnPrefixTextBox.Text = Global.Configuration.PartNumberPrefix;
				pnWidthTextBox.Text = Global.Configuration.PartNumberWidth.ToString();
				pnSortOrderDropDownList.SelectedIndex = pnSortOrderDropDownList.Items.IndexOf(
					pnSortOrderDropDownList.Items.FindByValue(Global.Configuration.PNSortDirection.ToString()));

				importExportSeparatorDropDownList.SelectedIndex = importExportSeparatorDropDownList.Items.IndexOf(
											importExportSeparatorDropDownList.Items.FindByValue(Global.Configuration.ImportExportSeparator));

                SetupManufacturerPartStatus();
			}

		}
		#endregion

		#region Setup User Access
        //---------------------------------------------------------
		//SetupPermissions
		//
		//Description:
		//			Checks the permissions of the user to ensure they have the
		//          has the permission.
		//Parameters: 
		//          None
        //Returns:
        //          None
		//--------------------------------------------------------- 
        private void SetupPermissions() {

			// This cast assumes the request principal is always a CIPPrinciple. Any other
			// principal type throws here.
			CIPPrinciple user = (CIPPrinciple)this.Page.User;
			isEmailAdmin = user.HasPermission(CIPPermission.UpdateConfiguration);
			isUserFieldAdmin = user.HasPermission(CIPPermission.UpdateDatafieldUserShown);
			isIncrementalPNAdmin = user.HasPermission(CIPPermission.UpdateIncrementalPartNumber);
		}
		#endregion


		//------ Common Preferences Section ---------

		//---------------------------------------------------------
		//BindUserFieldTableDropDown
		//
		//Description:
		//			Fills user field table drop down with table names.
		//Parameters: 
		//          None
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void BindUserFieldTableDropDown(){
			//add blank item
			ddlUserFieldTables.Items.Add(new ListItem());

			//bind tables user is allowed to edit
			for (int i = 0; i < Global.Configuration.ComponentTables.Count; i++) {
				//add a ListItem object for each table
				if (Global.Configuration.ComponentTables[i].fields.GetUserEditableFields().Count > 0) {
					ListItem item = new ListItem(Global.Configuration.ComponentTables[i].name, Global.Configuration.ComponentTables[i].id);
					ddlUserFieldTables.Items.Add(item);
				}
			}

			if ((Global.Configuration.ComponentManufacturerPartTable != null) &&
				(Global.Configuration.ComponentManufacturerPartTable.Fields.GetUserEditableFields().Count > 0)) {

				// The per-part manufacturer table and the manufacturer table use their table names
				// as item values. BindUserFields and btnUserFieldSave_Click compare against these
				// names before they fall back to a component table id.
				ListItem temp = new ListItem("Per Part Manufacturer Part Data",
										 Global.Configuration.ComponentManufacturerPartTable.TableName);
				ddlUserFieldTables.Items.Add(temp);
			}

			if ((Global.Configuration.ManufacturerTable != null) && 
				(Global.Configuration.ManufacturerTable.Fields.GetUserEditableFields().Count > 0)) {

				ListItem temp = new ListItem("Manufacturer Part Data",
											 Global.Configuration.ManufacturerTable.TableName);
				ddlUserFieldTables.Items.Add(temp);
			}
		}

		//---------------------------------------------------------
		//GetParam
		//
		//Description:
		//			Returns the value of the parameter.
		//Parameters: 
		//          String - strParam
        //Returns:
        //          String
		//--------------------------------------------------------- 
		protected string GetParam(string strParam) {

			if (Request.Form[strParam] != null) {
				return Request.Form[strParam];
			}
			else if (Request.QueryString[strParam] != null) {
				return Request.QueryString[strParam];
			}
			else {
				return "";			
			}
		}

		//------ E-mail Notification Section ---------

		//---------------------------------------------------------
		//btnCancel_Click
		//
		//Description:
		//			Event handler for the click event of the 
		//          cancel button.
		//Parameters: 
		//          Object - sender
		//          EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void btnCancel_Click(object sender, EventArgs e) {

			SitePreferences sitePrefs = new SitePreferences();
			chkNotification.Checked = sitePrefs.EmailEnabled;
			txtUpdateAlias.Text = sitePrefs.UpdateAlias;
			txtInsertAlias.Text = sitePrefs.InsertAlias;
			txtDeleteAlias.Text = sitePrefs.DeleteAlias;
			chkAssignTempNotify.Checked = sitePrefs.TempAssignedNotify;
			SetControlStatus();
			lblDBUpdateStatus.Visible = false;
			errorBox.Visible = false;
		}

		//---------------------------------------------------------
		//btnUpdate_Click
		//
		//Description:
		//			Updates the e-mail preferences of the user.
		//Parameters: 
		//          Object - sender
		//          EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void btnUpdate_Click(object sender, EventArgs e) {

			//if DatabaseMail has not been previously setup by the System Administrator
			//  and the checkbox is checked, do not allow update and display error
			if ((!Global.dbAdapter.DBObjectExists("cip_EmailDistributor", "storedprocedure")) && 
				(chkNotification.Checked == true)) {
					errorBox.Text = "Email Notification cannot be enabled until DatabaseMail has been configured on the SQL server." +
					"<br /><br />";
				errorBox.Visible = true;
				lblDBUpdateStatus.Visible = false;
				return;
			}

			//Validate the controls on the page.  This should check the aliases
			//  against the regular expression (email format.  Invalid entries
			//  will result in "IsValid" = false.
			this.Validate();

			if (IsValid) {
				//write values of objects into database
				SitePreferences sitePrefs = new SitePreferences();
				sitePrefs.UpdateAlias = txtUpdateAlias.Text;
				sitePrefs.InsertAlias = txtInsertAlias.Text;
				sitePrefs.DeleteAlias = txtDeleteAlias.Text;
				sitePrefs.EmailEnabled = chkNotification.Checked;
				sitePrefs.TempAssignedNotify = chkAssignTempNotify.Checked;
				sitePrefs.Update();

				lblDBUpdateStatus.Visible = true;
				errorBox.Visible = false;
			}

		}

		//---------------------------------------------------------
		//chkNotification_CheckChanged
		//
		//Description:
		//			Toggles the status of the email preferences.
		//Parameters: 
		//          Object - sender
		//          EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void chkNotification_CheckChanged(object sender, EventArgs e) {

			//verify whether checkbox is checked
			SetControlStatus();
			lblDBUpdateStatus.Visible = false;
		}

		//---------------------------------------------------------
		//SetControlStatus
		//
		//Description:
		//			Sets the enabled/disabled status of the email preferences.
		//Parameters: 
		//          None
        //Returns:
        //          None
		//--------------------------------------------------------- 
        private void SetControlStatus() {
			if (chkNotification.Checked) {
				txtUpdateAlias.Enabled = true;
				txtInsertAlias.Enabled = true;
				txtDeleteAlias.Enabled = true;
				chkAssignTempNotify.Enabled = true;

				//enable all the controls
				txtUpdateAlias.BackColor = System.Drawing.Color.White;
				txtInsertAlias.BackColor = System.Drawing.Color.White;
				txtDeleteAlias.BackColor = System.Drawing.Color.White;
				lblUpdateAlias.Enabled = true;
				lblInsertAlias.Enabled = true;
				lblDeleteAlias.Enabled = true;
				lblAssignTempNotify.Enabled = true;
			}
			else {
				txtUpdateAlias.Enabled = false;
				txtInsertAlias.Enabled = false;
				txtDeleteAlias.Enabled = false;
				chkAssignTempNotify.Enabled = false;

				//disable all the controls
				txtUpdateAlias.BackColor = System.Drawing.Color.LightGray;
				txtInsertAlias.BackColor = System.Drawing.Color.LightGray;
				txtDeleteAlias.BackColor = System.Drawing.Color.LightGray;
				lblUpdateAlias.Enabled = false;
				lblInsertAlias.Enabled = false;
				lblDeleteAlias.Enabled = false;
				lblAssignTempNotify.Enabled = false;
			}
		}

		//------ User Field Management Section ---------


		//---------------------------------------------------------
		//ddlUserFieldTables_SelectedIndexChanged
		//
		//Description:
		//			Binds user fields when table is updated.
		//Parameters: 
		//          Object - sender
		//          EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void ddlUserFieldTables_SelectedIndexChanged(object sender, EventArgs e) {
			//fill datagrid depending on component table selected
			if (ddlUserFieldTables.SelectedValue != "") {
				BindUserFields();
			}
			else {
				//clear the userfields grid
				userfields_dg.DataBind();
			}
			lblDBUpdateStatus.Visible = false;
			errorBox.Visible = false;
		}

		//---------------------------------------------------------
		//btnUserFieldSave_Click
		//
		//Description:
		//			Updates the database with the user fields.
		//Parameters: 
		//          Object - sender	- sender
		//          EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void btnUserFieldSave_Click(object sender, EventArgs e) {

			this.Validate();

			if (IsValid) {
				//make sure there are no duplicates in the display name column
				bool isDuplicate = false;

				TextBox nameBox = new TextBox();
				TextBox otherNameBox = new TextBox();
				int duplicate;
				// The display names are compared pairwise, counting each row against itself. A
				// count above 1 means that some other row has the same text. The comparison is
				// exact and case-sensitive, and two empty names count as duplicates. This is O(n²)
				// in the number of rows.
				for (int i = 0; i < userfields_dg.Items.Count; i++) {
					nameBox = userfields_dg.Items[i].Cells[2].FindControl("txtDisplayName") as TextBox;
					duplicate = 0;
					for (int ii = 0; ii < userfields_dg.Items.Count; ii++) {
						otherNameBox = userfields_dg.Items[ii].Cells[2].FindControl("txtDisplayName") as TextBox;
						if (nameBox.Text == otherNameBox.Text)
							duplicate++;
					}
					if (duplicate > 1) {
						isDuplicate = true;
						break;
					}
				}

				if (isDuplicate) {
					errorBox.Text = "Duplicate Display Names detected, database not updated." +
					"<br /><br />";
					errorBox.Visible = true;
					lblDBUpdateStatus.Visible = false;
					return;
				}

				//write values into database
				foreach (DataGridItem item in userfields_dg.Items) {
					Label lblColumnID = item.Cells[0].FindControl("lblColumnID") as Label;
					CheckBox chkIsShown = item.Cells[1].FindControl("chkIsShown") as CheckBox;
					TextBox txtDisplayName = item.Cells[2].FindControl("txtDisplayName") as TextBox;
					DropDownList typeDropDownList = item.Cells[3].FindControl("typeDropDownList") as DropDownList;

					// Choose the correct datafield table
					DataFieldList cfl =  new DataFieldList();
					// The grid rows belong to the table that is currently selected. The table is
					// resolved in the same order as in BindUserFields, which is manufacturer, then
					// per-part manufacturer, then component table by id, so that the row ids match
					// the fields.
					if ((Global.Configuration.ManufacturerTable != null) && 
							ddlUserFieldTables.SelectedValue.Equals(Global.Configuration.ManufacturerTable.TableName)) {
						cfl = Global.Configuration.ManufacturerTable.Fields;
					}
					else if ((Global.Configuration.ComponentManufacturerPartTable != null) && 
						ddlUserFieldTables.SelectedValue.Equals(Global.Configuration.ComponentManufacturerPartTable.TableName)) {
						cfl = Global.Configuration.ComponentManufacturerPartTable.Fields;
					}
					else {
                        cfl = Global.Configuration.ComponentTables[ddlUserFieldTables.SelectedValue].fields;
					}

					for (int i= 0; i<cfl.Count; i++) {
						// The field is matched by column id. A row whose id is not found is
						// skipped without notice.
						if (cfl[i].id == lblColumnID.Text) {
							cfl[i].isShown = chkIsShown.Checked;
							// Searchability always follows the shown flag, so a field that is
							// hidden here also stops being searchable.
							cfl[i].isSearchable = chkIsShown.Checked;
							cfl[i].name = txtDisplayName.Text;
							cfl[i].isLink = typeDropDownList.SelectedValue.Equals("link");
							break;
						}
					}
					
				}

				// The configuration is saved once, after all rows have been applied.
				Global.Configuration.SaveToDatabase();

				lblDBUpdateStatus.Visible = true;
				errorBox.Visible = false;
			}

		}

		//---------------------------------------------------------
		//btnUserFieldCancel_Click
		//
		//Description:
		//			Resets the user fields page with default values.
		//Parameters: 
		//          Object - sender
		//          EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void btnUserFieldCancel_Click(object sender, EventArgs e) {

			//Bind the user fields again to reset everything
			BindUserFields();
			lblDBUpdateStatus.Visible = false;
			errorBox.Visible = false;
        }

		//---------------------------------------------------------
		//BindUserFields
		//
		//Description:
		//			Fills the page with configuration values.
		//Parameters: 
		//          None
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void BindUserFields() {

			// Get the specified config data
			// Bind to appropriate table
			DataFieldList cfl = new DataFieldList();

			//source for this datatable
			DataTable dt = new DataTable();
			dt.Columns.Add("ColumnID", System.Type.GetType("System.String"));
			dt.Columns.Add("DisplayName", System.Type.GetType("System.String"));
			dt.Columns.Add("IsShown", System.Type.GetType("System.Boolean"));
			dt.Columns.Add("IsLink", System.Type.GetType("System.String"));

			// Choose the correct datafield table
			if ((Global.Configuration.ManufacturerTable != null) && 
					ddlUserFieldTables.SelectedValue.Equals(Global.Configuration.ManufacturerTable.TableName)) {
				cfl = Global.Configuration.ManufacturerTable.Fields;
			}
			else if ((Global.Configuration.ComponentManufacturerPartTable != null) && 
						ddlUserFieldTables.SelectedValue.Equals(Global.Configuration.ComponentManufacturerPartTable.TableName)) {
				cfl = Global.Configuration.ComponentManufacturerPartTable.Fields;
			}
			else {
                cfl = Global.Configuration.ComponentTables[ddlUserFieldTables.SelectedValue].fields;
			}

			// Only display userEditableFields
			cfl = cfl.GetUserEditableFields();

			for (int i=0; i<cfl.Count; i++) {
				DataRow row = dt.NewRow();
				row["ColumnID"] = cfl[i].id;
				row["DisplayName"] = cfl[i].name;
				row["IsShown"] = cfl[i].isShown;
				// "link" and "text" must match the values in typeDropDownList. The save handler
				// treats only "link" as a link.
				row["IsLink"] = (cfl[i].isLink ? "link" : "text");
				dt.Rows.Add(row);
			}

			userfields_dg.DataSource = dt;
            userfields_dg.DataBind();
        }

        //	---------------------------------------------------------
		//	updatePNConfig_Click
		//
		//	Description:
		//			Saves the config from the controls to correct
		//          database values.
		//	Parameters: 
		//			object - sender
		//			EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void updatePNConfig_Click(object sender, EventArgs e) {

			// TrimStart removes leading white space. A prefix that is blank after trimming keeps
			// the current prefix, so the prefix cannot be cleared from this page.
			string newPartNumberPrefix = pnPrefixTextBox.Text.TrimStart();
			if (newPartNumberPrefix == string.Empty)
				newPartNumberPrefix = Global.Configuration.PartNumberPrefix;


			int newPartNumberWidth;
			// Text that does not parse as an int keeps the current width. A parsed value is
			// written as it is, with no range check, so zero or a negative width is stored.
			if (!int.TryParse(pnWidthTextBox.Text, out newPartNumberWidth))
				newPartNumberWidth = Global.Configuration.PartNumberWidth;

			// Update the database to write incremental data
			Global.dbAdapter.SetProperty(CIPConfiguration.INCREMENTAL_PN_ENABLED_PROPERTY, pnEnabledCheckBox.Checked.ToString());
			Global.dbAdapter.SetProperty(CIPConfiguration.INCREMENTAL_PN_PREFIX_PROPERTY, newPartNumberPrefix);
			Global.dbAdapter.SetProperty(CIPConfiguration.INCREMENTAL_PN_WIDTH_PROPERTY, newPartNumberWidth.ToString());
			// Unload follows the writes so that the cached configuration picks up the new values
			// on its next read.
			CIPConfiguration.Unload();
		}

		//	---------------------------------------------------------
		//	cancelPNConfig_Click
		//
		//	Description:
		//			Resets the controls to default configuration values.
		//	Parameters: 
		//			object - sender
		//			EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void cancelPNConfig_Click(object sender, EventArgs e) {
			// Reset the controls back to the previous values
			pnPrefixTextBox.Text = Global.Configuration.PartNumberPrefix;
			pnWidthTextBox.Text = Global.Configuration.PartNumberWidth.ToString();
		}

		//	---------------------------------------------------------
		//	pnEnabledCheckBox_CheckedChanged
		//
		//	Description:
		//			Handles the check changed event of the incremental
		//          part number checkbox.
		//	Parameters: 
		//			object - sender
		//			EventArgs - e
        //Returns:
        //          None
		//--------------------------------------------------------- 
		protected void pnEnabledCheckBox_CheckedChanged(object sender, EventArgs e) {
		}


		protected void pnSortOrderButton_Click(object sender, EventArgs e) {
			string newDirection = pnSortOrderDropDownList.SelectedItem.Value;

			// Enum.Parse is case-insensitive here. A value that is not a SortDirection name
			// throws, so the dropdown values must match the enum names.
			Global.Configuration.PNSortDirection =
				(SortDirection)Enum.Parse(typeof(SortDirection), newDirection, true);

			// Update the database to write incremental data
			Global.dbAdapter.SetProperty(CIPConfiguration.PN_SORT_DIRECTION_PROPERTY, Global.Configuration.PNSortDirection.ToString());
		}

		protected void importExportSeparatorButton_Click(object sender, EventArgs e) {
			//write the new separator to the configuration
			string newSeparator = importExportSeparatorDropDownList.SelectedItem.Value;

			// Set in memory and persisted together, so the running configuration matches the
			// database without reloading.
			Global.Configuration.ImportExportSeparator = newSeparator;

			Global.dbAdapter.SetProperty(CIPConfiguration.IMPORT_EXPORT_SEPARATOR_PROPERTY, Global.Configuration.ImportExportSeparator);

		}

		/// <summary>
		/// Get collection of fields available for building the manufacturer part status
		/// </summary>
		protected ListItemCollection GetStatusFields() {

            DataFieldList componentFields = new DataFieldList();
            DataFieldList mfrFields = new DataFieldList();
            List<DataField> fields;


			//add manufacturer fields
			if (Global.Configuration.ManufacturerTable != null) {
				foreach (DataField df in Global.Configuration.ManufacturerTable.Fields) {
					if (df.isSearchable && (!mfrFields.HasField(df))) {
						mfrFields.Add(df);
					}
				}
			}

			//add component manufacturer fields
			if (
				(Global.Configuration.ComponentManufacturerPartTable != null) && 
				(Global.Configuration.ComponentManufacturerPartTable.Fields != null)
				) {

				foreach (DataField df in Global.Configuration.ComponentManufacturerPartTable.Fields) {
					if (df.isSearchable && (!componentFields.HasField(df))) {
						componentFields.Add(df);
					}
				}
			}

			//add all searchable fields to list
			ListItemCollection lic = new ListItemCollection();

			//component manufacturer fields first
			if (
				(Global.Configuration.ComponentManufacturerPartTable != null) && 
				(Global.Configuration.ComponentManufacturerPartTable.Fields != null) && 
                (componentFields.Count > 0)
				) {

                    // The fields are copied and sorted with DataField's own ordering before they
                    // are listed. The per-part group comes first and is left out when it has no
                    // searchable fields.
                    fields = new List<DataField>(componentFields);
                    fields.Sort();

					// The separator rows get an empty value, the same as the blank first row of
					// the dropdown. The save handler rejects them by text.
					lic.Add(new ListItem(COMP_MFR_SEPERATOR, ""));
					foreach (DataField df in fields) {
						// The value format "type|id|name" is parsed back by
						// mfrStatusFieldDropDownList's save handler, and "CM" must match a case
						// there.
						lic.Add(new ListItem(df.name, "CM" + "|" + df.id + "|" + df.name));
					}
			}

			//manufacturer fields next
			lic.Add(new ListItem(MFR_SEPERATOR, ""));
            fields = new List<DataField>(mfrFields);
            fields.Sort();
			foreach (DataField df in fields) {
				lic.Add(new ListItem(df.name, "M" + "|" + df.id + "|" + df.name));
			}

			mfrFields.Clear();
			fields.Clear();

			return lic;
		}

		/// <summary>
		/// Setup the manufacturer part status configuration controls
		/// </summary>
		protected void SetupManufacturerPartStatus() {
			//first, setup enabled checkbox
			SetMfrStatusEnabled(Global.Configuration.ManufacturerPartStatusEnabled);

			//setup field dropdown
			mfrStatusFieldDropDownList.Items.Clear();
			// The blank first item lets "no field" be shown as selected. The save handler rejects
			// it.
			mfrStatusFieldDropDownList.Items.Add(new ListItem("", ""));

			ListItemCollection lic = GetStatusFields();
			foreach (ListItem li in lic) {
				mfrStatusFieldDropDownList.Items.Add(li);
			}

			//set the selected item, by the same "type|id|name" value that GetStatusFields gives it
			SearchField statusField = Global.Configuration.ManufacturerPartStatusField;
			string statusValue = (statusField.Type == SearchFieldType.ComponentManufacturer ? "CM" : "M") + "|" + statusField.ID + "|" + statusField.Name;
			if (mfrStatusFieldDropDownList.Items.FindByValue(statusValue) != null) {
				mfrStatusFieldDropDownList.SelectedValue = statusValue;
			}

			//setup status lists
			mfrRedStatusListBox.Items.Clear();
			mfrGreenStatusListBox.Items.Clear();
			mfrBlueStatusListBox.Items.Clear();
			mfrYellowStatusListBox.Items.Clear();

			// Each stored value goes into the list box for its colour. Any enum value other than
			// the four handled here is not shown.
			foreach (KeyValuePair<string, ManufacturerPartStatus> kvp in Global.Configuration.ManufacturerPartStatusValues) {
				switch (kvp.Value) {
					case ManufacturerPartStatus.Red:
						mfrRedStatusListBox.Items.Add(kvp.Key);
						break;
					case ManufacturerPartStatus.Green:
						mfrGreenStatusListBox.Items.Add(kvp.Key);
						break;
					case ManufacturerPartStatus.Blue:
						mfrBlueStatusListBox.Items.Add(kvp.Key);
						break;
					case ManufacturerPartStatus.Yellow:
						mfrYellowStatusListBox.Items.Add(kvp.Key);
						break;
				}
			}
		}

		protected void SetMfrStatusEnabled(bool isEnabled) {
			//set the checkbox checked state
			mfrStatusEnableCheckBox.Checked = isEnabled;

			//toggle disabled|enabled
			mfrStatusFieldDropDownList.Enabled = isEnabled;
			mfrRedStatusListBox.Enabled = isEnabled;
			mfrRedStatusRemoveButton.Enabled = isEnabled;
			mfrRedStatusTextBox.Enabled = isEnabled;
			mfrRedStatusAddButton.Enabled = isEnabled;
			mfrGreenStatusListBox.Enabled = isEnabled;
			mfrGreenStatusRemoveButton.Enabled = isEnabled;
			mfrGreenStatusTextBox.Enabled = isEnabled;
			mfrGreenStatusAddButton.Enabled = isEnabled;
			mfrBlueStatusListBox.Enabled = isEnabled;
			mfrBlueStatusRemoveButton.Enabled = isEnabled;
			mfrBlueStatusTextBox.Enabled = isEnabled;
			mfrBlueStatusAddButton.Enabled = isEnabled;
			mfrYellowStatusListBox.Enabled = isEnabled;
			mfrYellowStatusRemoveButton.Enabled = isEnabled;
			mfrYellowStatusTextBox.Enabled = isEnabled;
			mfrYellowStatusAddButton.Enabled = isEnabled;
		}

		protected void mfrStatusEnableCheckBox_CheckedChanged(object sender, EventArgs e) {
			SetMfrStatusEnabled(mfrStatusEnableCheckBox.Checked);
		}

		protected void mfrRedStatusAddButton_Click(object sender, EventArgs e) {
			if (!string.IsNullOrEmpty(mfrRedStatusTextBox.Text.Trim())) {
				//first, remove the value from all lists
				RemoveFromAllStatuses(mfrRedStatusTextBox.Text.Trim().ToLower());

				//next, add it to the red list
				mfrRedStatusListBox.Items.Add(new ListItem(mfrRedStatusTextBox.Text.Trim().ToLower()));

				//clear the textboxes
				ClearStatusAddTextBoxes();
			}
		}

		protected void mfrGreenStatusAddButton_Click(object sender, EventArgs e) {
			if (!string.IsNullOrEmpty(mfrGreenStatusTextBox.Text.Trim())) {
				//first, remove the value from all lists
				RemoveFromAllStatuses(mfrGreenStatusTextBox.Text.Trim().ToLower());

				//next, add it to the green list
				mfrGreenStatusListBox.Items.Add(new ListItem(mfrGreenStatusTextBox.Text.Trim().ToLower()));

				//clear the textboxes
				ClearStatusAddTextBoxes();
			}
		}

		protected void mfrBlueStatusAddButton_Click(object sender, EventArgs e) {
			if (!string.IsNullOrEmpty(mfrBlueStatusTextBox.Text.Trim())) {
				//first, remove the value from all lists
				RemoveFromAllStatuses(mfrBlueStatusTextBox.Text.Trim().ToLower());

				//next, add it to the blue list
				mfrBlueStatusListBox.Items.Add(new ListItem(mfrBlueStatusTextBox.Text.Trim().ToLower()));

				//clear the textboxes
				ClearStatusAddTextBoxes();
			}
		}

		protected void mfrYellowStatusAddButton_Click(object sender, EventArgs e) {
			if (!string.IsNullOrEmpty(mfrYellowStatusTextBox.Text.Trim())) {
				//first, remove the value from all lists
				RemoveFromAllStatuses(mfrYellowStatusTextBox.Text.Trim().ToLower());

				//next, add it to the yellow list
				mfrYellowStatusListBox.Items.Add(new ListItem(mfrYellowStatusTextBox.Text.Trim().ToLower()));

				//clear the textboxes
				ClearStatusAddTextBoxes();
			}
		}

		protected void mfrRedStatusRemoveButton_Click(object sender, EventArgs e) {
			//remove the selected item
			if (mfrRedStatusListBox.SelectedIndex != -1) {
				mfrRedStatusListBox.Items.RemoveAt(mfrRedStatusListBox.SelectedIndex);
			}
		}

		protected void mfrGreenStatusRemoveButton_Click(object sender, EventArgs e) {
			//remove the selected item
			if (mfrGreenStatusListBox.SelectedIndex != -1) {
				mfrGreenStatusListBox.Items.RemoveAt(mfrGreenStatusListBox.SelectedIndex);
			}
		}

		protected void mfrBlueStatusRemoveButton_Click(object sender, EventArgs e) {
			//remove the selected item
			if (mfrBlueStatusListBox.SelectedIndex != -1) {
				mfrBlueStatusListBox.Items.RemoveAt(mfrBlueStatusListBox.SelectedIndex);
			}
		}

		protected void mfrYellowStatusRemoveButton_Click(object sender, EventArgs e) {
			//remove the selected item
			if (mfrYellowStatusListBox.SelectedIndex != -1) {
				mfrYellowStatusListBox.Items.RemoveAt(mfrYellowStatusListBox.SelectedIndex);
			}
		}

		protected void RemoveFromAllStatuses(string value) {
			//remove from red
			if (mfrRedStatusListBox.Items.FindByText(value) != null) {
				mfrRedStatusListBox.Items.Remove(mfrRedStatusListBox.Items.FindByText(value));
			}

			//remove from green
			if (mfrGreenStatusListBox.Items.FindByText(value) != null) {
				mfrGreenStatusListBox.Items.Remove(mfrGreenStatusListBox.Items.FindByText(value));
			}

			//remove from blue
			if (mfrBlueStatusListBox.Items.FindByText(value) != null) {
				mfrBlueStatusListBox.Items.Remove(mfrBlueStatusListBox.Items.FindByText(value));
			}

			//remove from yellow
			if (mfrYellowStatusListBox.Items.FindByText(value) != null) {
				mfrYellowStatusListBox.Items.Remove(mfrYellowStatusListBox.Items.FindByText(value));
			}
		}

		protected void ClearStatusAddTextBoxes() {
			mfrRedStatusTextBox.Text = "";
			mfrGreenStatusTextBox.Text = "";
			mfrBlueStatusTextBox.Text = "";
			mfrYellowStatusTextBox.Text = "";
		}

		protected void mfrStatusSaveButton_Click(object sender, EventArgs e) {
			//write all the data to the database
			string fieldName = "";
			string id = "";
            SearchFieldType searchType = SearchFieldType.Component;
			SearchField sf = new SearchField();
			SerializableDictionary<string, ManufacturerPartStatus> statusValues = new SerializableDictionary<string, ManufacturerPartStatus>();

			//set the message label
			mfrStatusErrorLabel.Text = "";

			if (mfrStatusEnableCheckBox.Checked == true) {
				//make sure a dropdown choice has been made
				fieldName = mfrStatusFieldDropDownList.SelectedItem.Text;

				//make sure it's not a seperator; if it is a seperator, error out
				if ((fieldName != MFR_SEPERATOR) && (fieldName != COMP_MFR_SEPERATOR) && (string.IsNullOrEmpty(fieldName) == false)) {
					//write all diff statuses to local memory
					foreach (ListItem li in mfrRedStatusListBox.Items) {
						statusValues[li.Value.ToLower()] = ManufacturerPartStatus.Red;
					}

					foreach (ListItem li in mfrGreenStatusListBox.Items) {
						statusValues[li.Value.ToLower()] = ManufacturerPartStatus.Green;
					}

					foreach (ListItem li in mfrBlueStatusListBox.Items) {
						statusValues[li.Value.ToLower()] = ManufacturerPartStatus.Blue;
					}

					foreach (ListItem li in mfrYellowStatusListBox.Items) {
                        statusValues[li.Value.ToLower()] = ManufacturerPartStatus.Yellow;
					}

					//now, parse the selected mfr status field and save the data
					string selectedMfrField = mfrStatusFieldDropDownList.SelectedItem.Value;
					// The value is built by GetStatusFields as "prefix|id|name". Splitting on '|'
					// gives exactly 3 parts only when neither id nor name contains '|'. For
					// "CM|12|Status" this gives searchType ComponentManufacturer, id "12", name
					// "Status". Otherwise sf keeps its default constructed value.
					string[] parsedMfrField = selectedMfrField.Split("|".ToCharArray());
					if (parsedMfrField.Length == 3) {
						switch (parsedMfrField[0]) {
							case "C":
								searchType = SearchFieldType.Component;
								break;
							case "CM":
								searchType = SearchFieldType.ComponentManufacturer;
								break;
							case "M":
								searchType = SearchFieldType.Manufacturer;
								break;
						}
						id = parsedMfrField[1];
						fieldName = parsedMfrField[2];
						sf = new SearchField(id, fieldName, searchType);
					}

					//save to database
					Global.dbAdapter.SetProperty(CIPConfiguration.MANUFACTURER_PART_STATUS_ENABLED_PROPERTY	, true.ToString());
					Global.dbAdapter.SetProperty(CIPConfiguration.MANUFACTURER_PART_STATUS_FIELD_PROPERTY		, XMLSerializationUtility.Serialize(sf));
					Global.dbAdapter.SetProperty(CIPConfiguration.MANUFACTURER_PART_STATUS_VALUES_PROPERTY		, XMLSerializationUtility.Serialize(statusValues));
					// CIPConfiguration.Unload runs after the properties are written so that the
					// next read of Global.Configuration reloads them. SetupManufacturerPartStatus
					// below then redraws the controls from the reloaded values.
					CIPConfiguration.Unload();

					SetupManufacturerPartStatus();

					mfrStatusErrorLabel.Text = "Saved.";
				}
				else {
					//display error that they need to choose a value
					mfrStatusErrorLabel.Text = "Please select a field to match against.";
				}
			}
			else {
                // Disabling writes only the enabled flag. The stored field and status values stay
                // as they were and come back when the feature is re-enabled.
                Global.dbAdapter.SetProperty(CIPConfiguration.MANUFACTURER_PART_STATUS_ENABLED_PROPERTY, false.ToString());
				CIPConfiguration.Unload();

				SetupManufacturerPartStatus();

				mfrStatusErrorLabel.Text = "Saved.";
			}
		}

		protected void mfrStatusCancelButton_Click(object sender, EventArgs e) {
			SetupManufacturerPartStatus();
		}
	}
}
