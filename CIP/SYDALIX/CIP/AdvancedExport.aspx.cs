/*
 * This page lets a signed-in user upload a single CSV bill of materials, choose which column holds
 * part numbers, pick any number of extra database fields, and then view or download the rows
 * enriched with those fields. The uploaded file is kept in a per-user folder, and Page_Load reads
 * the first file there on every request. The number of extra-field drop-downs is kept in view
 * state and changed according to which add or remove button posted; the drop-downs are then
 * rebuilt and filled from GetSearchableFields. Each selection carries an encoded "type|id|name"
 * value, which UpdateBom decodes into SearchFields and passes, with freshly reloaded rows, to the
 * database adapter. ExportSearchResults runs the same update and writes the result back as a CSV
 * response.
 */
using System;
using System.IO;
using System.Data;

using AjaxControlToolkit;


using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;

using LumenWorks.Framework.IO.Csv;

namespace SYDALIX.CIP
{
    public class AdvancedExport : System.Web.UI.Page
    {

        /// <summary>
        /// Both separators are added to the field lists with empty values; an empty value splits
        /// into one part rather than three, so UpdateBom skips these entries.
        /// </summary>
        protected const string COMP_MFR_SEPERATOR = "***********  Per Part Manufacturer  **********";
        protected const string MFR_SEPERATOR = "***************  Manufacturer  ***************";
        protected Label bomErrorLbl;
        protected FileUpload fileUpload;
        protected Button uploadBtn;
        protected Button clearUploadButton;
        protected Label configErrorLbl;
        protected Label primaryKeyFieldLabel;
        protected DropDownList partNumberFieldDDL;
        protected PlaceHolder AdditionalControls;
        protected Button cmdAddField;
        protected Button cmdRemoveField;
        protected Button updateBomBtn;
        protected Button cmdExport;
        protected CheckBox cbExcel;
        protected DataGrid bomGV;

        /**
        * The number of addintional fields that the user has selected
        */
        public int AdditionalCount
        {
            get
            {
                // View state keeps the count across postbacks; before the first add the entry is
                // absent and reads as 0, so a fresh page shows no extra drop-downs.
                object obj = ViewState["AdditionalCount"];
                if (obj == null)
                {
                    return 0;
                }

                return (int)obj;
            }
            set
            {
                ViewState["AdditionalCount"] = value;
            }
        }

        /// <summary>
        /// bomFile stays null when the user's folder has no file, and UpdateBom checks for that
        /// case.
        /// </summary>
        protected string savePath;
        protected string bomFile;
        /// <summary>
        /// Both arrays are rebuilt on every request by BuildAdditionalControls, with
        /// AdditionalCount entries each.
        /// </summary>
        protected DropDownList[] additionalFieldList;
        protected ListSearchExtender[] additionalFieldListSearchExtender;
        protected ListItemCollection searchableFields;

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Mark the selected tab as current
            var exportTab = (System.Web.UI.HtmlControls.HtmlTableCell)Master.FindControl("export_tab");
            if (exportTab != null)
            {
                exportTab.Attributes["class"] = "current";
            }

            // Each user gets a folder named after their identity name under BOMs in the site root,
            // and the folder is created on their first visit.
            savePath = Server.MapPath("~") + "\\BOMs\\" + User.Identity.Name + "\\";

