/*
 * Serves the rule administration page. Here a user with the Admin_Rules permission lists, creates,
 * edits and deletes build rules, each saved as a table, a target field, a block delimiter and an
 * XML string of ordered value, if and switch blocks. The block editor is plain HTML built in
 * strings and placed in literals. Each generated button and field carries its block and case index
 * in its name, so Page_Load reads the clicked command from the posted form keys, and the Recover
 * methods read block values back by those names. On the first render of an edit, the blocks come
 * from the stored XML or a blank template; on later postbacks they are rebuilt from the posted
 * fields, and Add, Remove and case commands are applied while rebuilding. Saving turns the posted
 * fields into XML through the BuildXmlFrom methods and hands it to Global.dbAdapter.
 */
namespace SYDALIX.CIP
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.SqlClient;

	using System.Configuration;
	using System.Xml;
	using System.IO;
	using System.Web;
	using System.Web.Security;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;

	/// <summary>
	///		Summary description for AdminRules.
	/// </summary>
	public class AdminRules : System.Web.UI.Page
	{
		/// <summary>
		/// Upper bound on blocks per rule. At this count the Add Block button is rendered disabled,
		/// so the browser does not post cmdAction_Add.
		/// </summary>
		private const int MAX_BLOCKS = 50;
		private const string DEFAULT_BLOCK_DELIMITER = "";

		/// <summary>
		/// Set only by SetupPermissions, which Page_Load calls before reading it. A false value
		/// sends the user away before any rule is loaded or changed.
		/// </summary>
		private bool isRuleAdmin;
		
		/// <summary>
		/// Reloaded from storage on every request and again after a delete or save, so ID lookups
		/// and the repeater reflect the latest change.
		/// </summary>
		protected			BuildRuleList				m_brlBuildRules = null;
		/// <summary>
		/// Index of the block whose Add Case or Remove Case button was clicked, or -1 when the post
		/// carried no block command. RecoverBlocks passes the command only to the block with this
		/// index.
		/// </summary>
		protected			int							m_iBlockCommandID;
		/// <summary>
		/// Command text taken from the button name after the block index, for example "Add" or
		/// "Delete". It is used only when m_iBlockCommandID is not -1.
		/// </summary>
		protected			string						m_strBlockCommandText;
		/// <summary>
		/// Sorted searchable fields of the selected table plus a "Table" entry. FillFields builds
		/// it lazily, once per page instance, together with m_licRuleAllowedFields.
		/// </summary>
		protected			ListItemCollection			m_licFields = null;
		/// <summary>
		/// Sorted fields of the selected table that allow rules. It feeds the dropdown that picks
		/// the rule's own target field.
		/// </summary>
		protected			ListItemCollection			m_licRuleAllowedFields = null;
		/// <summary>
		/// Built once per page instance by BuildComparatorDropDown and reused for every condition
		/// dropdown drawn in that request.
		/// </summary>
		protected			ListItemCollection			m_licComparators = null;
		/// <summary>
		/// The rule's target field, read from the posted ddlRuleField or taken from the stored rule
		/// on edit. It is saved with the rule and excluded from the source and value dropdowns, so
		/// a block cannot point back to the field it produces.
		/// </summary>
		protected			string						ruleField;
		
		#region HTML Controls

			#region View Form

				#region Labls And Text
				
				protected System.Web.UI.WebControls.Literal litRuleID;
				/// <summary>
				/// Holds the ID of the rule being edited, or -1 for a new rule. A value above zero
				/// makes Update call UpdateBuildRule instead of CreateBuildRule.
				/// </summary>
				protected System.Web.UI.WebControls.TextBox txtRuleID;
				/// <summary>
				/// Block count carried between postbacks. BuildXMLFromBlocks and RecoverBlocks read
				/// exactly this many ddlBlock_N_Type fields, so it must match the number of blocks
				/// rendered.
				/// </summary>
				protected System.Web.UI.WebControls.TextBox txtNumBlocks;
				/// <summary>
				/// Receives hand-built ddlRuleField select markup rather than a server control, so
				/// its choice comes back only through the raw form post.
				/// </summary>
				protected System.Web.UI.WebControls.Literal litRuleField;
				/// <summary>
				/// Receives the block editor markup from BuildNewRule, BuildBlocksFromXML or
				/// RecoverBlocks.
				/// </summary>
				protected System.Web.UI.WebControls.Literal litRuleDetails;
				#endregion

				#region Buttons and DropDowns

				protected System.Web.UI.WebControls.Button cmdCancel;
				protected System.Web.UI.WebControls.Button cmdUpdate;
				protected System.Web.UI.WebControls.DropDownList ddlRuleTable;
				protected System.Web.UI.WebControls.DropDownList ddlBlockDelim;
				#endregion

				#region HTML Tables
				
				protected System.Web.UI.HtmlControls.HtmlTable Table1;
				#endregion

				#region Repeaters
		
				protected System.Web.UI.WebControls.Repeater rBuildRules;
				#endregion

			#endregion

		#endregion
		
		/// <summary>
		/// Style for the rule details area, kept in ViewState. Page_Load resets it to hidden on
		/// every request and clears it only while a rule is being edited.
		/// </summary>
		public string RuleDetailsStyle
		{
			get
			{
				if (ViewState["RuleDetailsStyle"] == null)
				{
					return "display:none;";
				}
				else
				{
					return (string)ViewState["RuleDetailsStyle"];
				}
			}
			set
			{
				ViewState["RuleDetailsStyle"] = value;
			}
		}

		/// <summary>
		/// ViewState flag that keeps the editor open across postbacks; it defaults to false when
		/// never set.
		/// </summary>
		public bool EditingRule
		{
			get
			{
				if (ViewState["EditingRule"] == null)
				{
					return false;
				}
				else
				{
					return (bool)ViewState["EditingRule"];
				}
			}
			set
			{
				ViewState["EditingRule"] = value;
				// Clearing the flag also resets the ID box to -1 and the table choice to the first
				// entry. A later save therefore starts from a new-rule state and does not
				// overwrite the last edited rule.
				if (!value)
				{
					txtRuleID.Text = "-1";
					ddlRuleTable.SelectedIndex = 0;
				}				
			}
		}

		/// <summary>
		/// Marks the first render of an editor session. That render must come from the stored XML
		/// or the blank template, because the posted block fields still belong to the previous
		/// screen. Page_Load clears the flag right after that render.
		/// </summary>
		public bool FirstEdit
		{
			get
			{
				if (ViewState["FirstEdit"] == null)
				{
					return false;
				}
				else
				{
					return (bool)ViewState["FirstEdit"];
				}
			}
			set
			{
				ViewState["FirstEdit"] = value;
			}
		}



		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Permissions must be loaded before the check. Response.Redirect with true ends the
			// request, so nothing below runs for a user without Admin_Rules.
			SetupPermissions();

			if(!isRuleAdmin)
			{
				Response.Redirect("Search.aspx", true);
			}

			// Marks the admin tab in the outer master page and the rules tab inside its content
			// area as current. A control that cannot be found is skipped and simply not
			// highlighted.
			HtmlTableCell adminTab = (HtmlTableCell)Master.Master.FindControl("admin_tab");			
			if(adminTab != null)
			{
				adminTab.Attributes["class"] = "current last";
			}

			ContentPlaceHolder contentHolder = (ContentPlaceHolder)Master.Master.FindControl("ContentPlaceHolder1");
			HtmlTableCell rulesTab;			
			if(contentHolder != null)
			{
				rulesTab = (HtmlTableCell)contentHolder.FindControl("admin_rules_tab");
				if(rulesTab != null)
				{
					rulesTab.Attributes["class"] = "current";
				}
			}

			// Filled only on the first request. Postbacks rely on the lists keeping their items,
			// and refilling would append every table a second time.
			if (!IsPostBack)
			{
				FillTableList(ddlRuleTable, Global.Configuration.ComponentTables, true);
				FillDelimiterList(ddlBlockDelim);
			}
			
			RuleDetailsStyle = "display:none;";

			cmdUpdate.Text = "Update";

			// Rules are loaded and bound before the command scan, because the edit branch looks up
			// a rule by ID in m_brlBuildRules.
			LoadAllRules();
			BuildRuleDataTable(rBuildRules);
			
			// Posted value of the hand-built target-field dropdown, or empty when the previous
			// screen had none. The edit and new branches below replace it.
			ruleField = GetParam("ddlRuleField");
			m_iBlockCommandID = -1;
		
			// Each submit button carries its command in its name, and a browser posts only the
			// clicked submit button, so a matching key identifies the action. Arguments follow
			// underscores, as in cmdEdit_12 or cmdAction_Block_2_Add. Autopostbacks from the
			// generated dropdowns and checkboxes post no button name, so none of these branches
			// run for them and only the redraw below happens.
			string[] formKeys = Request.Form.AllKeys;
			for(int i = 0; i <= formKeys.GetUpperBound(0); i++)
			{
				if(formKeys[i].StartsWith("cmdEdit_"))
				{
					string[] ctrlNames = formKeys[i].Split("_".ToCharArray());

					// Example: the key "cmdEdit_12" splits into "cmdEdit" and "12", giving rule
					// 12.
					long recordid = Convert.ToInt32(ctrlNames[1]);

					EditingRule = true;
					litRuleID.Text = "Editing Rule: " + Convert.ToString(recordid);
					txtRuleID.Text = Convert.ToString(recordid);
					BuildRule rule = this.m_brlBuildRules.GetRuleByID(recordid);
					
					// A rule with no table maps to the first table entry. A non-empty stored table
					// must match one of the listed ids, or the SelectedValue setter throws.
					if(rule.Table.Length != 0)
					{
						ddlRuleTable.SelectedValue = rule.Table;
					}
					else
					{
						ddlRuleTable.SelectedIndex = 0;
					}

					ruleField = rule.Field;
					// The table must be selected before this call. BuildFieldDropDown fills the
					// cached field lists from ddlRuleTable's current selection, and the lists are
					// not rebuilt later in the request.
					litRuleField.Text = BuildFieldDropDown("ddlRuleField", rule.Field, false, true, "", true);
					// The stored delimiter must equal one of the values added by
					// FillDelimiterList, or the setter throws.
					ddlBlockDelim.SelectedValue = rule.BlockDelimiter;
					// Makes the code after the loop draw the stored XML instead of the stale
					// posted block fields.
					FirstEdit = true;
				}
				else if(formKeys[i].StartsWith("cmdDelete_"))
				{					
					string[] ctrlNames = formKeys[i].Split("_".ToCharArray());

					int ruleID = Convert.ToInt32(ctrlNames[1]);
					// The rule list is reloaded and rebound afterwards so the repeater drops the
					// deleted rule. Closing the editor also resets the ID box to -1.
					Global.dbAdapter.DeleteBuildRule(ruleID);

					LoadAllRules();
					BuildRuleDataTable(rBuildRules);

					EditingRule = false;
				}
				else if(formKeys[i].StartsWith("cmdNew"))
				{
					// A new session uses ID -1, which selects the create path on save. The empty
					// ruleField leaves the target dropdown unselected, and a count of one matches
					// the single block that BuildNewRule draws.
					EditingRule = true;
					FirstEdit = true;
					ddlRuleTable.SelectedIndex = 0;
					litRuleID.Text = "New Rule";
					txtRuleID.Text = "-1";
					ruleField = "";
					litRuleField.Text = BuildFieldDropDown("ddlRuleField", ruleField, false, true, "", true);
					ddlBlockDelim.SelectedValue = "";
					txtNumBlocks.Text = "1";
				}
				else if(formKeys[i].StartsWith(cmdCancel.UniqueID))
				{
					EditingRule = false;
				}
				else if(formKeys[i].StartsWith(cmdUpdate.UniqueID))
				{
					// IDs above zero update the stored rule; -1 creates one. The rule XML is
					// rebuilt from the fields posted with this click, so edits made since the last
					// redraw are included.
					int ruleID = Convert.ToInt32(txtRuleID.Text);

					string buildTable = ddlRuleTable.SelectedValue;
					string field = ruleField;
					string rule = BuildXMLFromBlocks();
					string blockDelim = ddlBlockDelim.SelectedValue;

					if(ruleID > 0)
					{
						Global.dbAdapter.UpdateBuildRule(ruleID, buildTable, field, rule, blockDelim);
					}
					else
					{
						Global.dbAdapter.CreateBuildRule(buildTable, field, rule, blockDelim);
					}
					
					LoadAllRules();
					BuildRuleDataTable(rBuildRules);

					EditingRule = false;
				}
				else if(formKeys[i].StartsWith("cmdAction_"))
				{
					// Example: "cmdAction_Block_2_Add" splits into cmdAction, Block, 2 and Add.
					// The second part picks the case, the third is the block index, and the rest
					// is the command. Plain cmdAction_Add and cmdAction_Delete only change the
					// count. RecoverBlocks then draws an empty value block at the new last index,
					// or ignores the posted fields of the removed last block.
					string[] ctrlNames = formKeys[i].Split("_".ToCharArray());
					switch(ctrlNames[1].ToLower())
					{
						case "add":
							//this is simple, we just bump the block, variable up by 1
							txtNumBlocks.Text = Convert.ToString(Convert.ToInt32(txtNumBlocks.Text) + 1);
							break;
						case "delete":
							//We just bump the block, variable down by 1
							txtNumBlocks.Text = Convert.ToString(Convert.ToInt32(txtNumBlocks.Text) - 1);
							break;
						case "block":
							//The commands here are tricky, we have to asign them to variable and handle them once we rebuild
							//all of the blocks by type
							m_iBlockCommandID = Convert.ToInt16(ctrlNames[2]);
							// Rejoining with underscores keeps a command that itself contains
							// underscores intact. With nothing after the index, Join returns an
							// empty string, which RecoverSwitchBlock treats as no command.
							m_strBlockCommandText = String.Join("_", ctrlNames, 3, ctrlNames.Length - 3);
							break;
						default:
							break;
					}
				}
			}

			// Picks the source for the editor. The first render of a new rule uses the blank
			// template, and the first render of an existing rule parses its stored XML. Every
			// later postback rebuilds from the posted fields plus any pending block command.
			if(EditingRule)
			{
				//if this is the first time we're editing the rule, then build the field dropdown
				if(litRuleField.Text.Length <= 0)
				{					
					// Skipped when the literal already holds markup, for example from the edit or
					// new branch above, so the dropdown is not emitted twice.
					litRuleField.Text += BuildFieldDropDown("ddlRuleField", ruleField, false, true, "", true);
				}
				
				RuleDetailsStyle = "";
				// Uses the same test as the save branch: a positive ID means an existing rule,
				// anything else a new one.
				if(Convert.ToInt32(txtRuleID.Text) > 0)
				{
					cmdUpdate.Text = "Update";
				}
				else
				{
					cmdUpdate.Text = "Add";
				}

				//Recover the blocks, 
				if(FirstEdit && Convert.ToInt32(txtRuleID.Text) <= 0)
				{
					litRuleDetails.Text = BuildNewRule();
					FirstEdit = false;
				}
				else if(FirstEdit)
				{
					// BuildBlocksFromXML also writes the parsed block count into txtNumBlocks for
					// the next postback.
					litRuleDetails.Text = BuildBlocksFromXML(m_brlBuildRules.GetRuleByID(Convert.ToInt32(txtRuleID.Text)).Rule);
					FirstEdit = false;
				}
				else
				{
					litRuleDetails.Text = RecoverBlocks(m_iBlockCommandID, m_strBlockCommandText);
				}
			}

			// Binding the whole page last lets any data-binding expressions in the markup see the
			// final values of the properties set above.
			this.Page.DataBind();

		}

		private void SetupPermissions()
		{
			// The cast assumes the request's user is a CIPPrinciple; any other principal type
			// throws here.
			CIPPrinciple prin = (CIPPrinciple)this.Page.User;
			this.isRuleAdmin = prin.HasPermission(CIPPermission.Admin_Rules);
		}

		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}

		/// <summary>
		/// Blank template for a new rule: block 0 of type value in constant mode with an empty text
		/// box. It is followed by an enabled Add Block button and a disabled Remove Block button,
		/// since one block is the minimum. The field names match those read by RecoverValueBlock
		/// and BuildXmlFromValueBlock.
		/// </summary>
		protected string BuildNewRule()
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();

			newRule.Append(BeginBlockTable());
			newRule.Append(BuildBlockType(0, "value"));
			newRule.Append("<tr><td colspan=\"2\"><table class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">"); //value table

			newRule.Append("<tr><td class=\"header\">Value from Field?</td><td class=\"header\">");
			newRule.Append("Constant");
			newRule.Append("</td></tr>");

			newRule.Append("<tr><td class=\"border\">");
			newRule.Append(BuildCheckBox("chkblock_" + Convert.ToString(0) + "_FieldValue" ,true, false));
			newRule.Append("</td><td class=\"rule_data\">");
			newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(0) + "_Value", ""));
			newRule.Append("</td></tr>");
			
			newRule.Append("</table></td></tr>"); //end value table			
			
			newRule.Append(EndBlockTable());

			newRule.Append("<tr><td class=\"info_table_buttons\" colspan=\"2\">");
			newRule.Append(BuildButton("cmdAction_Add", "Add Block", false));
			newRule.Append("&nbsp;");
			newRule.Append(BuildButton("cmdAction_Delete", "Remove Block", true));
			newRule.Append("</td></tr>");

			return newRule.ToString();
		}

		/// <summary>
		/// Serialises the posted editor into rule XML: a root rule element with one block element
		/// for each index from 0 to txtNumBlocks minus 1, in screen order. A block whose posted
		/// type is missing or unknown adds nothing, so the saved rule can hold fewer blocks than
		/// the count. Convert.ToInt16 throws if the count is not a number in the Int16 range.
		/// </summary>
		protected string BuildXMLFromBlocks() {
			System.IO.StringWriter stringWriter = new System.IO.StringWriter();
			XmlDocument xmlDoc = new XmlDocument();
			XmlNode rootElement = xmlDoc.CreateElement("rule");
			xmlDoc.AppendChild(rootElement);
			
			int numBlocks = Convert.ToInt16(txtNumBlocks.Text);

			for(int i = 0; i < numBlocks; i++)
			{
				//grab the type of this block
				string blockType = GetParam("ddlBlock_" + Convert.ToString(i) + "_Type");

				//we handle them differently depending upon the type.
				switch(blockType.ToLower())
				{
					case "value":
						BuildXmlFromValueBlock(xmlDoc, rootElement, i);
						break;
					case "if":
						BuildXmlFromIfBlock(xmlDoc, rootElement, i);
						break;
					case "switch":
						BuildXmlFromSwitchBlock(xmlDoc, rootElement, i);
						break;
					default:
						break;
				}				
			}

			xmlDoc.Save(stringWriter);
			return stringWriter.ToString();
		}

		/// <summary>
		/// Redraws the editor from the posted form on every postback after the first render. Each
		/// block's type comes from its posted dropdown, so changing the type redraws that block
		/// with the new type's fields, filled from any posted values that share their names. A
		/// block with no posted type, such as one just added, is drawn as a value block. Only the
		/// block at iActionBlock receives strBlockCommand, and -1 matches no block.
		/// </summary>
		protected string RecoverBlocks(int iActionBlock, string strBlockCommand)
		{
			int numBlocks = Convert.ToInt16(txtNumBlocks.Text);
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();

			for(int i = 0; i < numBlocks; i++)
			{
				//grab the type of this block
				string blockType = GetParam("ddlBlock_" + Convert.ToString(i) + "_Type");

				newRule.Append(BeginBlockTable());
				if(blockType.Length == 0)
				{
					newRule.Append(BuildBlockType(i, "value"));
				}
				else
				{
					newRule.Append(BuildBlockType(i, blockType));
				}

				string blockCommand = "";
				if(iActionBlock == i)
				{
					blockCommand = strBlockCommand;
				}

				//we handle them differently depending upon the type.
				switch(blockType.ToLower())
				{
					case "value":
						newRule.Append(RecoverValueBlock(i, blockCommand));
						break;
					case "if":
						newRule.Append(RecoverIfBlock(i, blockCommand));
						break;
					case "switch":
						newRule.Append(RecoverSwitchBlock(i, blockCommand));
						break;
					default:						
						newRule.Append(RecoverValueBlock(i, blockCommand));
						break;
				}			

				newRule.Append(EndBlockTable());
			}
			
			newRule.Append("<tr><td class=\"info_table_buttons\" colspan=\"2\">");			
			// Example: with 50 blocks Add Block is disabled, and with one block Remove Block is
			// disabled. These two buttons keep the count between 1 and MAX_BLOCKS.
			if(numBlocks < MAX_BLOCKS)
			{
				newRule.Append(BuildButton("cmdAction_Add", "Add Block", false));
			}
			else
			{
				newRule.Append(BuildButton("cmdAction_Add", "Add Block", true));
			}
			
			newRule.Append("&nbsp;");

			if(numBlocks > 1)
			{
				newRule.Append(BuildButton("cmdAction_Delete", "Remove Block", false));
			}
			else
			{
				newRule.Append(BuildButton("cmdAction_Delete", "Remove Block", true));
			}

			newRule.Append("</td></tr>");

			return newRule.ToString();
		}

		/// <summary>
		/// Draws the editor from a stored rule. It takes the first top-level element named rule,
		/// ignoring case, and draws each child element named block, numbering them 0, 1, 2 in order
		/// so that other child nodes leave no gaps in the field names. Each block element must have
		/// a type attribute. If no rule element exists, the result is empty and txtNumBlocks is
		/// left unchanged.
		/// </summary>
		protected string BuildBlocksFromXML(string strXmlRule)
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();
			XmlDocument xmlDoc = new XmlDocument();
			XmlNode xmlRule = null;

			// With no resolver, DTDs or external entities referenced by the stored XML are not
			// fetched while it is loaded.
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(strXmlRule);

			//Grab the parent node
			for(int i = 0; i < xmlDoc.ChildNodes.Count; i++)
			{
				if(xmlDoc.ChildNodes[i].LocalName.ToLower().Equals("rule"))
				{
					xmlRule = xmlDoc.ChildNodes[i];
					break;
				}
			}

			if(xmlRule != null)
			{
				//For each block, 
				int blockCount = 0;
				for(int i = 0; i < xmlRule.ChildNodes.Count; i++)
				{
					if(xmlRule.ChildNodes[i].LocalName.ToLower().Equals("block"))
					{
						XmlNode xnBlock = xmlRule.ChildNodes[i];

						newRule.Append(BeginBlockTable());

						//First, get the block type and build the dropdown with that type slected
						newRule.Append(BuildBlockType(blockCount, xnBlock.Attributes["type"].Value));

						//now depending upon the block type, build up the rest of the rule display					
						switch(xnBlock.Attributes["type"].Value.ToLower())
						{
							case "value":
								newRule.Append(BuildValueBlockFromXML(blockCount, xnBlock));
								break;
							case "if":
								newRule.Append(BuildIfBlockFromXML(blockCount, xnBlock));
								break;
							case "switch":
								newRule.Append(BuildSwitchBlockFromXML(blockCount, xnBlock));
								break;
							// A block of unknown type still gets its type dropdown and is counted,
							// but shows no fields.
							default:
								break;
						}

						newRule.Append(EndBlockTable());

						blockCount++;
					}
				}


				// Writing the parsed count back keeps the next postback, which reads txtNumBlocks,
				// in step with the blocks just drawn.
				txtNumBlocks.Text = Convert.ToString(blockCount);

				newRule.Append("<tr><td class=\"info_table_buttons\" colspan=\"2\">");			
				if(blockCount < MAX_BLOCKS)
				{
					newRule.Append(BuildButton("cmdAction_Add", "Add Block", false));
				}
				else
				{
					newRule.Append(BuildButton("cmdAction_Add", "Add Block", true));
				}

				newRule.Append("&nbsp;");

				if(blockCount <= 1)
				{
					newRule.Append(BuildButton("cmdAction_Delete", "Remove Block", true));
				}
				else
				{
					newRule.Append(BuildButton("cmdAction_Delete", "Remove Block", false));
				}
				newRule.Append("</td></tr>");
			}

			return newRule.ToString();

		}

		/// <summary>
		/// Opens the wrapper row and table that each block is drawn inside. EndBlockTable closes
		/// it, so the two calls must stay paired around every block.
		/// </summary>
		protected string BeginBlockTable()
		{
			return "<tr><td colspan=\"2\"><table id=\"block\" class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">";

		}

		protected string EndBlockTable()
		{
			return "</table></td></tr>";
		}

		/// <summary>
		/// Renders the type select named ddlBlock_N_Type, which posts back on change, and marks the
		/// current type as selected, ignoring case. It also adds a hidden txtBlock_N_PrevType
		/// holding the type this block was drawn with. An unrecognised type leaves no option
		/// marked, so the browser shows the first option, If.
		/// </summary>
		protected string BuildBlockType(int iBlockNum, string strCurrentType)
		{
			System.Text.StringBuilder blockType = new System.Text.StringBuilder();

			blockType.Append("<tr><th>Block Type:</th><td class=\"data\">");
			blockType.Append("<select name=\"ddlBlock_");
			blockType.Append(iBlockNum);
			blockType.Append("_Type\"");
			blockType.Append(AutoPostBackCode("ddlBlock_" + Convert.ToString(iBlockNum) + "_Type", "onChange"));
			blockType.Append(" id=\"ddlBlock_");
			blockType.Append(iBlockNum);
			blockType.Append("_Type\">");

			//if
			if(strCurrentType.ToLower().Equals("if"))
			{
				blockType.Append("<option selected =\"selected\" value=\"if\">If</option>");
			}
			else
			{
				blockType.Append("<option value=\"if\">If</option>");
			}

			//switch
			if(strCurrentType.ToLower().Equals("switch"))
			{
				blockType.Append("<option selected =\"selected\" value=\"switch\">Switch</option>");
			}
			else
			{
				blockType.Append("<option value=\"switch\">Switch</option>");
			}

			//value
			if(strCurrentType.ToLower().Equals("value"))
			{
				blockType.Append("<option selected =\"selected\" value=\"value\">Value</option>");
			}
			else
			{
				blockType.Append("<option value=\"value\">Value</option>");
			}

			blockType.Append("</select></td></tr>");

			blockType.Append(BuildHidden("txtBlock_" + Convert.ToString(iBlockNum) + "_PrevType", strCurrentType));

			return blockType.ToString();
		}

		/// <summary>
		/// Draws a value block from XML. The fieldvalue attribute must read True or False, as
		/// BuildXmlFromValueBlock writes it, and the output is the value of the block's first child
		/// node, or empty when there are no children. In field mode the output is picked from the
		/// searchable list, including Table but excluding the rule's own field; otherwise it is
		/// free text. The checkbox posts back on click, so toggling it redraws the other input.
		/// </summary>
		protected string BuildValueBlockFromXML(int iBlockNum, XmlNode xnBlock)
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();			

			bool bFieldValue = Convert.ToBoolean(xnBlock.Attributes["fieldvalue"].Value);
					
			string sOutputValue = "";

			if(xnBlock.HasChildNodes)
			{
				sOutputValue = xnBlock.FirstChild.Value;
			}

			newRule.Append("<tr><td colspan=\"2\"><table class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">"); //value table

			newRule.Append("<tr><td class=\"header\">Value from Field?</td><td class=\"header\">");
			if(bFieldValue)
			{
				newRule.Append("Field");
			}
			else
			{
				newRule.Append("Constant");
			}
			newRule.Append("</td></tr>");

			newRule.Append("<tr><td class=\"border\">");
			newRule.Append(BuildCheckBox("chkblock_" + Convert.ToString(iBlockNum) + "_FieldValue",true, bFieldValue));

			newRule.Append("</td><td class=\"rule_data\">");
			if(bFieldValue)
			{
				newRule.Append(BuildFieldDropDown("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", sOutputValue, true, false, ruleField, false));
			}
			else
			{
				newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", sOutputValue));
			}
			newRule.Append("</td></tr>");

			
			newRule.Append("</table></td></tr>"); //end value table
			return newRule.ToString();
		}

		/// <summary>
		/// Same layout as BuildValueBlockFromXML, but filled from posted fields. A browser sends a
		/// checked box as "on" and omits an unchecked one, so any non-empty value means field mode.
		/// After a toggle the old output is kept: a constant becomes the selected dropdown item
		/// only if it equals a field id, ignoring case.
		/// </summary>
		protected string RecoverValueBlock(int iBlockNum, string strCommand)
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();

			//grab the information about the block
			string fieldValue = GetParam("chkblock_" + Convert.ToString(iBlockNum) + "_FieldValue");
			string outputValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Value");

			bool bFieldValue = false;

			if(fieldValue.Length > 0)
			{
				bFieldValue = true;
			}

			newRule.Append("<tr><td colspan=\"2\"><table class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">"); //value table

			newRule.Append("<tr><td class=\"header\">Value from Field?</td><td class=\"header\">");
			if(bFieldValue)
			{
				newRule.Append("Field");
			}
			else
			{
				newRule.Append("Constant");
			}
			newRule.Append("</td></tr>");

			newRule.Append("<tr><td class=\"border\">");
			newRule.Append(BuildCheckBox("chkblock_" + Convert.ToString(iBlockNum) + "_FieldValue", true, bFieldValue));
			newRule.Append("</td><td class=\"rule_data\">");
			if(bFieldValue)
			{
				newRule.Append(BuildFieldDropDown("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", outputValue, true, false, ruleField, false));
			}
			else
			{
				newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", outputValue));
			}
			newRule.Append("</td></tr>");
			
			newRule.Append("</table></td></tr>"); //end value table
			return newRule.ToString();
		}

		/// <summary>
		/// Reads the same posted names that RecoverValueBlock renders. Convert.ToString on the flag
		/// writes True or False, which Convert.ToBoolean reads back when the rule is reopened.
		/// InnerText stores the output as escaped text.
		/// </summary>
		protected void BuildXmlFromValueBlock(System.Xml.XmlDocument xdDoc, System.Xml.XmlNode xnParent, int iBlockNum)
		{
			//grab the information about the block
			string fieldValue = GetParam("chkblock_" + Convert.ToString(iBlockNum) + "_FieldValue");
			string outputValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Value");

			bool bFieldValue = false;

			if(fieldValue.Length > 0)
			{
				bFieldValue = true;
			}

			//<block type="" fieldvalue="">value</block>

			//create the node that will hold the block, and the node that will hold the value,  append the value
			//node into the block node, then the block node somewhere in the doc
			XmlNode block = xdDoc.CreateElement("block");
			xnParent.AppendChild(block);
			XmlAttribute blockAttrib = null;
			blockAttrib = xdDoc.CreateAttribute("type");
			blockAttrib.Value = "value";
			block.Attributes.Append(blockAttrib);
			
			blockAttrib = xdDoc.CreateAttribute("fieldvalue");
			blockAttrib.Value = Convert.ToString(bFieldValue);			
			block.Attributes.Append(blockAttrib);

			block.InnerText = outputValue;
		}

		/// <summary>
		/// Draws an if block from XML. The source, condition and fieldvalue attributes are
		/// required; compare is read only when the condition does not contain "data", matching
		/// BuildXmlFromIfBlock, which omits it then. Example: "!containsdata" contains "data", so
		/// both the compare header and its text box are left out. The condition list is drawn
		/// without the default case.
		/// </summary>
		protected string BuildIfBlockFromXML(int iBlockNum, XmlNode xnBlock)
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();


			bool bFieldValue = Convert.ToBoolean(xnBlock.Attributes["fieldvalue"].Value);
					
			bool bNoData = false;
			string sOutputValue = "";

			if(xnBlock.HasChildNodes)
			{
				sOutputValue = xnBlock.FirstChild.Value;
			}

			if(xnBlock.Attributes["condition"].Value.ToLower().IndexOf("data") > -1)
			{
				bNoData = true;
			}

			newRule.Append("<tr><td colspan=\"2\"><table class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">"); //value table

			//headers
			newRule.Append("<tr><td class=\"header\">Data Source</td><td class=\"header\">Condition</td>");
			if(!bNoData)
			{
				newRule.Append("<td class=\"header\">Value to compare to</td>");
			}
			newRule.Append("<td class=\"header\">Value from Field?</td>");
			newRule.Append("<td class=\"header\">");
			if(bFieldValue)
			{
				newRule.Append("Field");
			}
			else
			{
				newRule.Append("Constant");
			}
			newRule.Append("</td></tr>");


			newRule.Append("<tr><td class=\"border\">");
			newRule.Append(BuildFieldDropDown("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source", xnBlock.Attributes["source"].Value, true, false, ruleField, false));
			newRule.Append("</td><td class=\"border\">");
			newRule.Append(BuildComparatorDropDown("ddlBlock_" + Convert.ToString(iBlockNum)  + "_Condition", xnBlock.Attributes["condition"].Value, false));
			newRule.Append("</td>");

			if(!bNoData)
			{
				newRule.Append("<td class=\"rule_data\">");
				newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum)  + "_Compare", xnBlock.Attributes["compare"].Value));
				newRule.Append("</td>");
			}

			newRule.Append("<td class=\"border\">");
			// The if block uses chkBlock_ with a capital B, while the value block uses chkblock_.
			newRule.Append(BuildCheckBox("chkBlock_" + Convert.ToString(iBlockNum)  + "_FieldValue", true, bFieldValue));
			newRule.Append("</td><td class=\"rule_data\">");
			if(bFieldValue)
			{
				newRule.Append(BuildFieldDropDown("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", sOutputValue, true, false, ruleField, false));
			}
			else
			{
				newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", sOutputValue));
			}
			newRule.Append("</td></tr>");

			
			newRule.Append("</table></td></tr>"); //end value table
			return newRule.ToString();
		}

		/// <summary>
		/// Redraws an if block from its posted fields. A new block posts an empty condition, which
		/// contains no "data", so the compare box is shown and the condition dropdown falls back to
		/// "=". Picking a data test posts back, and the redraw drops the compare box along with any
		/// value typed in it.
		/// </summary>
		protected string RecoverIfBlock(int iBlockNum, string strCommand)
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();

			//grab the block information
			string fieldName = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source");
			string condition = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Condition");
			string compareValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Compare");
			string fieldValue = GetParam("chkBlock_" + Convert.ToString(iBlockNum) + "_FieldValue");
			string outputValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Value");

			bool bFieldValue = false;
			bool bNoData = false;

			if(fieldValue.Length > 0)
			{
				bFieldValue = true;
			}

			if(condition.ToLower().IndexOf("data") > -1)
			{
				bNoData = true;
			}

			newRule.Append("<tr><td colspan=\"2\"><table class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">"); //value table

			//headers
			newRule.Append("<tr><td class=\"header\">Data Source</td><td class=\"header\">Condition</td>");
			if(!bNoData)
			{
				newRule.Append("<td class=\"header\">Value to compare to</td>");
			}
			newRule.Append("<td class=\"header\">Value from Field?</td>");
			newRule.Append("<td class=\"header\">");
			if(bFieldValue)
			{
				newRule.Append("Field");
			}
			else
			{
				newRule.Append("Constant");
			}
			newRule.Append("</td></tr>");


			newRule.Append("<tr><td class=\"border\">");
			newRule.Append(BuildFieldDropDown("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source", fieldName, true, false, ruleField, false));
			newRule.Append("</td><td class=\"border\">");
			newRule.Append(BuildComparatorDropDown("ddlBlock_" + Convert.ToString(iBlockNum)  + "_Condition", condition, false));
			newRule.Append("</td>");

			if(!bNoData)
			{
				newRule.Append("<td class=\"rule_data\">");
				newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum)  + "_Compare", compareValue));
				newRule.Append("</td>");
			}

			newRule.Append("<td class=\"border\">");
			newRule.Append(BuildCheckBox("chkBlock_" + Convert.ToString(iBlockNum)  + "_FieldValue", true, bFieldValue));
			newRule.Append("</td><td class=\"rule_data\">");
			if(bFieldValue)
			{
				newRule.Append(BuildFieldDropDown("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", outputValue, true, false, ruleField, false));
			}
			else
			{
				newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Value", outputValue));
			}
			newRule.Append("</td></tr>");

			
			newRule.Append("</table></td></tr>"); //end value table
			return newRule.ToString();
		}

		/// <summary>
		/// Writes source, condition, an optional compare and fieldvalue, with the output as text.
		/// Compare is omitted whenever the condition contains "data", so a compare value typed
		/// before switching to a data test is not saved.
		/// </summary>
		protected void BuildXmlFromIfBlock(System.Xml.XmlDocument xdDoc, System.Xml.XmlNode xnParent, int iBlockNum)
		{
//<block type="if" source="" condition="" compare="" fieldvalue="">value</block>
			//grab the block information
			string fieldName = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source");
			string condition = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Condition");
			string compareValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Compare");
			string fieldValue = GetParam("chkBlock_" + Convert.ToString(iBlockNum) + "_FieldValue");
			string outputValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Value");
			
			bool bFieldValue = false;
			if(fieldValue.Length > 0)
			{
				bFieldValue = true;
			}

			bool bNoData = false;

			if(condition.ToLower().IndexOf("data") > -1)
			{
				bNoData = true;
			}

			//Create the block, create and put the attributes in place
			XmlNode block = xdDoc.CreateElement("block");
			xnParent.AppendChild(block);
			XmlAttribute blockAttrib = null;
			blockAttrib = xdDoc.CreateAttribute("type");
			blockAttrib.Value = "if";
			block.Attributes.Append(blockAttrib);

			blockAttrib = xdDoc.CreateAttribute("source");
			blockAttrib.Value = fieldName;
			block.Attributes.Append(blockAttrib);

			blockAttrib = xdDoc.CreateAttribute("condition");
			blockAttrib.Value = condition;
			block.Attributes.Append(blockAttrib);

			if(!bNoData)
			{
				blockAttrib = xdDoc.CreateAttribute("compare");
				blockAttrib.Value = compareValue;
				block.Attributes.Append(blockAttrib);
			}

			blockAttrib = xdDoc.CreateAttribute("fieldvalue");
			blockAttrib.Value = Convert.ToString(bFieldValue);			
			block.Attributes.Append(blockAttrib);

			block.InnerText = outputValue;
			
		}

		/// <summary>
		/// Draws a switch block: a source dropdown, then one row per child element named case,
		/// numbered from 0 in order. Cases with a default condition or a data test get no compare
		/// box. The hidden txtBlock_N_NumCases records the case count, so RecoverSwitchBlock and
		/// BuildXmlFromSwitchBlock know how many rows to read back. Add Case is always enabled;
		/// Remove Case is disabled at one case or fewer.
		/// </summary>
		protected string BuildSwitchBlockFromXML(int iBlockNum, XmlNode xnBlock)
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();

			//Datasource entry
			newRule.Append("<tr><th>Data Source</th><td class=\"data\">");
			newRule.Append(BuildFieldDropDown("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source", xnBlock.Attributes["source"].Value, true, false, ruleField, false));
			newRule.Append("</td></tr>");

			
			newRule.Append("<tr><td colspan=\"2\"><table class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">"); //value table

			//headers
			newRule.Append("<tr><td class=\"header\">Condition</td>");			
			newRule.Append("<td class=\"header\">Value to compare to</td>");			
			newRule.Append("<td class=\"header\">Value from Field?</td>");
			newRule.Append("<td class=\"header\">Output Value</td></tr>");

			int caseCount = 0;

			for(int i = 0; i < xnBlock.ChildNodes.Count; i++)
			{
				XmlNode child = xnBlock.ChildNodes[i];
				
				if(child.LocalName.ToLower().Equals("case"))
				{
					// Each case needs condition and fieldvalue attributes, and also compare unless
					// the condition is default or contains "data".
					bool bFieldValue = Convert.ToBoolean(child.Attributes["fieldvalue"].Value);
					
					bool bNoData = false;
					string sOutputValue = "";

					if(child.HasChildNodes)
					{
						sOutputValue = child.FirstChild.Value;
					}

					if(child.Attributes["condition"].Value.ToLower().IndexOf("data") > -1 ||
						child.Attributes["condition"].Value.ToLower().Equals("default"))
					{
						bNoData = true;
					}	

				
					newRule.Append("<tr><td class=\"border\">");
					newRule.Append(BuildComparatorDropDown("ddlBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(caseCount) + "_Condition", child.Attributes["condition"].Value, true));
					newRule.Append("</td><td class=\"rule_data\">");
					if(!bNoData)
					{
						newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(caseCount) + "_Compare", child.Attributes["compare"].Value));
					}
					else
					{
						newRule.Append("&nbsp;");
					}

					newRule.Append("</td><td class=\"border\">");
					newRule.Append(BuildCheckBox("chkBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(caseCount) + "_FieldValue", true, bFieldValue));
					newRule.Append("</td><td class=\"rule_data\">");
					if(bFieldValue)
					{
						newRule.Append(BuildFieldDropDown("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(caseCount) + "_Value", sOutputValue, true, false, ruleField, false));
					}
					else
					{
						newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(caseCount) + "_Value", sOutputValue));
					}
					newRule.Append("</td></tr>");

					caseCount++;
				}
			}

			newRule.Append(BuildHidden("txtBlock_" + Convert.ToString(iBlockNum) + "_NumCases", Convert.ToString(caseCount)));
			
			newRule.Append("</table></td></tr>"); //end value table

			newRule.Append("<tr><td class=\"info_table_buttons\" colspan=\"2\">");			
			newRule.Append(BuildButton("cmdAction_Block_" + Convert.ToString(iBlockNum) + "_Add", "Add Case"));
			
			newRule.Append("&nbsp;");

			if(caseCount <= 1)
			{
				newRule.Append(BuildButton("cmdAction_Block_" + Convert.ToString(iBlockNum) + "_Delete", "Remove Case", true));
			}
			else
			{
				newRule.Append(BuildButton("cmdAction_Block_" + Convert.ToString(iBlockNum) + "_Delete", "Remove Case", false));
			}			
			
			newRule.Append("</td></tr>");

			return newRule.ToString();
		}

		/// <summary>
		/// Redraws a switch block from the posted form and applies a pending Add or Delete.
		/// Example: block 2 with NumCases 3 and command "Delete" draws cases 0 and 1 and drops the
		/// posted values of case 2. "Add" draws case 3 with empty fields, so its condition shows
		/// "=" with a compare box. With no posted NumCases, as right after the block type is
		/// changed to switch, one empty case is drawn.
		/// </summary>
		protected string RecoverSwitchBlock(int iBlockNum, string strCommand)
		{
			System.Text.StringBuilder newRule = new System.Text.StringBuilder();

			string fieldname = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source");
			string numcases = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_NumCases");
			int ncases = 1;

			if(numcases.Length > 0)
			{
				ncases = Convert.ToInt16(numcases);
			}

			//Handle adding and deletion of cases
			switch(strCommand.ToLower())
			{
				case "add":
					ncases++;
					break;
				case "delete":
					ncases--;
					break;
			}

			//Datasource entry
			newRule.Append("<tr><th>Data Source</th><td class=\"data\">");
			newRule.Append(BuildFieldDropDown("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source", fieldname, true, false, ruleField, false));
			newRule.Append("</td></tr>");
		
			newRule.Append("<tr><td colspan=\"2\"><table class=\"info_table\" cellspacing=\"0\" cellpadding=\"0\">"); //value table

			//headers
			newRule.Append("<tr><td class=\"header\">Condition</td>");			
			newRule.Append("<td class=\"header\">Value to compare to</td>");			
			newRule.Append("<td class=\"header\">Value from Field?</td>");
			newRule.Append("<td class=\"header\">Output Value</td></tr>");

			for(int i = 0; i < ncases; i++)
			{
				//grab the block information
				string condition = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Condition");
				string compareValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Compare");				
				string fieldValue = GetParam("chkBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_FieldValue");
				string outputValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Value");
				
				bool bFieldValue = false;
				bool bNoData = false;

				if(fieldValue.Length > 0)
				{
					bFieldValue = true;
				}

				if(condition.ToLower().IndexOf("data") > -1 || 
					condition.ToLower().Equals("default"))
				{
					bNoData = true;
				}

				newRule.Append("<tr><td class=\"border\">");
				newRule.Append(BuildComparatorDropDown("ddlBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Condition", condition, true));
				newRule.Append("</td><td class=\"rule_data\">");
				if(!bNoData)
				{
					newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Compare", compareValue));
				}
				else
				{
					newRule.Append("&nbsp;");
				}

				newRule.Append("</td><td class=\"border\">");
				newRule.Append(BuildCheckBox("chkBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_FieldValue", true, bFieldValue));
				newRule.Append("</td><td class=\"rule_data\">");
				if(bFieldValue)
				{
					newRule.Append(BuildFieldDropDown("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Value", outputValue, true, false, ruleField, false));
				}
				else
				{
					newRule.Append(BuildTextBox("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Value", outputValue));
				}
				newRule.Append("</td></tr>");
			}

			// The adjusted count goes into the hidden field, so the next redraw and the save read
			// the same number of cases.
			newRule.Append(BuildHidden("txtBlock_" + Convert.ToString(iBlockNum) + "_NumCases", Convert.ToString(ncases)));
			
			newRule.Append("</table></td></tr>"); //end value table

			newRule.Append("<tr><td class=\"info_table_buttons\" colspan=\"2\">");			
			newRule.Append(BuildButton("cmdAction_Block_" + Convert.ToString(iBlockNum) + "_Add", "Add Case"));
			
			newRule.Append("&nbsp;");

			if(ncases <= 1)
			{
				newRule.Append(BuildButton("cmdAction_Block_" + Convert.ToString(iBlockNum) + "_Delete", "Remove Case", true));
			}
			else
			{
				newRule.Append(BuildButton("cmdAction_Block_" + Convert.ToString(iBlockNum) + "_Delete", "Remove Case", false));
			}			
			
			newRule.Append("</td></tr>");

			return newRule.ToString();
		}

		/// <summary>
		/// Writes a switch block with its source and one case element per posted case index, up to
		/// NumCases, or 1 when the count is missing. Each case carries its condition, a compare
		/// unless the condition is default or a data test, fieldvalue as True or False, and the
		/// output as text. Case order in the XML is the order on screen.
		/// </summary>
		protected void BuildXmlFromSwitchBlock(System.Xml.XmlDocument xdDoc, System.Xml.XmlNode xnParent, int iBlockNum)
		{
			//grab the number of cases
			string fieldName = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Source");
			string numcases = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_NumCases");
			int ncases = 1;

			if(numcases.Length > 0)
			{
				ncases = Convert.ToInt16(numcases);
			}

			//<rule><block type="switch" source="App">
			//<case condition="=" compare="Internet" fieldvalue="True">True</case></block></rule>

			//create the block and attributes
			XmlNode block = xdDoc.CreateElement("block");
			xnParent.AppendChild(block);
			XmlAttribute blockAttrib = null;
			blockAttrib = xdDoc.CreateAttribute("type");
			blockAttrib.Value = "switch";
			block.Attributes.Append(blockAttrib);

			blockAttrib = xdDoc.CreateAttribute("source");
			blockAttrib.Value = fieldName;
			block.Attributes.Append(blockAttrib);

			//Now, for each case
			for(int i = 0; i < ncases; i++)
			{
				//grab information
				string condition = GetParam("ddlBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Condition");
				string compareValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Compare");				
				string fieldValue = GetParam("chkBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_FieldValue");
				string outputValue = GetParam("txtBlock_" + Convert.ToString(iBlockNum) + "_Case_" + Convert.ToString(i) + "_Value");
				
				bool bFieldValue = false;
				if(fieldValue.Length > 0)
				{
					bFieldValue = true;
				}

				bool bNoData = false;

				if(condition.ToLower().IndexOf("data") > -1 || 
					condition.ToLower().Equals("default"))
				{
					bNoData = true;
				}	

				//Create the node and attributes
				XmlNode thecase = xdDoc.CreateElement("case");
				block.AppendChild(thecase);
				blockAttrib = xdDoc.CreateAttribute("condition");
				blockAttrib.Value = condition;
				thecase.Attributes.Append(blockAttrib);

				if(!bNoData)
				{
					blockAttrib = xdDoc.CreateAttribute("compare");
					blockAttrib.Value = compareValue;
					thecase.Attributes.Append(blockAttrib);
				}

				blockAttrib = xdDoc.CreateAttribute("fieldvalue");
				blockAttrib.Value = Convert.ToString(bFieldValue);			
				thecase.Attributes.Append(blockAttrib);

				thecase.InnerText = outputValue;
			}
		}

		/// <summary>
		/// Replaces the cached list with a fresh load on each call; earlier lookups from the old
		/// list are not updated.
		/// </summary>
		protected void LoadAllRules()
		{
			m_brlBuildRules = new BuildRuleList();
			m_brlBuildRules.Load();
		}

		/// <summary>
		/// Builds the listing with one row per rule, holding ID, table and field as strings, and
		/// shows "All" for a rule with no table. The repeater reads the rows during DataBind, so
		/// the table can be disposed once binding is done.
		/// </summary>
		protected void BuildRuleDataTable(System.Web.UI.WebControls.Repeater rRuleTable)
		{
			DataTable dt;

			//create the table
			dt = new DataTable();
			dt.Columns.Add("RuleID");
			dt.Columns.Add("RuleTable");
			dt.Columns.Add("RuleField");			

			for(int i = 0; i < this.m_brlBuildRules.Count; i++)
			{
				//add it as a row				
				DataRow row = dt.NewRow();
				row["RuleID"] = Convert.ToString(m_brlBuildRules[i].ID);
				if(m_brlBuildRules[i].Table.Length == 0)
				{
					row["RuleTable"] = "All";
				}
				else
				{
					row["RuleTable"] = m_brlBuildRules[i].Table;
				}
				row["RuleField"] = m_brlBuildRules[i].Field;
				dt.Rows.Add(row);
				row = null;
			}

			rRuleTable.DataSource = dt;
			rRuleTable.DataBind();
			dt.Dispose();
		}

		protected string BuildHidden(string strControlID, string strValue)
		{
			// The value is attribute-encoded, so quotes or ampersands in a posted value do not end
			// the attribute early.
			return "<input type=\"hidden\" id=\"" + strControlID + "\" name=\"" + strControlID + "\" value=\"" + HttpUtility.HtmlAttributeEncode(strValue) + "\"\"/>";
		}

		protected string BuildButton(string strControlID, string strValue)
		{
			return BuildButton(strControlID, strValue, false);
		}

		/// <summary>
		/// The id and name are identical, and the name is what Page_Load matches. The caption is
		/// written without encoding, so callers pass fixed text. Browsers do not post a disabled
		/// button, so its command cannot arrive.
		/// </summary>
		protected string BuildButton(string strControlID, string strValue, bool bDisabled)
		{
			if(bDisabled)
			{
				return "<input type=\"submit\" id=\"" + strControlID + "\" name=\"" + strControlID + "\" value=\"" + strValue + "\"\" disabled=\"disabled\"/>";
			}
			else
			{
				return "<input type=\"submit\" id=\"" + strControlID + "\" name=\"" + strControlID + "\" value=\"" + strValue + "\"\"/>";
			}

		}

		/// <summary>
		/// No value attribute is written, so a checked box posts "on" and an unchecked one posts
		/// nothing, which is why readers test the length. With autopostback, a click submits the
		/// form and the block is redrawn in the other mode.
		/// </summary>
		protected string BuildCheckBox(string strControlID, bool bAutoPostBack, bool bChecked)
		{
			string cb = "<input id=\"" + strControlID + "\" type=\"checkbox\" name=\"" + strControlID + "\"";
			
			if(bAutoPostBack)
			{
				cb += AutoPostBackCode(strControlID, "onClick");
			}

			if(bChecked)
			{
				cb += " checked";
			}

			cb += "/>";

			return cb;
		}

		/// <summary>
		/// The current value is attribute-encoded; a null value leaves the value attribute out.
		/// </summary>
		protected string BuildTextBox(string strControlID, string strCurrentValue)
		{
			if(strCurrentValue != null)
			{
				return "<input type=\"textbox\" id=\"" + strControlID + "\" name=\"" + strControlID + "\" value=\"" + HttpUtility.HtmlAttributeEncode(strCurrentValue) + "\"/>";
			}
			else
			{
				return "<input type=\"textbox\" id=\"" + strControlID + "\" name=\"" + strControlID + "\"/>";
			}
			
		}

		/// <summary>
		/// Renders a select of field ids and names from one cached list, filling the lists on first
		/// use from the selected table. bUseRuleAllowedInstead picks the rule-allowed list,
		/// otherwise the searchable list. Entries with value Table are skipped unless bIncludeTable
		/// is set, as is the entry equal to strExclude, ignoring case. The option matching
		/// strCurrentValue, ignoring case, is selected. Neither string may be null.
		/// </summary>
		protected string BuildFieldDropDown(string strControlID, string strCurrentValue,
												bool bIncludeTable, bool bAutoPostBack, string strExclude,
												bool bUseRuleAllowedInstead)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			ListItemCollection theList = null;

			// The lists are cached for the page instance, so a later change to ddlRuleTable within
			// the same request does not refresh them.
			if(m_licFields == null)
			{				
				FillFields(Global.Configuration.ComponentTables);
			}

			if(bUseRuleAllowedInstead)
			{
				theList = m_licRuleAllowedFields;
			}
			else
			{
				theList = m_licFields;
			}


			sb.Append("<select id=\"" + strControlID + "\" name=\"" + strControlID +"\"");
			if(bAutoPostBack)
			{
				sb.Append(AutoPostBackCode(strControlID, "onChange"));
			}
			sb.Append("/>");

			for(int i = 0; i < theList.Count; i++)
			{

				//if theList has 'Table' in it, but we don't want it, skip it
				if(theList[i].Value.ToLower().Equals("table") && !bIncludeTable)
				{
					continue;
				}
								
				//if this is the item we want to exclude, skip it
				if(theList[i].Value.ToLower().Equals(strExclude.ToLower()))
				{
					continue;
				}
				
				if(strCurrentValue.ToLower().Equals(theList[i].Value.ToLower()))
				{
					sb.Append("<option value=\"");
					sb.Append(theList[i].Value);
					sb.Append("\" selected>");
					sb.Append(theList[i].Text);
					sb.Append("</option>");
				}
				else
				{
					sb.Append("<option value=\"");
					sb.Append(theList[i].Value);
					sb.Append("\">");
					sb.Append(theList[i].Text);
					sb.Append("</option>");
				}
			}

			sb.Append("</select>");

			return sb.ToString();
		}

		/// <summary>
		/// Renders a condition select that posts back on change, so picking a data test or default
		/// redraws the row without its compare box. A null or empty current value selects "=", as
		/// for a freshly added block or case. The default case is listed only when bIncludeDefault
		/// is set, which switch cases pass and if blocks do not.
		/// </summary>
		protected string BuildComparatorDropDown(string strControlID, string strCurrentValue, bool bIncludeDefault)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			//Do this so we don't create it a billion times
			if(m_licComparators == null)
			{
				//create the list of comparators
				DataFieldList comparators = new DataFieldList();
				comparators.Add(new DataField("default", "Default Case", 0));
				comparators.Add(new DataField("=", "Equals", 0));
				comparators.Add(new DataField("!=", "Does Not Equal", 0));
				comparators.Add(new DataField("contains", "Contains", 0));
				comparators.Add(new DataField("!contains", "Does Not Contain", 0));
				comparators.Add(new DataField("containsdata", "Contains Data", 0));
				comparators.Add(new DataField("!containsdata", "Does Not Contain Data", 0));
				comparators.Add(new DataField("startswith", "Starts With", 0));
				comparators.Add(new DataField("!startswith", "Does Not Start With", 0));
				comparators.Add(new DataField("endswith","Ends With",0));
				comparators.Add(new DataField("!endswith", "Does Not End With", 0));
	
				//use an ArrayList, so that way we can sort it, that's the only reason
				ArrayList al = new ArrayList(comparators);
				// DataField sorts by display name, then by id.
				al.Sort();
				m_licComparators = new ListItemCollection();
				for(int i = 0; i < al.Count; i++)
				{
					// Display name becomes the option text and the operator becomes the value; the
					// value is what gets posted and stored in the rule XML.
					m_licComparators.Add(new ListItem(((DataField)al[i]).name, ((DataField)al[i]).id));
				}
				
				//get rid of stuff so mem is garbage collected
				comparators.Clear();
				al.Clear();
			}

			//default to =
			if(strCurrentValue == null)
			{
				strCurrentValue = "=";
			} 
			else if(strCurrentValue.Length == 0)
			{
				strCurrentValue = "=";
			}

			//build
			sb.Append("<select id=\"" + strControlID + "\" name=\"" + strControlID +"\"");
			sb.Append(AutoPostBackCode(strControlID, "onChange"));
			sb.Append(">");
			for(int i = 0; i < m_licComparators.Count; i++)
			{
				if(m_licComparators[i].Value.ToLower().Equals("default") && !bIncludeDefault)
				{
					continue;
				}
				
				if(strCurrentValue.ToLower().Equals(m_licComparators[i].Value.ToLower()))
				{
					sb.Append("<option value=\"");
					sb.Append(m_licComparators[i].Value);
					sb.Append("\" selected>");
					sb.Append(m_licComparators[i].Text);
					sb.Append("</option>");
				}
				else
				{
					sb.Append("<option value=\"");
					sb.Append(m_licComparators[i].Value);
					sb.Append("\">");
					sb.Append(m_licComparators[i].Text);
					sb.Append("</option>");
				}
			}
			sb.Append("</select>");

			return sb.ToString();
		}

		protected string AutoPostBackCode(string strControlID, string strOnEvent)
		{
			// Example: ("ddlBlock_0_Type", "onChange") yields
			// onChange="__doPostBack('ddlBlock_0_Type','')" language="javascript". That submits
			// the form with the control named as event target. No submit button is posted this
			// way, so Page_Load only redraws the blocks.
			return " " + strOnEvent + "=\"__doPostBack('" + strControlID + "','')\" language=\"javascript\"";
		}
		
		/// <summary>
		/// Builds both cached field lists from the schema table whose id matches the selected rule
		/// table, ignoring case. Searchable fields go to the general list and rule-allowed fields
		/// to the rule list, each at most once according to HasField. A Table entry is added to the
		/// general list only. Both lists are sorted with DataField's own ordering and stored with
		/// name as text and id as value. If no table matches, the general list holds only Table and
		/// the rule list is empty.
		/// </summary>
		protected void FillFields(ComponentTableList dtlSchema)
		{
			DataFieldList dfCombine = new DataFieldList();
			DataFieldList dfRuleAllowed = new DataFieldList();
			
			//grab the fields, sort them alphabetically, and pass them to the combobox
			for(int i = 0; i < dtlSchema.Count; i++)
			{
				if(dtlSchema[i].id.ToLower().Equals(ddlRuleTable.SelectedValue.ToLower()))
				{
					for(int j = 0; j < dtlSchema[i].fields.Count; j++)
					{
						DataField field = dtlSchema[i].fields[j];
							
						if(field.isSearchable && !dfCombine.HasField(field))
						{
							dfCombine.Add(field);
						}

						if(field.allowsRules && !dfRuleAllowed.HasField(field))
						{
							dfRuleAllowed.Add(field);
						}
					}
				}
			}

			//add in the special table field
			dfCombine.Add(new DataField("Table", "Table", 0));

			//use an ArrayList, so that way we can sort it, that's the only reason
			ArrayList al = new ArrayList(dfCombine);
			al.Sort();
			m_licFields = new ListItemCollection();
			for(int i = 0; i < al.Count; i++)
			{
				m_licFields.Add(new ListItem(((DataField)al[i]).name, ((DataField)al[i]).id));
			}

			//Same thing for the rule allowed list
			al = new ArrayList(dfRuleAllowed);
			al.Sort();
			m_licRuleAllowedFields = new ListItemCollection();
			for(int i = 0; i < al.Count; i++)
			{
				m_licRuleAllowedFields.Add(new ListItem(((DataField)al[i]).name, ((DataField)al[i]).id));
			}

			//get rid of stuff so mem is garbage collected
			dfRuleAllowed.Clear();
			al.Clear();
		}

		/// <summary>
		/// Appends the rule-allowed fields to the given dropdown, filling the cache first if
		/// needed. The same ListItem objects are shared between the cache and the dropdown.
		/// </summary>
		protected void FillFieldList(System.Web.UI.WebControls.DropDownList ddlFields, ComponentTableList dtlSchema)
		{
			if(this.m_licRuleAllowedFields == null)
			{
				//We just need the combined fields list put into the allfields
				this.FillFields(Global.Configuration.ComponentTables);
			}

			for(int i = 0; i < this.m_licRuleAllowedFields.Count; i++)
			{
				ddlFields.Items.Add(this.m_licRuleAllowedFields[i]);
			}
		}

		/// <summary>
		/// Adds one item per schema table, with name as text and id as value, after a blank item
		/// when bNoBlank is false. Page_Load passes true, so index 0 is the first real table.
		/// </summary>
		protected void FillTableList(System.Web.UI.WebControls.DropDownList ddlTables, ComponentTableList dtlSchema, bool bNoBlank)
		{
			if(!bNoBlank)
			{
				ddlTables.Items.Add(new ListItem());
			}

			ListItem li;
			for(int i = 0; i < dtlSchema.Count; i++)
			{
				li = new ListItem(dtlSchema[i].name, dtlSchema[i].id);
				ddlTables.Items.Add(li);
			}
		}

		protected void FillDelimiterList(System.Web.UI.WebControls.DropDownList ddlDelim)
		{
			// Clearing first keeps repeat calls from duplicating entries. Each value is the
			// delimiter string saved with the rule, and "None" maps to an empty value.
			ddlDelim.Items.Clear();
			ddlDelim.Items.Add(new ListItem("None", ""));
			ddlDelim.Items.Add(new ListItem("Backslash (\\)", "\\"));
			ddlDelim.Items.Add(new ListItem("Caret (^)","^"));
			ddlDelim.Items.Add(new ListItem("Comma (,)", ","));
			ddlDelim.Items.Add(new ListItem("Comma Space (, )",", "));
			ddlDelim.Items.Add(new ListItem("Exclamation (!)", "!"));		
			ddlDelim.Items.Add(new ListItem("Pipe (|)", "|"));			
			ddlDelim.Items.Add(new ListItem("Tilde (~)", "~"));
			
		}

		//Retrieves a value from the posted datasets
		protected string GetParam(string strParam)
		{
			// A form field wins over a query string entry with the same name. A missing parameter
			// yields an empty string, never null, which callers rely on when they call Length and
			// ToLower directly.
			if(Request.Form[strParam] != null)
			{
				return Request.Form[strParam];
			}
			else if(Request.QueryString[strParam] != null)
			{
				return Request.QueryString[strParam];
			}
			else
			{
				//param was not found
				return "";
			}
		}

		protected string GetDataColumn(object o, string columnName) {
			// Expects an item from a bound DataTable, which arrives as a DataRowView, and returns
			// the named column as text. Any other item type makes the cast throw.
			return ((DataRowView)o).Row[columnName].ToString();
		}
	}
}
