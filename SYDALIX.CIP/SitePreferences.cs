using System;

namespace SYDALIX.CIP
{
    /// <summary>
    /// The site's e-mail notification settings, kept in the Properties table. They are read when
    /// the object is made and written back by Update.
    /// </summary>
    public class SitePreferences
    {
        private const String EMAIL_ENABLED_PROPERTY = "EmailEnabled";
        private const String UPDATE_ALIAS_PROPERTY = "UpdateAlias";
        private const String INSERT_ALIAS_PROPERTY = "InsertAlias";
        private const String DELETE_ALIAS_PROPERTY = "DeleteAlias";
        private const String TEMP_ASSIGNED_NOTIFY_PROPERTY = "TempAssignedNotify";

        public SitePreferences()
        {
            // A stored flag that is not "True" or "False" reads as off.
            bool parsedBool;
            Boolean.TryParse(Global.dbAdapter.GetProperty(EMAIL_ENABLED_PROPERTY, false.ToString()), out parsedBool);
            EmailEnabled = parsedBool;
            UpdateAlias = Global.dbAdapter.GetProperty(UPDATE_ALIAS_PROPERTY, "");
            InsertAlias = Global.dbAdapter.GetProperty(INSERT_ALIAS_PROPERTY, "");
            DeleteAlias = Global.dbAdapter.GetProperty(DELETE_ALIAS_PROPERTY, "");
            Boolean.TryParse(Global.dbAdapter.GetProperty(TEMP_ASSIGNED_NOTIFY_PROPERTY, false.ToString()), out parsedBool);
            TempAssignedNotify = parsedBool;
        }

        public bool EmailEnabled { get; set; }

        public string UpdateAlias { get; set; }

        public string InsertAlias { get; set; }

        public string DeleteAlias { get; set; }

        /// <summary>
        /// Whether a notice goes out when a temporary part number is assigned.
        /// </summary>
        public bool TempAssignedNotify { get; set; }

        public void Update()
        {
            Global.dbAdapter.SetProperty(EMAIL_ENABLED_PROPERTY, EmailEnabled.ToString());
            Global.dbAdapter.SetProperty(UPDATE_ALIAS_PROPERTY, UpdateAlias);
            Global.dbAdapter.SetProperty(INSERT_ALIAS_PROPERTY, InsertAlias);
            Global.dbAdapter.SetProperty(DELETE_ALIAS_PROPERTY, DeleteAlias);
            Global.dbAdapter.SetProperty(TEMP_ASSIGNED_NOTIFY_PROPERTY, TempAssignedNotify.ToString());
        }
    }
}