            if (Directory.Exists(savePath))
            {

                if (Directory.GetFiles(savePath).Length > 0)
                {
                    var savedFiles = Directory.GetFiles(savePath);
                    // Only the first listed file is used; the upload handler empties the folder
                    // before saving, which keeps it to one file.
                    bomFile = savedFiles[0];

                    try
                    {
                        // The header list and grid are bound only on first load, so a postback
                        // does not rebind the list and reset the user's chosen part number column.
                        if (!IsPostBack)
                        {
                            bomErrorLbl.Text = "";

                            partNumberFieldDDL.DataSource = GetCSVFields(bomFile);
                            partNumberFieldDDL.DataBind();

                            bomGV.DataSource = GetBaseData(bomFile);
                            bomGV.DataBind();

                        }

                        //Reload controls upon postback...
                        partNumberFieldDDL.Enabled = true;
                        cmdAddField.Enabled = true;
                        primaryKeyFieldLabel.Enabled = true;
                    }
                    catch (MalformedCsvException problem)
                    {
                        // A file that cannot be read is deleted, so the next request finds an
                        // empty folder instead of failing on the same file again.
                        bomErrorLbl.Text = "The CSV file seems to be malformed. " + problem.Message;
                        foreach (string file in savedFiles)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception problem)
                    {

                        bomErrorLbl.Text = "Problem reading file.<br>" + problem.Message;
                        foreach (string file in savedFiles)
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            else
            {
                Directory.CreateDirectory(savePath);
            }


            searchableFields = GetSearchableFields(Global.Configuration.ComponentTables);

            // The add and remove buttons are detected from their UniqueID in the posted form
            // during load, before their click events would run, because the dynamic drop-downs
            // have to be recreated with the new count at this point.
            if (GetParam(cmdAddField.UniqueID).Length > 0)
            {
                AdditionalCount++;
            }
            else if (GetParam(cmdRemoveField.UniqueID).Length > 0)
            {
                AdditionalCount--;
            }

            // BuildAdditionalControls below sets the remove and update buttons again from
            // AdditionalCount > 0, and its settings are the ones that remain.
            if (AdditionalCount <= 1)
            {
                cmdRemoveField.Enabled = false;
            }
            else
            {
                cmdRemoveField.Enabled = true;
                updateBomBtn.Enabled = true;
            }

            // Recreating the controls with the same IDs on each request lets the posted selections
            // map back onto them.
            BuildAdditionalControls();

            for (int i = 0; i < additionalFieldList.Length; i++)
            {
                if (additionalFieldList[i].Items.Count == 0)
                {
                    for (int j = 0; j < searchableFields.Count; j++)
                    {
                        // Component fields whose id matches the first component table's primary
                        // key field are left out of the choices; their value begins with "C|id|".
                        if (!searchableFields[j].Value.StartsWith("C|" + Global.Configuration.ComponentTables[0].primaryKeyField.id + "|"))
                        {
                            additionalFieldList[i].Items.Add(searchableFields[j]);
                        }
                    }
                    // The manufacturer separator passes the filter, so every list has at least one
                    // item and index 0 exists.
                    additionalFieldList[i].SelectedIndex = 0;
                }
            }

            //Insert a refresh meta tag in order to logout after the session expires...
            System.Web.UI.HtmlControls.HtmlMeta logoutRedirectMetaTag = new System.Web.UI.HtmlControls.HtmlMeta();
            logoutRedirectMetaTag.HttpEquiv = "Refresh";
            // The refresh fires one minute before the session would time out: with Timeout 20 the
            // delay is 20*60-60 = 1140 seconds, after which the browser goes to the login URL with
            // action=logout.
            logoutRedirectMetaTag.Content = Session.Timeout * 60 - 60 + "; url='" + System.Web.Security.FormsAuthentication.LoginUrl + "?action=logout'";
            Header.Controls.Add(logoutRedirectMetaTag);
        }

        protected void uploadBtn_Click(object sender, System.EventArgs e)
        {
            bomErrorLbl.Text = "";
            //Check if a file has been selected
            if (fileUpload.HasFile)
            {
                //check if the file selected is a CSV file (.csv)
                if (fileUpload.FileName.EndsWith(".csv", StringComparison.CurrentCultureIgnoreCase))
                {
                    //Search the Save path for csv files and delete... we want only one file to be saved at a time
                    string[] filesInSaveDirectory = Directory.GetFiles(savePath);
                    foreach (string file in filesInSaveDirectory)
                    {
                        File.Delete(file);
                    }

                    //save the selected file
                    fileUpload.SaveAs(savePath + fileUpload.FileName);

                    // This listing, taken after the save, is what the error handlers delete, so a
                    // file that fails to parse does not remain.
                    filesInSaveDirectory = Directory.GetFiles(savePath);

                    if (File.Exists(savePath + fileUpload.FileName))
                    {
                        try
                        {
                            // bomFile is replaced here because Page_Load ran earlier in this
                            // request using the previous, now deleted, file.
                            bomFile = savePath + fileUpload.FileName;

                            partNumberFieldDDL.DataSource = GetCSVFields(bomFile);
                            partNumberFieldDDL.DataBind();

                            bomGV.DataSource = GetBaseData(bomFile);
                            bomGV.DataBind();

                            partNumberFieldDDL.Enabled = true;
                            cmdAddField.Enabled = true;
                            primaryKeyFieldLabel.Enabled = true;
                        }
                        catch (MalformedCsvException problem)
                        {
                            bomErrorLbl.Text = "The CSV file seems to be malformed. " + problem.Message;
                            foreach (string file in filesInSaveDirectory)
                            {
                                File.Delete(file);
                            }
                        }
                        catch (Exception problem)
                        {
                            bomErrorLbl.Text = "Problem reading file.<br>" + problem.Message;
                            foreach (string file in filesInSaveDirectory)
                            {
                                File.Delete(file);
                            }
                        }
                    }
                }
                else
                {
                    bomErrorLbl.Text = "File uploaded must be an CSV file (.csv)";
                    return;
                }
            }
            else
            {
                bomErrorLbl.Text = "You did not specify a file to upload.";
            }
        }

        /// <summary>
        /// Reads only the header row, using the first character of the configured separator as the
        /// delimiter. An ArgumentException raised while the headers are read is rethrown with a
        /// duplicate-headers message, and the callers' general catch shows that message.
        /// </summary>
        private List<string> GetCSVFields(string filePath)
        {
            List<string> buffer = new List<string>();
            StreamReader sr = null;
            CsvReader reader = null;

            try
            {
                sr = new StreamReader(File.OpenRead(filePath));
                reader = new CsvReader(sr, true, Global.Configuration.ImportExportSeparator.ToCharArray()[0]);

                try
                {
                    buffer.AddRange(reader.GetFieldHeaders());
                }
                catch (ArgumentException problem)
                {
                    throw new ArgumentException("File contains duplicate headers.", problem);
                }
            }
            finally
            {
                // The CSV reader is disposed before the stream reader it wraps is closed, and both
                // steps run even when reading throws.
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (sr != null)
                {
                    sr.Close();
                }
            }

            return buffer;
        }

        /// <summary>
        /// Loads every row into a table whose columns are named from the CSV headers. The whole
        /// file is read on each call, and UpdateBom reloads it on each update instead of keeping
        /// rows between postbacks.
        /// </summary>
        protected DataTable GetBaseData(string filePath)
        {
            DataTable bom = new DataTable();

            StreamReader sr = null;
            CsvReader reader = null;

            try
            {
                sr = new StreamReader(File.OpenRead(filePath));
                reader = new CsvReader(sr, true, Global.Configuration.ImportExportSeparator.ToCharArray()[0]);

                bom.Load(reader);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (sr != null)
                {
                    sr.Close();
                }
            }
            return bom;
        }

        /// <summary>
        /// Builds the drop-down items in three groups: sorted component fields, an optional
        /// per-part manufacturer group, and manufacturer fields, with the groups divided by
        /// separator items. Each value is "prefix|id|name" with prefix C, CM or M, and UpdateBom
        /// maps that prefix back to a SearchFieldType.
        /// </summary>
        protected ListItemCollection GetSearchableFields(ComponentTableList dtlSchema)
        {
            DataFieldList unionCompFields = new DataFieldList();
            DataFieldList unionPerPartManufFields = new DataFieldList();
            DataFieldList unionManufFields = new DataFieldList();
            //Create an array of all the unique searchable fields for each technology and build the list items

            for (int i = 0; i < dtlSchema.Count; i++)
            {
                for (int j = 0; j < dtlSchema[i].fields.Count; j++)
                {
                    DataField field = dtlSchema[i].fields[j];
                    // Component fields from all tables are merged, and HasField decides whether a
                    // field is already present.
                    if (field.isSearchable && !unionCompFields.HasField(field))
                    {
                        unionCompFields.Add(field);
                    }
                }

                for (int m = 0; m < dtlSchema[i].manufacturers.Count; m++)
                {
                    // Manufacturers that use their own table contribute their searchable fields
                    // once to the manufacturer group.
                    if (dtlSchema[i].manufacturers[m].UsesTable)
                    {
                        foreach (DataField field in dtlSchema[i].manufacturers[m].Fields)
                        {
                            if (field.isSearchable && !unionManufFields.HasField(field))
                            {
                                unionManufFields.Add(field);
                            }
                        }
                    }
                    else
                    {
                        //if the same field can be used for multiple manufacturers we need 
                        //to be prepare to allow the user to search on two different manufacturer's value
                        for (int k = 0; k < dtlSchema[i].manufacturers[m].Fields.Count; k++)
                        {

                            DataField field = dtlSchema[i].manufacturers[m].Fields[k];
                            if (field.isSearchable && !unionCompFields.HasField(field))
                            {
                                // Fields of manufacturers that do not use a table are copied and
                                // numbered by the manufacturer's position, so a field "Name" on
                                // the second manufacturer appears as "Name (2)". The copy leaves
                                // the shared DataField unchanged.
                                DataField fieldCopy = field.Copy();
                                fieldCopy.name += " (" + (m + 1) + ")";
                                unionManufFields.Add(fieldCopy);
                            }
                        }
                    }
                }
            }

            // The per-part manufacturer table is optional in the configuration, and its fields are
            // gathered only when it and its field list exist.
            if (Global.Configuration.ComponentManufacturerPartTable != null && Global.Configuration.ComponentManufacturerPartTable.Fields != null)
            {
                foreach (DataField field in Global.Configuration.ComponentManufacturerPartTable.Fields)
                {
                    if (field.isSearchable && !unionPerPartManufFields.HasField(field))
                    {
                        unionPerPartManufFields.Add(field);
                    }
                }
            }


            //sort components fields
            List<DataField> searchCompFields = new List<DataField>(unionCompFields);
            searchCompFields.Sort();

            ListItemCollection searchableFields = new ListItemCollection();

            //add sorted list into collection
            for (int i = 0; i < searchCompFields.Count; i++)
            {
                // The item text is the field name and the value encodes type, id and name, for
                // example "C|12|Voltage".
                searchableFields.Add(new ListItem(searchCompFields[i].name, "C|" + searchCompFields[i].id + "|" + searchCompFields[i].name));
            }

            // The per-part group and its separator appear only when that table contributed at
            // least one searchable field.
            if (Global.Configuration.ComponentManufacturerPartTable != null && Global.Configuration.ComponentManufacturerPartTable.Fields != null && unionPerPartManufFields.Count > 0)
            {
                searchableFields.Add(new ListItem(COMP_MFR_SEPERATOR, ""));
                List<DataField> searchPerPartManufFields = new List<DataField>(unionPerPartManufFields);
                searchPerPartManufFields.Sort();
                foreach (DataField field in searchPerPartManufFields)
                {
                    searchableFields.Add(new ListItem(field.name, "CM|" + field.id + "|" + field.name));
                }
            }


            // The manufacturer separator is added even when there are no manufacturer fields.
            searchableFields.Add(new ListItem(MFR_SEPERATOR, ""));
            //sort manufacturer fields
            List<DataField> searchManufFields = new List<DataField>(unionManufFields);
            searchManufFields.Sort();

            //add sorted list into collection
            for (int i = 0; i < searchManufFields.Count; i++)
            {
                searchableFields.Add(new ListItem(searchManufFields[i].name, "M|" + searchManufFields[i].id + "|" + searchManufFields[i].name));
            }

            unionCompFields.Clear();
            unionManufFields.Clear();
            searchManufFields.Clear();

            return searchableFields;
        }

        /// <summary>
        /// Creates AdditionalCount drop-downs with IDs AdditionalField0 to AdditionalField(n-1),
        /// each paired with a ListSearchExtender that targets it by that ID. A line break goes
        /// between pairs but not after the last one. The remove, update, export and Excel controls
        /// are enabled only when at least one drop-down exists.
        /// </summary>
        protected void BuildAdditionalControls()
        {
            additionalFieldList = new DropDownList[AdditionalCount];
            additionalFieldListSearchExtender = new ListSearchExtender[AdditionalCount];
            AdditionalControls.Controls.Clear();
            for (int i = 0; i < AdditionalCount; i++)
            {
                additionalFieldList[i] = new DropDownList();
                additionalFieldList[i].ID = "AdditionalField" + i;
                additionalFieldList[i].Enabled = true;
                additionalFieldListSearchExtender[i] = new ListSearchExtender();
                additionalFieldListSearchExtender[i].ID = "additionalFieldListSearchExtender" + i;
                additionalFieldListSearchExtender[i].TargetControlID = "AdditionalField" + i;
                AdditionalControls.Controls.Add(additionalFieldList[i]);
                AdditionalControls.Controls.Add(additionalFieldListSearchExtender[i]);
                if (i < AdditionalCount - 1)
                {
                    AdditionalControls.Controls.Add(new LiteralControl("<br>"));
                }
            }

            cmdRemoveField.Enabled = AdditionalCount > 0;
            updateBomBtn.Enabled = AdditionalCount > 0;
            cmdExport.Enabled = AdditionalCount > 0;
            cbExcel.Enabled = AdditionalCount > 0;
        }

        /// <summary>
        /// A posted form value takes precedence over the query string. When the key is in neither,
        /// an empty string is returned, so callers can test Length without a null check.
        /// </summary>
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

        protected void updateBomBtn_Click(object sender, System.EventArgs e)
        {
            bomGV.DataSource = UpdateBom();
            bomGV.DataBind();
        }

        /// <summary>
        /// Reloads the saved CSV and collects the chosen fields, with the configured part number
        /// field always first. It then asks the adapter to fill in the selected fields for each row
        /// keyed by the chosen part number column. When there is no file or no extra field, it
        /// returns an empty table and sets an error label.
        /// </summary>
        protected DataTable UpdateBom()
        {
            string primaryKeyField;
            string fieldName = "";
            string fieldId = "";
            SearchField searchField;
            List<SearchField> dataFields = new List<SearchField>();
            DataTable bom = new DataTable();

            primaryKeyField = partNumberFieldDDL.SelectedValue;
            if (bomFile == null)
            {
                bomErrorLbl.Text = "You did not specify a file to upload.";
                return new DataTable();
            }
            bom = GetBaseData(bomFile);

            // Because this entry is always present, a count of 1 below means no extra field was
            // mapped.
            dataFields.Add(new SearchField(Global.Configuration.ComponentPartNumberField, SearchFieldType.Component));

            for (int i = 0; i < additionalFieldList.Length; i++)
            {
                fieldName = "";
                fieldId = "";

                fieldName = additionalFieldList[i].SelectedItem.Text;
                if (fieldName != MFR_SEPERATOR)
                {
                    string[] idName;
                    string[] charSeparators = new string[] { "|" };
                    SearchFieldType searchFieldType;
                    string val = additionalFieldList[i].SelectedItem.Value;
                    // Only values with exactly three parts are used. An empty separator value
                    // gives one part and is skipped, and a name that contains "|" would give more
                    // than three parts and be skipped as well.
                    if ((idName = val.Split(charSeparators, System.StringSplitOptions.None)).Length == 3)
                    {
                        switch (idName[0])
                        {
                            case "C":
                                searchFieldType = SearchFieldType.Component;
                                break;
                            case "CM":
                                searchFieldType = SearchFieldType.ComponentManufacturer;
                                break;
                            case "M":
                                searchFieldType = SearchFieldType.Manufacturer;
                                break;
                            default:
                                // Any other prefix falls back to Component.
                                searchFieldType = SearchFieldType.Component;
                                break;
                        }

                        fieldId = idName[1];
                        fieldName = idName[2];


                        searchField = new SearchField(fieldId, fieldName, searchFieldType);
                        // Choosing the same field in two drop-downs adds it once, as judged by
                        // SearchField's equality.
                        if (!dataFields.Contains(searchField))
                        {
                            dataFields.Add(searchField);
                        }
                    }
                }
            }

            if (dataFields.Count <= 1)
            {
                configErrorLbl.Text = "No Fields Mapped";
                configErrorLbl.Visible = true;
                return new DataTable();
            }
            configErrorLbl.Visible = false;


            // The base rows are passed by reference together with the chosen key column name and
            // field list.
            return Global.dbAdapter.AdvancedExport(ref bom, primaryKeyField, dataFields);
        }

        protected void ExportSearchResults(object sender, EventArgs e)
        {
            DataTable bom;
            // The download name is the uploaded file's name plus "_U", so "parts.csv" becomes
            // "parts_U.csv". When there is no file, GetFileNameWithoutExtension returns null and
            // the name falls back to "BOM.csv".
            string filename = Path.GetFileNameWithoutExtension(bomFile);
            if (filename != null && filename.Trim() != "")
            {
                filename += "_U";
            }
            else
            {
                filename = "BOM";
            }
            // Without a file or mapped fields, UpdateBom returns an empty table, and that table is
            // what gets written.
            bom = UpdateBom();

            Response.ClearHeaders();
            Response.ClearContent();
            Response.ContentType = "text/csv";
            Response.AddHeader("Content-Disposition", "inline;filename=" + filename + ".csv");
            Response.Write(CSV.CreateCSV(bom, Global.Configuration.ImportExportSeparator, true, cbExcel.Checked));
            Response.Flush();
            // Ending the response stops page processing, so no page markup follows the CSV
            // content.
            Response.End();
        }

        protected void clearUploadButton_Click(object sender, EventArgs e)
        {
            // Deletes every file in the user's folder and empties the grid, but keeps the folder
            // and the extra-field drop-downs.
            savePath = Server.MapPath("~") + "\\BOMs\\" + User.Identity.Name + "\\";

            if (Directory.Exists(savePath))
            {
                //Search the Save path for bom files and delete... we want to remove the BOMs for this user
                string[] filesInSaveDirectory = Directory.GetFiles(savePath);
                foreach (string file in filesInSaveDirectory)
                {
                    File.Delete(file);
                }
            }

            //Clear out existing data from the listing..
            bomGV.DataSource = null;
            bomGV.DataBind();
        }
    }
}
