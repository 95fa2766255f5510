using System;
using System.Collections.Generic;
using System.Data;

namespace SYDALIX.CIP
{
    /// <summary>
    /// A stored build rule: the XML of its blocks for one field. Table is empty for a rule on all
    /// component tables and BlockDelimiter is empty for none (both NULL in the database).
    /// </summary>
    public class BuildRule
    {
        public long ID;
        public string Table = "";
        public string Field = "";
        public string Rule = "";
        public string BlockDelimiter = "";
    }

    /// <summary>
    /// The build rules read from the database through Global.dbAdapter.
    /// </summary>
    public class BuildRuleList
    {
        private List<BuildRule> rules = new List<BuildRule>();

        public void Load()
        {
            rules.Clear();
            foreach (DataRow row in Global.dbAdapter.GetAllBuildRules().Rows)
            {
                BuildRule rule = new BuildRule();
                rule.ID = Convert.ToInt64(row["ID"]);
                rule.Table = Convert.ToString(row["Table"]);
                rule.Field = Convert.ToString(row["Field"]);
                rule.Rule = Convert.ToString(row["Rule"]);
                rule.BlockDelimiter = Convert.ToString(row["BlockDelimiter"]);
                rules.Add(rule);
            }
        }

        public int Count
        {
            get { return rules.Count; }
        }

        public BuildRule this[int index]
        {
            get { return rules[index]; }
        }

        /// <summary>
        /// The rule with this ID, or null when there is none.
        /// </summary>
        public BuildRule GetRuleByID(long id)
        {
            return rules.Find(delegate(BuildRule rule) { return rule.ID == id; });
        }
    }
}
