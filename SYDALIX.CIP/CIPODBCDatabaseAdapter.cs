/*
 * Provides the CIP web application's data layer over ODBC. It covers configuration tables, named
 * properties, saved searches, advanced search, build rules, temporary parts, component and
 * manufacturer parts with their links and audit history, mail and distributor sync. Four private
 * helpers build bracket-quoted SQL with positional "?" placeholders for generic select, insert,
 * update and delete. Most queries run through ExecuteReader or ExecuteNonQuery, each of which
 * opens a new connection from the "ConnectionString" app setting. Readers from ExecuteReader close
 * their connection when they are closed, so every caller must close them. Table and field names
 * come from Global.Configuration, user names from the current HttpContext, and SetProperty calls
 * are serialized through one static mutex.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI.WebControls;
using SYDALIX.CIP.DistributorSearch;

namespace SYDALIX.CIP
{
    /// <summary>
    /// No instance fields are declared, so an instance carries no state of its own. Calls made
    /// through Global.dbAdapter, as in CopyAsTemporaryPart and DistributorSync, reach whichever
    /// adapter is configured globally, which need not be this object.
    /// </summary>
    public class CIPODBCDatabaseAdapter : ICIPDatabase
    {
        #region Constants

        /// <summary>
        /// The name of the table the adapter is to use to store saved
        /// searches.
        /// </summary>
        private const string SAVED_SEARCH_TABLE = "SavedSearches";

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor for the SQL implementation.
        /// </summary>
        public CIPODBCDatabaseAdapter()
        {
        }

        #endregion

        #region Data Manipulation Helpers

        /// <summary>
        /// Returns a new, unopened connection on each call, reading the "ConnectionString" app
        /// setting every time. The caller opens and closes it; ExecuteReader hands the closing over
        /// to the reader it returns.
        /// </summary>
        private OdbcConnection GetConnection()
        {
            return new OdbcConnection( ConfigurationManager.AppSettings.Get( "ConnectionString" ) );
        }

        /// <summary>
        /// Rebuilds an ORDER BY list term by term so that each column name becomes one
        /// bracket-quoted identifier, while ordinals and ASC/DESC pass through. Example: "Part
        /// Number desc, 2, [A]]B]" becomes "[Part Number] DESC, 2, [A]]B]".
        /// </summary>
        private static string QuoteOrderByList( string order )
        {
            List<string> terms = new List<string>();

            foreach ( string part in order.Split( ',' ) )
            {
                string term = part.Trim();
                string direction = "";
                int ordinal;

                // A trailing ASC or DESC in any case, after whitespace, is cut off and kept
                // upper-cased. For "name desc" the term becomes "name" and the direction " DESC".
                Match dir = Regex.Match( term, @"\s+(ASC|DESC)$", RegexOptions.IgnoreCase );
                if ( dir.Success )
                {
                    direction = " " + dir.Groups[ 1 ].Value.ToUpperInvariant();
                    term = term.Substring( 0, dir.Index ).Trim();
                }

                // A term that parses as an int is a column position and is emitted without
                // brackets. AdvancedSearch's default "1, 2" takes this path.
                if ( int.TryParse( term, out ordinal ) )
                {
                    terms.Add( ordinal.ToString() + direction );
                    continue;
                }

                // One pair of outer brackets is removed and "]]" is turned back into "]". Input
                // that is already quoted is therefore not escaped twice when it is quoted again
                // below.
                if ( term.Length >= 2 && term.StartsWith( "[" ) && term.EndsWith( "]" ) )
                {
                    term = term.Substring( 1, term.Length - 2 ).Replace( "]]", "]" );
                }

                // An empty term throws ArgumentException naming "order". Examples are the piece
                // after the trailing comma in "1," and a bare "[]".
                if ( term.Length == 0 )
                {
                    throw new ArgumentException( "Invalid sort expression.", "order" );
                }

                // Every "]" is doubled inside the new brackets, so "a]b" becomes "[a]]b]" and the
                // term stays a single identifier.
                terms.Add( "[" + term.Replace( "]", "]]" ) + "]" + direction );
            }

            // Terms are rejoined with ", " in their original order.
            return String.Join( ", ", terms.ToArray() );
        }

        /// <summary>
        /// Accepts only the connector words AND, OR and NOT and parentheses, which join one search
        /// row to the next. It returns them upper-cased and single-spaced: "and not(" becomes "AND
        /// NOT (". Any other token throws ArgumentException naming "searchQuery", so the returned
        /// text never holds anything but those tokens.
        /// </summary>
        private static string NormalizeSearchCondition( string condition )
        {
            List<string> tokens = new List<string>();

            // Parentheses are padded with spaces before splitting, so "(OR)" yields three tokens
            // instead of one that would fail the check. Empty entries from repeated whitespace are
            // dropped.
            foreach ( string token in condition.Replace( "(", " ( " ).Replace( ")", " ) " ).Split( new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries ) )
            {
                string upper = token.ToUpperInvariant();
                if ( upper != "AND" && upper != "OR" && upper != "NOT" && upper != "(" && upper != ")" )
                {
                    throw new ArgumentException( "Invalid search condition.", "searchQuery" );
                }
                // A condition made only of whitespace yields no tokens, and the method returns "".
                tokens.Add( upper );
            }

            return String.Join( " ", tokens.ToArray() );
        }

        /// <summary>
        /// Opens a fresh connection, binds it to the command and returns an open reader whose
        /// connection closes when the reader closes; the caller owns that reader. If opening or
        /// executing throws OdbcException, the connection is closed before the exception is
        /// rethrown. Other exception types pass through without that close.
        /// </summary>
        private OdbcDataReader ExecuteReader( OdbcCommand cmd )
        {
            OdbcConnection conn = null;
            OdbcDataReader reader = null;

            try
            {
                conn = GetConnection();
                conn.Open();

                cmd.Connection = conn;
                
                // CommandBehavior.CloseConnection ties the connection's life to the reader. A
                // caller that never closes the reader leaves the connection open.
                reader = cmd.ExecuteReader( CommandBehavior.CloseConnection );
            }
            catch ( OdbcException ex )
            {
                if ( conn != null )
                {
                    conn.Close();
                }

                throw ex;
            }

            return reader;
        }

        /// <summary>
        /// Runs a command that returns no rows on its own connection, which the finally closes
        /// whatever happens. When the SupportsNonQuery flag is set, session settings and the audit
        /// user are applied on that same connection first, and the command then runs with
        /// ExecuteNonQuery. Otherwise the command runs through a reader that is closed at once
        /// without being read.
        /// </summary>
        private void ExecuteNonQuery( OdbcCommand cmd )
        {
            OdbcConnection conn = null;
            try
            {
                conn = GetConnection();
                conn.Open();

                cmd.Connection = conn;

                // The session statements below must run on conn, the connection cmd was just bound
                // to, because such settings last only for that session.
                if ( CIPProperties.SupportsNonQuery )
                {
                    // SET NOCOUNT ON stops the server from sending row-count messages for the
                    // statements that follow on this session.
                    OdbcCommand noCountCmd = new OdbcCommand( "SET NOCOUNT ON;", conn );
                    noCountCmd.ExecuteNonQuery();

                    // SET ARITHABORT ON makes an arithmetic overflow or a divide-by-zero end the
                    // query with an error on this session.
                    OdbcCommand arithAbortCmd = new OdbcCommand( "SET ARITHABORT ON;", conn );
                    arithAbortCmd.ExecuteNonQuery();

                    // Set the audit user
                    if ( HttpContext.Current != null )
                    {
                        // The current user's name is cast to VARBINARY(128) and stored as the
                        // session's CONTEXT_INFO. Server-side code running for the following
                        // command on this connection can read it there. The name is passed as a
                        // "?" parameter, not placed in the SQL text. Outside a web request
                        // HttpContext.Current is null and this step is skipped.
                        OdbcCommand ciCmd = new OdbcCommand( "DECLARE @CI VARBINARY(128); SELECT @CI = CAST(? AS VARBINARY(128)); SET CONTEXT_INFO @CI;", conn );
                        ciCmd.Parameters.AddWithValue( "CI", HttpContext.Current.User.Identity.Name );
                        ciCmd.ExecuteNonQuery();
                    }

                    // The caller's command runs last, after the session has been prepared.
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Without non-query support the command runs as a reader that is closed
                    // unread, so any rows it returns are discarded.
                    OdbcDataReader reader = cmd.ExecuteReader();
                    reader.Close();
                    reader.Dispose();
                }
            }
            finally
            {
                // conn is null only when GetConnection itself threw. Otherwise it is closed after
                // success and failure alike.
                if ( conn != null )
                {
                    conn.Close();
                }
            }
            
         }

        /// <summary>
        /// Convenience overload for selects without DISTINCT.
        /// </summary>
        private DataTable SelectFromTable( string tableID, List<string> selectFieldIDs, List<string> whereFieldIDs, List<object> parameters )
        {
            return SelectFromTable( tableID, selectFieldIDs, whereFieldIDs, parameters, false );
        }

        /// <summary>
        /// Builds "SELECT [DISTINCT] cols FROM [table] WHERE ... ORDER BY ..." from name lists,
        /// runs it and returns every row in a DataTable named after tableID. The where lists pair
        /// by index: field i is compared with parameters[i]. Example: ("Properties", ["Value"],
        /// ["Property"], ["X"]) gives "SELECT [Value] FROM [Properties] WHERE [Property] = ? ORDER
        /// BY [Property] ;" with the single bound value "X".
        /// </summary>
        private DataTable SelectFromTable( string tableID, List<string> selectFieldIDs, List<string> whereFieldIDs, List<object> parameters, bool distinct )
        {
            String cmdTemplate = "";
            String fieldPortion = "";
            String wherePortion = " WHERE ";
            String orderbyPortion = "ORDER BY ";
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            // Naming the DataTable after tableID lets GetCIPConfiguration look the tables up by
            // that name later.
            DataTable table = new DataTable( tableID );

            //This exception is unlikely to ever be thrown because tableID is only called internally not by the user.  Possibility of a user tampering with the data packet is very low.
            if ( tableID == null )
            {
                throw new ArgumentNullException( "tableID", "Argument tableID can not be null." );
            }

            //This exception is unlikely to ever be thrown because tableID is only called internally not by the user.  Possibility of a user tampering with the data packet is very low.
            if ( tableID.Equals( String.Empty ) )
            {
                throw new ArgumentException( "Argument tableID can not be an empty string.", "tableID" );
            }

            //This exception is unlikely to ever be thrown because WhereFieldIDs is a mutually dependant variable and it is unlikely that one would have a value while the other would be null.
            if ( whereFieldIDs != null && parameters != null && whereFieldIDs.Count != parameters.Count )
            {
                throw new ArgumentException( "Number of parameters must match the number of whereFieldIDs.", "parameters" );
            }

            //This exception is unlikely to ever be thrown because WhereFieldIDs is a mutually dependant variable and it is unlikely that one would have a value while the other would be null.
            if ( whereFieldIDs != null && parameters == null )
            {
                throw new ArgumentException( "Arugument parameters can not be null if whereFieldIDs is not null.", "parameters" );
            }

            //This exception is unlikely to ever be thrown because WhereFieldIDs is a mutually dependant variable and it is unlikely that one would have a value while the other would be null.
            if ( whereFieldIDs == null && parameters != null )
            {
                throw new ArgumentException( "Arugument whereFieldIDs can not be null if parameters is not null.", "whereFieldIDs" );
            }

            //--BEGIN COMMAND BUILDER
            //'SELECT [FIELD1], [FIELD2], ..., [FIELD N] FROM [TABLE] WHERE [WHERE FIELD 1] = ?, [WHERE FIELD 2] = ?, ..., [WHERE FIELD N] = ?
            //The "?" tokens are where the parameter values will eventually be filled in.
            if ( distinct )
            {
                cmdTemplate = "SELECT DISTINCT {0} FROM [{1}]";
            }
            else
            {
                cmdTemplate = "SELECT {0} FROM [{1}]";
            }

            //Build select list.
            if ( selectFieldIDs == null || selectFieldIDs.Count <= 0 )
            {
                fieldPortion = "*";
            }
            else
            {
                // Select fields are joined with ", " in list order, each wrapped in brackets.
                for ( int i = 0; i < selectFieldIDs.Count; i++ )
                {
                    if ( i > 0 )
                    {
                        fieldPortion += ", ";
                    }

                    fieldPortion += "[" + selectFieldIDs[i] + "]";
                }
            }

            // {0} receives the column list and {1} the table name, giving for example "SELECT
            // [Value] FROM [Properties]".
            cmdTemplate = String.Format( cmdTemplate, fieldPortion, tableID );

            //Build where clause.
            if ( whereFieldIDs != null && whereFieldIDs.Count > 0 )
            {
                for ( int i = 0; i < whereFieldIDs.Count; i++ )
                {
                    if ( i > 0 )
                    {
                        // The second and later conditions are joined with AND, and the ORDER BY
                        // list grows in step with ", ".
                        wherePortion += "AND ";
                        orderbyPortion += ", ";
                    }

                    // A DBNull parameter is written as "IS NULL", because "= NULL" never matches
                    // in SQL. No placeholder is written for it, and the parameter filler below
                    // skips the same entry, so placeholders and bound values stay aligned.
                    if ( parameters[i] == DBNull.Value )
                    {
                        wherePortion += "[" + whereFieldIDs[i] + "] IS NULL ";
                    }
                    else
                    {
                        wherePortion += "[" + whereFieldIDs[i] + "] = ? ";
                    }
                    
                    // Rows are sorted by the where columns themselves, in list order.
                    // ["Name","Global"] gives "ORDER BY [Name] , [Global] ".
                    orderbyPortion += "[" + whereFieldIDs[i] + "] ";
                }

                // The WHERE text is followed directly by the ORDER BY text.
                cmdTemplate += wherePortion + orderbyPortion;
            }

            cmdTemplate += ";";

            cmd = new OdbcCommand( cmdTemplate );
            //--END COMMAND BUILDER

            //--BEGIN PARAMTER FILLER
            if ( whereFieldIDs != null && parameters != null )
            {
                // ODBC binds "?" placeholders by position. The names given to AddWithValue are
                // only labels, and the values must be added in the same order as their
                // placeholders.
                for ( int i = 0; i < whereFieldIDs.Count && i < parameters.Count; i++ )
                {
                    // The entries skipped here are exactly those written as IS NULL above.
                    if ( parameters[i] != DBNull.Value )
                    {
                        cmd.Parameters.AddWithValue( whereFieldIDs[i], parameters[i] );
                    }
                }
            }
            //--END PARAMETER FILLER

            try
            {
                // Load reads every row. Closing the reader in the finally also closes the
                // connection opened inside ExecuteReader.
                reader = ExecuteReader( cmd );
                table.Load( reader );
            }
            finally
            {
                if ( reader != null )
                {
                    reader.Close();
                }
            }
            // A query that matches nothing still returns a table with its columns and no rows.
            return table;
        }

        /// <summary>
        /// Inserts values into a database table.
        /// 
        /// Note that the data inserted by this function was not sanitized by 
        /// the sanitation algorithm and will need to be sanitized later.  If 
        /// you bypass the libary data goes directly to the database including
        /// the value null sent to the database should have been sanitized 
        /// as well and should be removed if you do not use this library.
        /// </summary>
        /// <param name="tableID">The SQL table name to insert into. Example "Inventory"</param>
        /// <param name="fieldIDs">The names of the fields that will directly recieve the data should be inserted in the same order as values is inserted. Example [0] = "LowercaseResistorsValue"</param>
        /// <param name="values">The information that is actually to be written to the cooresponding field. Example [0] = "32.56K"</param>
        private void InsertIntoTable( string tableID, List<string> fieldIDs, List<object> values )
        {
            // Builds "INSERT INTO [table] ( [f1], [f2] ) VALUES ( ?, ? );" from the pairs left
            // after empty values are removed, then runs it through ExecuteNonQuery. Example:
            // fields [Table, Field, Rule] with values ["R", "", "x"] give "INSERT INTO
            // [BuildRules] ( [Table], [Rule] ) VALUES ( ?, ? );". That removal changes the
            // caller's two lists in place.
            string cmdTemplate = "";
            string columnPortion = "";
            string valuePortion = "";
            OdbcCommand cmd = null;

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( tableID == null )
            {
                throw new ArgumentNullException( "tableID", "Argument tableID can not be null." );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( tableID.Equals( String.Empty ) )
            {
                throw new ArgumentException( "Argument tableID can not be an empty string.", "tableID" );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( fieldIDs == null )
            {
                throw new ArgumentNullException( "fieldIDs", "Argument fieldIDs can not be null." );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( fieldIDs.Count <= 0 )
            {
                throw new ArgumentException( "Argument fieldIDs can not be empty.", "fieldIDs" );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( values == null )
            {
                throw new ArgumentNullException( "values", "Argument values can not be null." );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( values.Count <= 0 )
            {
                throw new ArgumentException( "Argument values can not be empty.", "values" );
            }

            //This exception is unlikely to ever be thrown, externally exposed function SaveTemporaryPartData should always pass proper length arrays
            if ( fieldIDs.Count != values.Count )
            {
                throw new ArgumentException( "Number of fieldIDs and values must match." );
            }

            //--BEGIN COLLECT NOT EMPTY ENTIRES
            //This is dependent on the way that the CIPWebService SaveTemporaryPartData Method, if the method is implemented differently this code may be required.
            for ( int i = 0; i < fieldIDs.Count; )
            {
                // A null entry, as opposed to DBNull, makes ToString throw NullReferenceException.
                if ( String.IsNullOrEmpty( values[i].ToString() ) )
                {
                    values.Remove( values[i] );
                    fieldIDs.Remove( fieldIDs[i] );
                }
                else
                {
                    i++;
                }
            }
            //--END COLLECT NOT EMPTY ENTIRES

            //--BEGIN COMMAND BUILDER
            //'INSERT INTO [TABLE] ( [FIELD1], [FIELD2], ..., [FIELD N] ) VALUES ( ?, ?, ..., ? )
            //The "?" tokens are where the parameter values will eventually be filled in.
            cmdTemplate = "INSERT INTO [{0}] ( {1} ) VALUES ( {2} );";

            // Columns and placeholders are built in the same loop, so the i-th column always meets
            // the i-th "?".
            for ( int i = 0; i < fieldIDs.Count; i++ )
            {
                if ( i > 0 )
                {
                    columnPortion += ", ";
                    valuePortion += ", ";
                }

                columnPortion += "[" + fieldIDs[i] + "]";
                valuePortion += "?";
            }

            // {0} is the table, {1} the column list and {2} the placeholders.
            cmdTemplate = String.Format( cmdTemplate, tableID, columnPortion, valuePortion );

            cmd = new OdbcCommand( cmdTemplate );
            //--END COMMAND BUILDER

            //--BEGIN PARAMETER FILLER

            for ( int i = 0; i < fieldIDs.Count && i < values.Count; i++ )
            {
                // Values are bound in field order to match the placeholders; the names are labels
                // only.
                cmd.Parameters.AddWithValue( fieldIDs[i], values[i] );
            }

            //--END PARAMETER FILLER

            ExecuteNonQuery( cmd );
        }

        /// <summary>
        /// Generic table update function.
        /// </summary>
        /// <param name="tableID">The name of the table to update.</param>
        /// <param name="updateFieldIDs">A list of the names of the fields to update.</param>
        /// <param name="values">The values to update.)</param>
        /// <param name="whereFieldIDs">A list of the where field names.</param>
        /// <param name="parameters">The where clause parameters.</param>
        private void UpdateTable( string tableID, List<string> updateFieldIDs, List<object> values, List<string> whereFieldIDs, List<object> parameters )
        {
            // Builds "UPDATE [table] SET [a] = ?, [b] = ? WHERE [k] = ? AND ...;" and runs it.
            // Example: updating Rule and BlockDelimiter where ID = 7 binds the two new values
            // first and 7 last. With no where fields, every row in the table is updated. Unlike
            // InsertIntoTable, empty strings are written as given, and a DBNull value sets its
            // column to NULL.
            String cmdTemplate = "";
            String wherePortion = " WHERE ";
            OdbcCommand cmd = null;

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( tableID == null )
            {
                throw new ArgumentNullException( "tableID", "Argument tableID can not be null." );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( tableID.Equals( String.Empty ) )
            {
                throw new ArgumentException( "Argument tableID can not be an empty string.", "tableID" );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( updateFieldIDs == null )
            {
                throw new ArgumentNullException( "fieldIDs", "Argument fieldIDs can not be null." );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( updateFieldIDs.Count <= 0 )
            {
                throw new ArgumentException( "Argument fieldIDs can not be empty.", "fieldIDs" );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( values == null )
            {
                throw new ArgumentNullException( "values", "Argument values can not be null." );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( values.Count <= 0 )
            {
                throw new ArgumentException( "Argument values can not be empty.", "values" );
            }

            //This exception is unlikely to ever be thrown, externally exposed function SaveTemporaryPartData should always pass proper length arrays
            if ( updateFieldIDs.Count != values.Count )
            {
                throw new ArgumentException( "Number of updateFieldIDs and values must match" );
            }

            //This exception is unlikely to ever be thrown because tableID is only called internally not by the user.  Possibility of a user tampering with the data packet is very low.
            if ( whereFieldIDs != null && parameters != null && whereFieldIDs.Count != parameters.Count )
            {
                throw new ArgumentException( "Number of parameters must match the number of whereFieldIDs.", "parameters" );
            }

            //This exception is unlikely to ever be thrown because WhereFieldIDs is a mutually dependant variable and it is unlikely that one would have a value while the other would be null.
            if ( whereFieldIDs != null && parameters == null )
            {
                throw new ArgumentException( "Arugument parameters can not be null if whereFieldIDs is not null.", "parameters" );
            }

            //This exception is unlikely to ever be thrown because WhereFieldIDs is a mutually dependant variable and it is unlikely that one would have a value while the other would be null.
            if ( whereFieldIDs == null && parameters != null )
            {
                throw new ArgumentException( "Arugument whereFieldIDs can not be null if parameters is not null.", "whereFieldIDs" );
            }

            //--BEGIN COMMAND BUILDER
            //'UPDATE [TABLE] SET [U_FIELD 1] = ?, [U_FIELD 2] = ?, ..., [U_FIELD N] = ? WHERE [WHERE FIELD 1] = ?, [WHERE FIELD 2] = ?, ..., [WHERE FIELD N] = ?
            //The "?" tokens are where the parameter values will eventually be filled in.
            cmdTemplate = "UPDATE [" + tableID + "] SET ";

            for ( int i = 0; i < updateFieldIDs.Count; i++ )
            {
                //Add "," for the next parameter-value pair.
                if ( i > 0 )
                {
                    cmdTemplate += ", ";
                }

                // Each update column gets its own placeholder. The values are bound in the same
                // order below.
                cmdTemplate += "[" + updateFieldIDs[i] + "] = ?";
            }

            // The WHERE clause is added only for a non-empty where list.
            if ( whereFieldIDs != null && whereFieldIDs.Count > 0 )
            {
                for ( int i = 0; i < whereFieldIDs.Count; i++ )
                {

                    if ( i > 0 )
                    {
                        wherePortion += " AND ";
                    }

                    // As in SelectFromTable, a DBNull where value becomes IS NULL and gets no
                    // placeholder.
                    if ( parameters[i] == DBNull.Value )
                    {
                        wherePortion += "[" + whereFieldIDs[i] + "] IS NULL";
                    }
                    else
                    {
                        wherePortion += "[" + whereFieldIDs[i] + "] = ?";
                    }
                }

                cmdTemplate += wherePortion;
            }

            cmdTemplate += ";";

            cmd = new OdbcCommand( cmdTemplate );
            //--END COMMAND BUILDER

            //--BEGIN PARAMETER FILLER
            for ( int i = 0; i < updateFieldIDs.Count && i < values.Count; i++ )
            {
                // The "U_" and "W_" prefixes only label the parameters. Order is what binds them:
                // set values first, where values after, matching their places in the text.
                cmd.Parameters.AddWithValue( "U_" + updateFieldIDs[i], values[i] );
            }

            if ( whereFieldIDs != null && parameters != null )
            {
                for ( int i = 0; i < whereFieldIDs.Count && i < parameters.Count; i++ )
                {
                    // The DBNull entries skipped here are the ones written as IS NULL.
                    if ( parameters[i] != DBNull.Value )
                    {
                        cmd.Parameters.AddWithValue( "W_" + whereFieldIDs[i], parameters[i] );
                    }
                }
            }
            //--END PARAMETER FILLER

            ExecuteNonQuery( cmd );
        }

        /// <summary>
        /// Generic table delete function.
        /// </summary>
        /// <param name="tableID">The name of the table from which to delete rows.</param>
        /// <param name="whereFieldIDs">The where clause fields.</param>
        /// <param name="parameters">The where clause field parameters.</param>
        private void DeleteFromTable( string tableID, List<string> whereFieldIDs, List<object> parameters )
        {
            // Builds "DELETE FROM [table] WHERE [k] = ? AND ...;" and runs it. A null or empty
            // where list produces a bare "DELETE FROM [table];", which removes every row. DBNull
            // where values become IS NULL with no bound parameter. Example: ["Name","Global"] with
            // ["S", true] gives "DELETE FROM [SavedSearches] WHERE [Name] = ? AND [Global] = ?;".
            string cmdTemplate = "";
            string wherePortion = " WHERE ";
            OdbcCommand cmd = null;

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( tableID == null )
            {
                throw new ArgumentNullException( "tableID", "Argument tableID can not be null." );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( tableID.Equals( String.Empty ) )
            {
                throw new ArgumentException( "Argument tableID can not be an empty string.", "tableID" );
            }

            //This exception is unlikely to ever be thrown, an externally exposed function SaveTemporaryPart would require this funciton to throw it
            if ( whereFieldIDs != null && parameters != null && whereFieldIDs.Count != parameters.Count )
            {
                throw new ArgumentException( "Number of parameters must match the number of whereFieldIDs.", "parameters" );
            }

            if ( whereFieldIDs != null && parameters == null )
            {
                throw new ArgumentException( "Arugument parameters can not be null if whereFieldIDs is not null.", "parameters" );
            }

            if ( whereFieldIDs == null && parameters != null )
            {
                throw new ArgumentException( "Arugument whereFieldIDs can not be null if parameters is not null.", "whereFieldIDs" );
            }

            //--BEGIN COMMAND BUILDER
            //'DELETE FROM [TABLE] WHERE [WHERE FIELD 1] = ?, [WHERE FIELD 2] = ?, ..., [WHERE FIELD N] = ?
            //The "?" tokens are where the parameter values will eventually be filled in.
            cmdTemplate = "DELETE FROM [" + tableID + "]";

            if ( whereFieldIDs != null && whereFieldIDs.Count > 0 )
            {
                for ( int i = 0; i < whereFieldIDs.Count; i++ )
                {
                    if ( i > 0 )
                    {
                        wherePortion += " AND ";
                    }

                    if ( parameters[i] == DBNull.Value )
                    {
                        wherePortion += "[" + whereFieldIDs[i] + "] IS NULL";
                    }
                    else
                    {
                        wherePortion += "[" + whereFieldIDs[i] + "] = ?";
                    }
                }

                cmdTemplate += wherePortion;
            }

            cmdTemplate += ";";

            cmd = new OdbcCommand( cmdTemplate );
            //--END COMMAND BUILDER

            //--BEGIN PARAMTER FILLER
            if ( whereFieldIDs != null && parameters != null )
            {
                for ( int i = 0; i < whereFieldIDs.Count && i < parameters.Count; i++ )
                {
                    if ( parameters[i] != DBNull.Value )
                    {
                        // Values are bound in where-list order to match their placeholders.
                        cmd.Parameters.AddWithValue( whereFieldIDs[i], parameters[i] );
                    }
                }
            }
            //--END PARAMETER FILLER

            ExecuteNonQuery( cmd );
        }

        #endregion

        #region Configuration Management

        /// <summary>
        /// Being static, one mutex is shared by every adapter instance in the process. It is
        /// unnamed, so it orders SetProperty calls only within this process. SetProperty is its
        /// only user here.
        /// </summary>
        static Mutex setPropertyMutex = new Mutex();

        #region Configuration DataSet

        /// <summary>
        /// Loads both configuration tables in full into one DataSet named "CIPConfiguration".
        /// Primary keys are set so that SaveCIPConfiguration can later match rows with Rows.Find. A
        /// "Table_Fields" relation links each field row to its table row by TableID.
        /// </summary>
        public DataSet GetCIPConfiguration()
        {
            DataSet cipConfiguration = new DataSet( "CIPConfiguration" );

            DataTable cipInformationTables = SelectFromTable( "CIPInformationTables", null, null, null );
            // TableID alone identifies a table row.
            cipInformationTables.PrimaryKey = new DataColumn[] { cipInformationTables.Columns[ "TableID" ] };
            cipConfiguration.Tables.Add( cipInformationTables );

            DataTable cipInformationFields = SelectFromTable( "CIPInformationFields", null, null, null );
            // A field row is keyed by TableID plus ColumnID, so the same ColumnID may appear under
            // different tables.
            cipInformationFields.PrimaryKey = new DataColumn[] { cipInformationFields.Columns[ "TableID" ], cipInformationFields.Columns[ "ColumnID" ] };
            cipConfiguration.Tables.Add( cipInformationFields );

            // The final false creates no constraints, so a field row whose TableID has no table
            // row still loads without error.
            DataRelation tableFieldsRelation = new DataRelation( "Table_Fields",
                new DataColumn[] { cipInformationTables.Columns[ "TableID" ] },
                new DataColumn[] { cipInformationFields.Columns[ "TableID" ] }, false );

            cipConfiguration.Relations.Add( tableFieldsRelation );

            return cipConfiguration;
        }

        /// <summary>
        /// Writes an edited configuration DataSet back to the database on one connection. For each
        /// table it fills the current database rows, overlays the incoming rows with Upsert, marks
        /// rows missing from the incoming set as deleted, and lets an OdbcDataAdapter send the
        /// resulting inserts, updates and deletes. Tables are written before fields, in separate
        /// Update calls with no transaction around them. Errors are logged with their whole
        /// inner-exception chain and rethrown, and CIPConfiguration.Unload runs either way.
        /// </summary>
        public void SaveCIPConfiguration( DataSet cipConfiguration )
        {
            OdbcConnection cipConnection = null;
            try
            {
                cipConnection = GetConnection();
                cipConnection.Open();

                
                // OdbcCommandBuilder derives INSERT, UPDATE and DELETE statements from this
                // SELECT's schema. The bracket prefix and suffix make it quote names the same way
                // the rest of the class does.
                OdbcDataAdapter tablesAdapter = new OdbcDataAdapter( "SELECT * FROM [CIPInformationTables];", cipConnection );
                OdbcCommandBuilder tablesBuilder = new OdbcCommandBuilder( tablesAdapter );
                tablesBuilder.QuotePrefix = "[";
                tablesBuilder.QuoteSuffix = "]";

                DataTable cipInformationTables = new DataTable( "CIPInformationTables" );
                tablesAdapter.Fill( cipInformationTables );
                // The key must be set before Load, because Upsert matches incoming rows to
                // existing ones by primary key. Without a key, every incoming row would be
                // appended.
                cipInformationTables.PrimaryKey = new DataColumn[] { cipInformationTables.Columns[ "TableID" ] };
                // Upsert changes the current values of matched rows, making them Modified, and
                // adds unmatched rows as Added. The database values are kept as the original
                // version that the generated UPDATE compares against.
                cipInformationTables.Load( cipConfiguration.Tables[ "CIPInformationTables" ].CreateDataReader(), LoadOption.Upsert );
                // Upsert keeps rows that the configuration no longer holds, so those are deleted
                foreach ( DataRow tableRow in cipInformationTables.Select() )
                {
                    // Select() returned a snapshot array, so rows can be deleted while looping
                    // over it. Rows.Find needs a primary key on the incoming table: the DataSet
                    // from GetCIPConfiguration has one, and a table without one makes Find throw
                    // MissingPrimaryKeyException.
                    if ( cipConfiguration.Tables[ "CIPInformationTables" ].Rows.Find( tableRow[ "TableID" ] ) == null )
                    {
                        // Delete only marks the row, and the adapter later issues a DELETE for it.
                        tableRow.Delete();
                    }
                }

                // The commands are fetched and assigned explicitly; false gives their parameters
                // positional names instead of column-based ones.
                tablesAdapter.InsertCommand = tablesBuilder.GetInsertCommand( false );
                tablesAdapter.UpdateCommand = tablesBuilder.GetUpdateCommand( false );
                tablesAdapter.DeleteCommand = tablesBuilder.GetDeleteCommand( false );

                // Unchanged rows send nothing; each changed row sends one statement.
                tablesAdapter.Update( cipInformationTables );

                // The field rows go through the same fill, upsert, delete-marking and update
                // steps.
                OdbcDataAdapter fieldsAdapter = new OdbcDataAdapter( "SELECT * FROM [CIPInformationFields];", cipConnection );
                OdbcCommandBuilder fieldsBuilder = new OdbcCommandBuilder( fieldsAdapter );
                fieldsBuilder.QuotePrefix = "[";
                fieldsBuilder.QuoteSuffix = "]";

                DataTable cipInformationFields = new DataTable( "CIPInformationFields" );
                fieldsAdapter.Fill( cipInformationFields );
                cipInformationFields.PrimaryKey = new DataColumn[] { cipInformationFields.Columns[ "TableID" ], cipInformationFields.Columns[ "ColumnID" ] };
                cipInformationFields.Load( cipConfiguration.Tables[ "CIPInformationFields" ].CreateDataReader(), LoadOption.Upsert );
                foreach ( DataRow fieldRow in cipInformationFields.Select() )
                {
                    // Key values are passed in the same order as the composite primary key:
                    // TableID, then ColumnID.
                    if ( cipConfiguration.Tables[ "CIPInformationFields" ].Rows.Find( new object[] { fieldRow[ "TableID" ], fieldRow[ "ColumnID" ] } ) == null )
                    {
                        fieldRow.Delete();
                    }
                }

                fieldsAdapter.InsertCommand = fieldsBuilder.GetInsertCommand( false );
                fieldsAdapter.UpdateCommand = fieldsBuilder.GetUpdateCommand( false );
                fieldsAdapter.DeleteCommand = fieldsBuilder.GetDeleteCommand( false );

                fieldsAdapter.Update( cipInformationFields );
            }
            catch ( Exception ex )
            {
                string exceptionMessage = "Error saving CIP Configuration";

                Exception mainEx = ex;
                // Walks the InnerException chain so the log holds every level, each with its
                // ToString, message and stack trace.
                while ( mainEx != null )
                {
                    exceptionMessage += System.Environment.NewLine + " -- Exception --> " + System.Environment.NewLine + mainEx.ToString() + System.Environment.NewLine + System.Environment.NewLine + " -- message --> " + System.Environment.NewLine + mainEx.Message + System.Environment.NewLine + System.Environment.NewLine + " -- stack --> " + System.Environment.NewLine + mainEx.StackTrace;
                    mainEx = mainEx.InnerException;
                }

                Global.Logger.LogCritical( exceptionMessage );
                // After logging, the exception is rethrown so callers still see the failure.
                throw ex;
            }
            finally
            {
                if ( cipConnection != null )
                {
                    cipConnection.Close();
                }

                // Unload sits in the finally, so it runs after a failed save as well as a
                // successful one.
                CIPConfiguration.Unload();
            }
        }
        #endregion

        #region CIP Properties

        /// <summary>
        /// Gets the value of a given property.
        /// </summary>
        /// <param name="property">The name of the property to retrive.</param>
        /// <returns>The value of the specified property.</returns>
        public string GetProperty( string property )
        {
            // Looks up one Properties row by its Property column and returns the first row's Value
            // as text. A missing property gives "", and so does a stored NULL Value, because
            // DBNull prints as empty.
            string value = "";
            DataTable dataTable = null;
            List<string> selectFieldIDs = new List<string>();
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            selectFieldIDs.Add( "Value" );

            whereFieldIDs.Add( "Property" );
            parameterValues.Add( property );

            dataTable = SelectFromTable( "Properties", selectFieldIDs, whereFieldIDs, parameterValues );

            if ( dataTable != null && dataTable.Rows.Count > 0 )
            {
                // If several rows share the name, the first row returned wins; SelectFromTable
                // orders them by Property only.
                value = dataTable.Rows[ 0 ][ "Value" ].ToString();
            }

          

            return value;
        }

        /// <summary>
        /// Performs the same lookup as the one-argument overload but returns defaultValue when no
        /// row exists. A row whose Value is NULL still returns "", not the default.
        /// </summary>
        public string GetProperty( string property, string defaultValue )
        {
            String value = defaultValue;

            DataTable propDT = null;
            List<string> propFieldIDs = new List<string>();
            List<string> propWhereIDs = new List<string>();
            List<object> paramValues = new List<object>();

            propFieldIDs.Add( "Value" );

            propWhereIDs.Add( "Property" );
            paramValues.Add( property );

            propDT = SelectFromTable( "Properties", propFieldIDs, propWhereIDs, paramValues );

            if ( propDT != null && propDT.Rows.Count > 0 )
            {
                value = propDT.Rows[ 0 ][ "Value" ].ToString();
            }

            return value;
        }

        /// <summary>
        /// Replaces a property by deleting every row with that name and inserting a new one. It
        /// holds the static mutex so that two callers in this process cannot interleave the two
        /// steps. The delete and the insert are separate statements on separate connections, so a
        /// reader elsewhere can briefly find no row and get its default.
        /// </summary>
        public void SetProperty( string property, string value )
        {
            List<string> propWhereIDs = new List<string>();
            List<object> paramValues = new List<object>();
            try
            {                //Mutex the setProperty method so that only one user at a time will be able to set a property.
                setPropertyMutex.WaitOne();
                propWhereIDs.Add( "Property" );
                paramValues.Add( property );

                DeleteFromTable( "Properties", propWhereIDs, paramValues );

                // The where lists are reused as the insert lists and now hold ["Property","Value"]
                // and [property, value]. InsertIntoTable drops an empty value, which leaves a row
                // holding only the Property column.
                propWhereIDs.Add( "Value" );
                paramValues.Add( value );

                InsertIntoTable( "Properties", propWhereIDs, paramValues );
            }
            finally
            {
                // ReleaseMutex must run on the thread that called WaitOne, and the finally in the
                // same call ensures that.
                setPropertyMutex.ReleaseMutex();
            }
        }


        #endregion

        #region Saved Searches

        /// <summary>
        /// Retrives a saved search.
        /// </summary>
        /// <param name="name">The unique name of the saved search.</param>
        /// <param name="global">Whether or not the saved search is user or 
        /// global level.</param>
        /// <returns></returns>
        public SavedSearch GetSearch( string name, bool global )
        {
            // Matches the row by Name and Global, and for a user-level search also by the current
            // user's name, so two users may hold searches with the same name. A missing row, or
            // XML whose deserialization throws InvalidOperationException, yields a SavedSearch
            // whose query is null.
            SearchQuery loadedSearch = null;

            List<string> selectFieldIDs = new List<string>();
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            selectFieldIDs.Add( "SearchQuery" );
            selectFieldIDs.Add( "Global" );

            whereFieldIDs.Add( "Name" );
            parameterValues.Add( name );

            whereFieldIDs.Add( "Global" );
            // Global is bound as a bool value.
            parameterValues.Add( global );

            if ( ! global )
            {
                whereFieldIDs.Add( "UserName" );
                // User-level lookups need a current HttpContext to read the user name.
                parameterValues.Add( HttpContext.Current.User.Identity.Name );
            }

            DataTable dataTable = SelectFromTable( SAVED_SEARCH_TABLE, selectFieldIDs, whereFieldIDs, parameterValues );

            if ( dataTable.Rows.Count > 0 )
            {
                // Only the first matching row is read.
                String searchQueryString = dataTable.Rows[ 0 ][ "SearchQuery" ].ToString();

                try
                {
                    loadedSearch = SearchQuery.XmlDeserialize( searchQueryString );
                }
                catch ( InvalidOperationException ) { }
            }

            // The returned object carries the requested global flag, not one read from the row.
            return new SavedSearch( loadedSearch, global );
        }

        /// <summary>
        /// Returns the SearchID of the saved search matched by the same name, Global and user
        /// filters as GetSearch. It returns -1 when no row matches or when the value does not parse
        /// as Int32.
        /// </summary>
        public int GetSearchID( string name, bool global )
        {
            int searchID = -1;

            List<string> selectFieldIDs = new List<string>();
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            selectFieldIDs.Add( "SearchID" );

            whereFieldIDs.Add( "Name" );
            parameterValues.Add( name );

            whereFieldIDs.Add( "Global" );
            parameterValues.Add( global );

            if ( !global )
            {
                whereFieldIDs.Add( "UserName" );
                parameterValues.Add( HttpContext.Current.User.Identity.Name );
            }

            DataTable dataTable = SelectFromTable( SAVED_SEARCH_TABLE, selectFieldIDs, whereFieldIDs, parameterValues );

            if ( dataTable.Rows.Count > 0 )
            {
                // The value is parsed from its text form, so any integer column type works. A
                // failed parse resets searchID to -1 explicitly, because TryParse leaves 0.
                if ( !Int32.TryParse( dataTable.Rows[ 0 ][ "SearchID" ].ToString(), out searchID) )
                {
                    searchID = -1;
                }
            }

            return searchID;
        }

        /// <summary>
        /// Retrives the saved searches for the current logged in user only.
        /// </summary>
        /// <returns>A list of saved searches for only the current logged in users.</returns>
        public List<SearchQuery> GetUsersSearches()
        {
            // Lists the current user's non-global searches. Any exception from the query is
            // swallowed and treated as no rows. Rows whose XML fails with
            // InvalidOperationException are skipped, so the list can be shorter than the row
            // count.
            List<SearchQuery> searches = new List<SearchQuery>();

            List<string> selectFieldIDs = new List<string>();
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            selectFieldIDs.Add( "SearchQuery" );

            whereFieldIDs.Add( "UserName" );
            parameterValues.Add( HttpContext.Current.User.Identity.Name );

            whereFieldIDs.Add( "Global" );
            parameterValues.Add( false );

            DataTable dataTable;
            try
            {
                dataTable = SelectFromTable( SAVED_SEARCH_TABLE, selectFieldIDs, whereFieldIDs, parameterValues );
            }
            catch ( Exception )
            {
                // The empty table has no "SearchQuery" column, but with no rows the loop never
                // reads it.
                dataTable = new DataTable();
            }
            
            foreach ( DataRow row in dataTable.Rows )
            {
                SearchQuery loadedSearch = null;
                String searchQueryString = row[ "SearchQuery" ].ToString();

                try
                {
                    loadedSearch = SearchQuery.XmlDeserialize( searchQueryString );
                }
                catch ( InvalidOperationException ) { }

                if ( loadedSearch != null )
                {
                    searches.Add( loadedSearch );
                }
            }

            return searches;
        }

        /// <summary>
        /// Retrive all the saved global searches.
        /// </summary>
        /// <returns>A list of global saved searches.</returns>
        public List<SearchQuery> GetGlobalSearches()
        {
            // Lists every search whose Global flag is true, whoever saved it. Unlike
            // GetUsersSearches, a query failure is not caught and reaches the caller; rows that
            // fail to deserialize are skipped.
            List<SearchQuery> searches = new List<SearchQuery>();

            List<string> selectFieldIDs = new List<string>();
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            selectFieldIDs.Add( "SearchQuery" );

            whereFieldIDs.Add( "Global" );
            parameterValues.Add( true );

            DataTable dataTable = SelectFromTable( SAVED_SEARCH_TABLE, selectFieldIDs, whereFieldIDs, parameterValues );

            foreach ( DataRow row in dataTable.Rows )
            {
                SearchQuery loadedSearch = null;
                String searchQueryString = row[ "SearchQuery" ].ToString();

                try
                {
                    loadedSearch = SearchQuery.XmlDeserialize( searchQueryString );
                }
                catch ( InvalidOperationException ) { }

                if ( loadedSearch != null )
                {
                    searches.Add( loadedSearch );
                }
            }

            return searches;
        }

        /// <summary>
        /// Returns true when at least one SavedSearches row matches the name and Global flag, plus
        /// the current user for user-level searches. SaveSearch uses it to choose between UPDATE
        /// and INSERT.
        /// </summary>
        public bool DoesSearchExist( string name, bool global )
        {
            bool exists = true;

            List<string> selectFieldIDs = new List<string>();
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            selectFieldIDs.Add( "Name" );

            whereFieldIDs.Add( "Name" );
            parameterValues.Add( name );

            whereFieldIDs.Add( "Global" );
            parameterValues.Add( global );

            if ( !global )
            {
                whereFieldIDs.Add( "UserName" );
                parameterValues.Add( HttpContext.Current.User.Identity.Name );
            }

            DataTable dataTable = SelectFromTable( SAVED_SEARCH_TABLE, selectFieldIDs, whereFieldIDs, parameterValues );

            if ( dataTable.Rows.Count <= 0 )
            {
                exists = false;
            }

            return exists;
        }

        /// <summary>
        /// Serializes the query to XML, then either updates the existing saved search with that
        /// name and scope or inserts a new one owned by the current user. Parameters are added in
        /// exactly the order their "?" marks appear, because ODBC binds by position. Types are set
        /// explicitly: Text for the XML, Bit for Global. The existence check and the write run as
        /// separate statements.
        /// </summary>
        public void SaveSearch( bool global, SearchQuery query )
        {
            string cmdTemplate;
            string wherePortion;
            OdbcCommand cmd = new OdbcCommand();
            OdbcParameter param;

            String serializedQueryString = query.XmlSerialize();

            if ( DoesSearchExist( query.Name, global ) )
            {
                // This is the update path, and its text depends on scope. Global gives "UPDATE
                // [SavedSearches] SET [SearchQuery] = ?, [UserName] = ? WHERE [Name] = ? AND
                // [Global] = ?;". User-level gives "... SET [SearchQuery] = ? WHERE [Name] = ? AND
                // [Global] = ? AND [UserName] = ?;".
                cmdTemplate = "UPDATE [SavedSearches] SET [SearchQuery] = ?";
                wherePortion = " WHERE [Name] = ? AND [Global] = ?";

                param = cmd.CreateParameter();
                param.OdbcType = OdbcType.Text;
                param.ParameterName = "@SearchQuery";
                param.Value = serializedQueryString;
                cmd.Parameters.Add( param );

                // For a global search the user name is a SET value, not a filter, so any user's
                // save overwrites the search and stores that user's name. This parameter must be
                // added before @Name so it fills the second placeholder.
                if ( global )
                {
                    cmdTemplate += ", [UserName] = ?";

                    param = cmd.CreateParameter();
                    param.OdbcType = OdbcType.VarChar;
                    param.ParameterName = "@UserName";
                    param.Value = HttpContext.Current.User.Identity.Name;
                    cmd.Parameters.Add( param );
                }

                param = cmd.CreateParameter();
                param.OdbcType = OdbcType.VarChar;
                param.ParameterName = "@Name";
                param.Value = query.Name;
                cmd.Parameters.Add( param );

                param = cmd.CreateParameter();
                param.OdbcType = OdbcType.Bit;
                param.ParameterName = "@Global";
                param.Value = global;
                cmd.Parameters.Add( param );

                // For a user-level search the user name filters the row instead, and it is bound
                // last, after @Global.
                if ( !global )
                {
                    wherePortion += " AND [UserName] = ?";

                    param = cmd.CreateParameter();
                    param.OdbcType = OdbcType.VarChar;
                    param.ParameterName = "@UserName";
                    param.Value = HttpContext.Current.User.Identity.Name;
                    cmd.Parameters.Add( param );
                }

                cmdTemplate = cmdTemplate + wherePortion + ";";

                cmd.CommandText = cmdTemplate;

                ExecuteNonQuery( cmd );
            }
            else
            {
                // This is the insert path. Four placeholders are bound in column order UserName,
                // Global, Name, SearchQuery, so the current user is stored even for a global
                // search.
                cmdTemplate = "INSERT INTO [SavedSearches] ( [UserName], [Global], [Name], [SearchQuery] ) VALUES ( ?, ?, ?, ? );";

                cmd.CommandText = cmdTemplate;

                param = cmd.CreateParameter();
                param.OdbcType = OdbcType.VarChar;
                param.ParameterName = "@UserName";
                param.Value = HttpContext.Current.User.Identity.Name;
                cmd.Parameters.Add( param );

                param = cmd.CreateParameter();
                param.OdbcType = OdbcType.Bit;
                param.ParameterName = "@Global";
                param.Value = global;
                cmd.Parameters.Add( param );

                param = cmd.CreateParameter();
                param.OdbcType = OdbcType.VarChar;
                param.ParameterName = "@Name";
                param.Value = query.Name;
                cmd.Parameters.Add( param );

                param = cmd.CreateParameter();
                param.OdbcType = OdbcType.Text;
                param.ParameterName = "@SearchQuery";
                param.Value = serializedQueryString;
                cmd.Parameters.Add( param );

                ExecuteNonQuery( cmd );
            }
        }

        public void DeleteSearch( string name, bool global )
        {
            // Deletes by name and scope through DeleteFromTable. A user-level delete also filters
            // on the current user's name, so it only reaches that user's searches. A global delete
            // removes the global search whoever saved it.
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            whereFieldIDs.Add( "Name" );
            parameterValues.Add( name );

            whereFieldIDs.Add( "Global" );
            parameterValues.Add( global );

            if ( !global )
            {
                whereFieldIDs.Add( "UserName" );
                parameterValues.Add( HttpContext.Current.User.Identity.Name );
            }

            DeleteFromTable( SAVED_SEARCH_TABLE, whereFieldIDs, parameterValues );
        }

        #endregion


        /// <summary>
        /// Runs an advanced search over the component tables.
        /// </summary>
        /// <param name="searchQuery">The query to use for the search.</param>
        /// <returns>A data table as specified by the search query.</returns>
        public DataTable AdvancedSearch( SearchQuery searchQuery )
        {
            // Passing a null order makes the other overload sort by the first two result columns.
            return AdvancedSearch( searchQuery, null );
        }

        /// <summary>
        /// Builds one SQL statement that UNIONs a SELECT DISTINCT over each chosen component table,
        /// runs it and returns the rows. Every branch starts with the table's name as a literal
        /// [Table] column, then lists the same result fields in the same order, with NULL wherever
        /// a table lacks a field, so the UNION columns line up. Search rows become WHERE predicates
        /// with "?" placeholders, and their values are collected in order across all branches.
        /// </summary>
        public DataTable AdvancedSearch( SearchQuery searchQuery, string order )
        {
            string cmdText;
            string fieldList;
            string where;
            ComponentTableList tables = new ComponentTableList();
            List<SearchField> fields = new List<SearchField>();
            // The ListItemCollection serves as an ordered list of pairs: Text holds the column
            // text as a label, and Value holds the value to bind.
            ListItemCollection parameterValues = new ListItemCollection();
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;
            DataTable datatable = new DataTable();

            // Order by the first two columns by default
            if ( String.IsNullOrEmpty( order ) || order.Trim() == "" )
            {
                // The [Table] literal comes first and the part number field second, so "1, 2"
                // sorts by table name and then by part number.
                order = "1, 2";
            }

            // A null, empty or "All" table searches every configured component table. Otherwise
            // only tables whose name equals searchQuery.Table exactly are searched.
            if ( String.IsNullOrEmpty( searchQuery.Table ) || searchQuery.Table.Equals( "All" ) )
            {
                tables.AddRange( Global.Configuration.ComponentTables );
            }
            else
            {
                foreach ( ComponentTable table in Global.Configuration.ComponentTables )
                {
                    if ( searchQuery.Table.Equals( table.name ) )
                    {
                        tables.Add( table );
                    }
                }
            }

            // Always include the part number field as a result column, even if it didn't get sent in
            fields.Add( new SearchField( Global.Configuration.ComponentPartNumberField,
                SearchFieldType.Component ) );

            // Only add a search field if the search query doesn't already
            // contain it.
            foreach ( SearchField column in searchQuery.Fields )
            {
                // A field equal to one already added, by SearchField's own equality, is skipped,
                // so a part number field sent by the caller is not listed twice.
                if ( ! fields.Contains( column ) )
                {
                    fields.Add( column );
                }
            }

            cmdText = "";

            foreach ( ComponentTable table in tables )
            {
                string column;

                where = "";

                // From the second table on, the branch starts with UNION. A plain UNION also drops
                // rows that are identical across branches.
                if ( !String.IsNullOrEmpty( cmdText ) )
                {
                    where += "UNION ";
                }

                where += "SELECT DISTINCT ";
                where += "'" + table.name.Replace( "'", "''" ) + "' AS [Table], ";

                fieldList = "";
                foreach ( SearchField field in fields )
                {
                    if ( !String.IsNullOrEmpty( fieldList ) )
                    {
                        fieldList += ", ";
                    }

                    // Need to make sure the field exists in this table
                    if ( field.Type == SearchFieldType.Component && table.HasField( field.ID, field.Name ) )
                    {
                        // A component field present in this table is read from the table under the
                        // field's display name, for example "[Res].[VAL] AS [Value]".
                        fieldList += "[" + table.id + "].[" + field.ID + "] AS [" + field.Name + "]";
                    }
                    else if ( field.Type == SearchFieldType.ComponentManufacturer &&
                        Global.Configuration.ComponentManufacturerPartTable != null &&
                        Global.Configuration.ComponentManufacturerPartTable.Fields.HasField( field.ID, field.Name ) )
                    {
                        // Component-manufacturer fields come from the "cm" join alias, and
                        // manufacturer fields from "m".
                        fieldList += "cm.[" + field.ID + "] AS [" + field.Name + "]";
                    }
                    else if ( field.Type == SearchFieldType.Manufacturer &&
                        Global.Configuration.ManufacturerTable.UsesTable && 
                        Global.Configuration.ManufacturerTable.Fields.HasField( field.ID, field.Name ) )
                    {
                        fieldList += "m.[" + field.ID + "] AS [" + field.Name + "]";
                    }
                    else
                    {
                        // A field this table cannot supply still takes its column slot as NULL,
                        // keeping the branch's column count and order equal to the other branches.
                        fieldList += "NULL AS [" + field.Name.Replace( "]", "]]" ) + "]";
                    }
                }

                where += fieldList + " ";

                where += " FROM [" + table.id + "] ";

                // Each part is joined to its manufacturer links by RowID = PartGUID, then to the
                // manufacturer rows by ManufacturerGUID. LEFT joins keep parts that have no
                // manufacturer, which then show NULL manufacturer columns. When manufacturer
                // columns are selected, a part with several manufacturers can appear once per
                // manufacturer.
                if ( Global.Configuration.ManufacturerTable.UsesTable )
                {
                    where += "LEFT JOIN [" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] cm ON ";
                    where += "[" + table.id + "].[RowID] = cm.[PartGUID] ";

                    where += "LEFT JOIN [" + Global.Configuration.ManufacturerTable.TableName + "] m ON ";
                    where += "m.[RowID] = cm.[ManufacturerGUID] ";
                }
                
                where += searchQuery.SearchRows.Count > 0 ? "WHERE " : "";

                // Each search row adds "column operator ? " followed by its normalized connector,
                // which joins it to the next row. Example: rows (Value, "contains", "10k", "AND")
                // and (Package, "equals", "0603", "") give "WHERE [Res].[Value] LIKE ? AND
                // [Res].[Package] = ? " with values "%10k%" and "0603".
                foreach ( SearchRow row in searchQuery.SearchRows )
                {
                    column = "";
                    String columnID = row.SearchField.ID;
                    String columnName = row.SearchField.Name;
                    SearchFieldType columnType = row.SearchField.Type;

                    // Need to make sure the field exists in this table
                    if ( columnType == SearchFieldType.Component && table.HasField( columnID, columnName ) )
                    {
                        // The same field checks as in the select list decide which source the
                        // predicate reads.
                        column = string.Format("[{0}].[{1}] ", table.id, columnID);
                    }
                    else if ( columnType == SearchFieldType.ComponentManufacturer &&
                        Global.Configuration.ComponentManufacturerPartTable != null &&
                        Global.Configuration.ComponentManufacturerPartTable.Fields.HasField( columnID, columnName ) )
                    {
                        column = "cm.[" + columnID + "] ";
                    }
                    else if ( columnType == SearchFieldType.Manufacturer &&
                        Global.Configuration.ManufacturerTable.UsesTable && 
                        Global.Configuration.ManufacturerTable.Fields.HasField( columnID, columnName ) )
                    {
                        column = "m.[" + columnID + "] ";
                    }
                    else
                    {
                        // A field the table lacks is compared as the empty literal ''. "contains
                        // data" then yields "'' IS NOT NULL AND '' <> ''", which is false and
                        // excludes every row of that table. "equals" with an empty value, by
                        // contrast, matches all of them.
                        column = "'' ";
                    }
                    

                    // MariaDB takes a backslash in a LIKE pattern as its escape, so one is doubled to match itself
                    string likeParameter = row.SearchParameter.Replace( "\\", "\\\\" );

                    // Operators are matched case-insensitively. An operator not listed adds
                    // neither a predicate nor a parameter for that row.
                    switch ( row.SearchOperator.ToLowerInvariant() )
                    {
                        case "equals":
                            where += column + "= ? " ;
                            // "equals" and "does not equal" bind the raw value. The LIKE variants
                            // below bind the value with its backslashes doubled and "%" added at
                            // the start, the end or both.
                            parameterValues.Add( new ListItem( column, row.SearchParameter ) );
                            break;
                        case "does not equal" :
                            where += column + "<> ? ";
                            parameterValues.Add( new ListItem( column, row.SearchParameter ) );
                            break;
                        case "starts with" :
                            where += column + "LIKE ? ";
                            // "starts with" with "R1" binds "R1%".
                            parameterValues.Add( new ListItem( column, likeParameter + "%" ) );
                            break;
                        case "does not start with" :
                            where += column + "NOT LIKE ? ";
                            parameterValues.Add( new ListItem( column, likeParameter + "%" ) );
                            break;
                        case "ends with" :
                            where += column + "LIKE ? ";
                            parameterValues.Add( new ListItem( column, "%" + likeParameter ) );
                            break;
                        case "does not end with" :
                            where += column + "NOT LIKE ? ";
                            parameterValues.Add( new ListItem( column, "%" + likeParameter ) );
                            break;
                        case "contains" :
                            where += column + "LIKE ? ";
                            parameterValues.Add( new ListItem( column, "%" + likeParameter + "%" ) );
                            break;
                        case "does not contain" :
                            where += column + "NOT LIKE ? ";
                            parameterValues.Add( new ListItem( column, "%" + likeParameter + "%" ) );
                            break;
                        // The two data tests compare against literals and bind nothing, so no
                        // value is added to the parameter list.
                        case "contains data" :
                            where += column + "IS NOT NULL AND " + column + "<> '' ";
                            break;
                        case "does not contain data" :
                            where += "( " + column + "IS NULL OR " + column + "= '' ) ";
                            break;
                    }

                    where += String.IsNullOrEmpty( row.SearchCondition ) ? "" : NormalizeSearchCondition( row.SearchCondition ) + " ";
                }

                cmdText += where;
            }    

            // Order by the requested columns
            cmdText += String.Format(" ORDER BY {0};", QuoteOrderByList( order ) );

            // The ORDER BY went through QuoteOrderByList, which throws on an empty term before any
            // query runs.
            cmd = new OdbcCommand( cmdText );
            // Values are bound in collection order. This matches placeholder order because
            // branches were appended in the same order their values were collected. With three
            // tables and two parameterized rows, six values are bound.
            for ( int i = 0; i < parameterValues.Count; i++ )
            {
                cmd.Parameters.AddWithValue( parameterValues[ i ].Text, parameterValues[ i ].Value );
            }

            // Closing the reader after Load also closes the connection.
            reader = ExecuteReader( cmd );
            datatable.Load( reader );
            reader.Close();

            return datatable;
        }

        /// <summary>
        /// Gets a user's default search.
        /// </summary>
        /// <returns>User's default search, may return null.</returns>
        public SavedSearch GetUserDefaultSearch()
        {
            // Finds the current user's default search by joining Users.DefaultSearchID to
            // SavedSearches.SearchID, matching LoweredUserName against the lower-cased identity
            // name. With no default it returns a SavedSearch with a null query and global set to
            // false.
            SearchQuery loadedSearch = null;
            bool global = false;
            string searchQueryString;
            string query;
            OdbcCommand cmd;
            OdbcDataReader reader = null;


            // Select the search query, and global flag for the given user's default
            query = "SELECT [SavedSearches].[SearchQuery], [SavedSearches].[Global] FROM [Users] INNER JOIN [SavedSearches] ON [Users].[DefaultSearchID] = [SavedSearches].[SearchID] WHERE [Users].[LoweredUserName] = ?;";

            cmd = new OdbcCommand( query );
            cmd.Parameters.AddWithValue( "LoweredUserName", HttpContext.Current.User.Identity.Name.ToLower() );

            try
            {
                reader = ExecuteReader( cmd );
                // Each row overwrites the values from the previous one, so the last row read wins.
                while ( reader.Read() )
                {
                    // Global is read through its text form. "True" or "False" parses; anything
                    // else leaves global false, because TryParse sets it to false on failure.
                    Boolean.TryParse( reader[ "Global" ].ToString(), out global );
                    searchQueryString = reader[ "SearchQuery" ].ToString();

                    try
                    {
                        loadedSearch = SearchQuery.XmlDeserialize( searchQueryString );
                    }
                    catch ( InvalidOperationException ) { }
                }
            }
            finally
            {
                if ( reader != null )
                {
                    reader.Close();
                }
            }

            return new SavedSearch( loadedSearch, global );
        }

        /// <summary>
        /// Saves a search as a users default.
        /// </summary>
        /// <param name="name">The name of the saved search.</param>
        /// <param name="global">Whether the saved search is a global or (default)user level saved search.</param>
        public void SaveUserDefaultSearch( string name, bool global )
        {
            // Looks up the search's ID by name and scope, then writes that ID into the current
            // user's Users row. When no search matches, GetSearchID returns -1, and -1 is what
            // gets written.
            int id;

            string query = "UPDATE [Users] SET [DefaultSearchID] = ? WHERE [LoweredUserName] = ?;";

            // Get the SearchID given the user and the search name.
            id = GetSearchID( name, global );

            OdbcCommand cmd = new OdbcCommand( query );
            cmd.Parameters.AddWithValue( "DefaultSearchID", id );
            // ToLower uses the current culture, as in GetUserDefaultSearch, so both methods lower
            // the name the same way.
            cmd.Parameters.AddWithValue( "LoweredUserName", HttpContext.Current.User.Identity.Name.ToLower() );
            
            ExecuteNonQuery( cmd );
        }

        /// <summary>
        /// Appends extra columns to an exported table and fills them from GetAdditionalData,
        /// matching rows by part number. Every column of the extra data except column 0 is added,
        /// renamed with "_1", "_2" and so on if the name is taken. A part with several matches
        /// keeps the first match's values in its own row, and each further match becomes a new row
        /// directly below it. The caller's table is changed in place and also returned.
        /// </summary>
        public DataTable AdvancedExport( ref DataTable baseTable, string partNumberField, List<SearchField> fields )
        {
            DataTable advancedData = GetAdditionalData( ref baseTable, partNumberField, fields );

            for ( int i = 1; i < advancedData.Columns.Count; i++ )
            {
                int count = 0;
                String originalColumnName = advancedData.Columns[ i ].ColumnName;
                String cleanColumnName = originalColumnName;
                // Example: if "Value" already exists, the added column becomes "Value_1", or
                // "Value_2" when that exists too.
                while ( baseTable.Columns.Contains( cleanColumnName ) )
                {
                    count++;
                    cleanColumnName = originalColumnName + "_" + count.ToString();
                }
                if ( originalColumnName != cleanColumnName )
                {
                    // The extra data's own column is renamed too, so the name-based copies below
                    // land in the renamed base column.
                    advancedData.Columns[ i ].ColumnName = cleanColumnName;
                }

                DataColumn column = new DataColumn();
                column.ColumnName = advancedData.Columns[ i ].ColumnName;
                column.DataType = advancedData.Columns[ i ].DataType;
                // New columns are writable and accept nulls, because rows without a match get no
                // value.
                column.ReadOnly = false;
                column.AllowDBNull = true;
                baseTable.Columns.Add( column );
            }
            
            // With no extra rows, the new columns stay DBNull in every row.
            if ( advancedData.Rows.Count > 0 )
            {
                for ( int i = 0; i < baseTable.Rows.Count; i++ )
                {
                    DataRow row = baseTable.Rows[ i ];
                    DataRow newRow;
                    String currentPartNumber = row[ partNumberField ].ToString();
                    DataRow[] masterRows;
                    // Extra rows are matched on the primary key field of the first configured
                    // component table. If the extra data has no such column, no row matches and
                    // every new column gets "".
                    if ( advancedData.Columns.Contains( Global.Configuration.ComponentTables[ 0 ].primaryKeyField.id ) )
                    {
                        // DataTable.Select takes a filter expression in which the part number is a
                        // quoted string literal with any quote doubled.
                        masterRows = advancedData.Select( "[" + Global.Configuration.ComponentTables[ 0 ].primaryKeyField.id + "] = '" + currentPartNumber.Replace( "'", "''" ) + "'" );
                    }
                    else
                    {
                        masterRows = new DataRow[ 0 ];
                    }

                    row.BeginEdit();

                    for ( int j = 1; j < advancedData.Columns.Count; j++ )
                    {
                        String newValue = "";
                        // Only the first match is copied into the existing row, as text, so a
                        // DBNull becomes "".
                        for ( int k = 0; k < masterRows.Length && k < 1; k++ )
                        {
                            if ( advancedData.Columns.Contains( advancedData.Columns[ j ].ColumnName ) )
                            {
                                newValue += masterRows[ k ][ j ].ToString();
                            }
                        }
                        row[ advancedData.Columns[ j ].ColumnName ] = newValue;
                    }

                    row.EndEdit();

                    // Matches from the second onward become new rows that carry only the part
                    // number and the extra columns; the base row's other columns stay empty in
                    // them.
                    for ( int j = 1; j < masterRows.Length; j++ )
                    {
                        newRow = baseTable.NewRow();
                        newRow.BeginEdit();

                        newRow[ partNumberField ] = currentPartNumber;

                        for ( int k = 1; k < advancedData.Columns.Count; k++ )
                        {
                            if ( baseTable.Columns.Contains( advancedData.Columns[ k ].ColumnName ) )
                            {
                                newRow[ advancedData.Columns[ k ].ColumnName ] = masterRows[ j ][ k ];
                            }
                        }

                        newRow.EndEdit();

                        // Inserting at i + j keeps the new rows directly under their part, in
                        // match order.
                        baseTable.Rows.InsertAt( newRow, i + j );
                    }

                    if ( masterRows.Length > 0 )
                    {
                        // The index jumps past the inserted rows so they are not treated as base
                        // rows. Example: at i = 4 with three matches, new rows go in at 5 and 6,
                        // and the loop continues at 7.
                        i += ( masterRows.Length - 1 );
                    }
                    
                    // AcceptChanges after each part leaves every row Unchanged.
                    baseTable.AcceptChanges();
                }
            }
            
            return baseTable;
        }

        /// <summary>
        /// Collects, for the part numbers in baseTable, the requested component-type fields from
        /// every component table. When the manufacturer table is in use and manufacturer or link
        /// fields are requested, a second query fetches those fields and merges its rows into the
        /// first result. A part with several manufacturer rows is expanded, first match in place
        /// and the rest inserted below it, ordered by link Order, manufacturer name and
        /// manufacturer part number.
        /// </summary>
        private DataTable GetAdditionalData( ref DataTable baseTable, string partNumberField, List<SearchField> fields )
        {
            String cmdText, fieldList, where, partNumberArray, manufacturerCmdText;
            bool additionalFields = false;
            ListItemCollection parameterValues = new ListItemCollection();
            DataTable advTable;
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            partNumberArray = "";
            // Part numbers are written into an IN list as quoted literals: "P1" and "O'Brien" give
            // "'P1', 'O''Brien'".
            foreach ( DataRow row in baseTable.Rows )
            {
                if ( partNumberArray != "" )
                {
                    partNumberArray += ", ";
                }
                partNumberArray += "'" + row[ partNumberField ].ToString().Replace( "'", "''" )  + "'";
            }
            // An empty table still gives the IN lists below a value, one that matches nothing
            if ( partNumberArray == "" )
            {
                partNumberArray = "NULL";
            }

            cmdText = "";

            foreach ( ComponentTable table in Global.Configuration.ComponentTables )
            {
                where = "";

                // From the second table on, " UNION " comes before the next branch. UNION also
                // removes rows that are identical across tables.
                if ( !String.IsNullOrEmpty( cmdText ) )
                {
                    cmdText += " UNION ";
                }

                where += "SELECT DISTINCT ";

                fieldList = "";
                // Only Component-type fields enter this query; manufacturer and link fields are
                // left for the second query.
                foreach ( SearchField field in fields )
                {
                    if ( field.Type == SearchFieldType.Component )
                    {
                        if ( !String.IsNullOrEmpty( fieldList ) )
                        {
                            fieldList += ", ";
                        }
                        
                        if ( table.HasField( field.ID, field.Name ) )
                        {
                            fieldList += "[" + table.id + "].[" + field.ID + "] AS [" + field.Name + "] ";
                        }
                        else
                        {
                            // A missing field is selected as NULL under its display name, keeping
                            // every branch the same shape.
                            fieldList += "NULL AS [" + field.Name + "] ";
                        }
                    }
                }

                where += fieldList;

                where += " FROM [" + table.id + "] ";

                where += String.Format( "WHERE [{0}].[{1}] IN ( {2} ) ", table.id, Global.Configuration.ComponentPartNumberField, partNumberArray );

                // Each branch filters its own table on the configured part number field, using the
                // shared IN list.
                cmdText += where;
            }

            manufacturerCmdText = "";

            if ( Global.Configuration.ManufacturerTable.UsesTable )
            {
                ManufacturerTable manufacturerTable = Global.Configuration.ManufacturerTable;

                String manPart = "";
                // {0} is the part number field and {1} the extra select list, which starts with ",
                // ". {2} is a UNION of part number and RowID from every component table, and {3}
                // the IN list. {4} and {5} are the manufacturer name and part number fields used
                // for ordering.
                String manPartSelect = "SELECT p.[{0}]{1} FROM [dbo].[" + Global.Configuration.ComponentManufacturerPartTable.TableName + 
                    "] c INNER JOIN [dbo].[" + Global.Configuration.ManufacturerTable.TableName + 
                    "] m ON m.[RowID] = c.[ManufacturerGUID] INNER JOIN ( {2}) p ON p.[RowID] = c.[PartGUID] WHERE p.[{0}] IN ( {3} ) ORDER BY c.[Order], m.[{4}], m.[{5}];";

                fieldList = "";
                foreach ( SearchField field in fields )
                {
                    if ( field.Type == SearchFieldType.Manufacturer )
                    {
                        if ( manufacturerTable.Fields.HasField( field.ID, field.Name ) )
                        {
                            fieldList += ", m.[" + field.ID + "] AS [" + field.Name + "] ";
                            // additionalFields becomes true only when at least one requested field
                            // exists on the manufacturer or link table, and the second query runs
                            // only then.
                            additionalFields = true;
                        }
                    }
                    else if ( field.Type == SearchFieldType.ComponentManufacturer )
                    {
                        if ( Global.Configuration.ComponentManufacturerPartTable != null && Global.Configuration.ComponentManufacturerPartTable.Fields.HasField( field.ID, field.Name ) )
                        {
                            fieldList += ", c.[" + field.ID + "] AS [" + field.Name + "] ";
                            additionalFields = true;
                        }
                    }
                }

                foreach ( ComponentTable componentTable in Global.Configuration.ComponentTables )
                {
                    if ( manPart != "" )
                    {
                        manPart += "UNION ";
                    }
                    // The derived table "p" maps each part number to its RowID across all
                    // component tables; the link table's PartGUID refers to that RowID.
                    manPart += "SELECT [" + Global.Configuration.ComponentPartNumberField + "], [RowID] ";

                    manPart += "FROM [" + componentTable.id + "] ";
                }

                manufacturerCmdText = string.Format( manPartSelect, Global.Configuration.ComponentPartNumberField, fieldList, manPart, partNumberArray, Global.Configuration.ManufacturerNameField, Global.Configuration.ManufacturerPartNumberField );
            }

            try
            {
                advTable = new DataTable();
                cmd = new OdbcCommand( cmdText );
                reader = ExecuteReader( cmd );
                advTable.Load( reader );

                if ( additionalFields )
                {
                    // The first reader is closed, which closes its connection, before the second
                    // query opens another.
                    reader.Close();
                    reader.Dispose();

                    DataTable linkedAdvTable = new DataTable();
                    cmd = new OdbcCommand( manufacturerCmdText );
                    reader = ExecuteReader( cmd );
                    linkedAdvTable.Load( reader );

                    // Link-query columns not already in the result are added as nullable, writable
                    // columns of the same type.
                    foreach ( DataColumn column in linkedAdvTable.Columns )
                    {
                        if ( ! advTable.Columns.Contains( column.ColumnName ) )
                        {
                            DataColumn dataColumn = new DataColumn();
                            dataColumn.ColumnName = column.ColumnName;
                            dataColumn.DataType = column.DataType;
                            dataColumn.AllowDBNull = true;
                            dataColumn.ReadOnly = false;
                            advTable.Columns.Add( dataColumn );
                        }
                    }
                    advTable.AcceptChanges();

                    // Column 0 of the link result is the part number key, and columns from 1 on
                    // are copied. Rows expand as in AdvancedExport: the first match is written in
                    // place as text, and further matches become new rows below it.
                    for ( int i = 0; i < advTable.Rows.Count; i++ )
                    {
                        DataRow row = advTable.Rows[ i ];
                        DataRow newRow;
                        String currentPartNumber = row[ Global.Configuration.ComponentPartNumberField ].ToString();
                        // The filter expression holds the part number as a quoted literal with any
                        // quote doubled.
                        DataRow[] masterRows = linkedAdvTable.Select( "[" + Global.Configuration.ComponentPartNumberField + "] = '" + currentPartNumber.Replace( "'", "''" ) + "'" );

                        String newValue = "";
                        
                        if ( masterRows != null && masterRows.Length > 0 )
                        {
                            row.BeginEdit();

                            for ( int j = 1; j < linkedAdvTable.Columns.Count; j++ )
                            {
                                newValue = "";
                                for ( int k = 0; k < masterRows.Length && k < 1; k++ )
                                {
                                    if ( advTable.Columns.Contains( linkedAdvTable.Columns[ j ].ColumnName ) )
                                    {
                                        newValue += masterRows[ k ][ j ].ToString();
                                    }
                                }
                                row[ linkedAdvTable.Columns[ j ].ColumnName ] = newValue;
                            }

                            row.EndEdit();

                            for ( int j = 1; j < masterRows.Length; j++ )
                            {
                                newRow = advTable.NewRow();
                                newRow.BeginEdit();

                                // New rows hold only the part number and the link columns; the
                                // component columns stay empty.
                                newRow[ Global.Configuration.ComponentPartNumberField ] = currentPartNumber;

                                for ( int k = 1; k < linkedAdvTable.Columns.Count; k++ )
                                {
                                    if ( advTable.Columns.Contains( linkedAdvTable.Columns[ k ].ColumnName ) )
                                    {
                                        newRow[ linkedAdvTable.Columns[ k ].ColumnName ] = masterRows[ j ][ k ];
                                    }
                                }

                                newRow.EndEdit();

                                advTable.Rows.InsertAt( newRow, i + j );
                            }

                            if ( masterRows.Length > 0 )
                            {
                                // Skips past the inserted rows so they are not expanded again.
                                i += ( masterRows.Length - 1 );
                            }
                            
                            advTable.AcceptChanges();
                        }

                    }
                }
            }
            finally
            {
                // Closes whichever reader is current, which is the second one when the link query
                // ran.
                if ( reader != null )
                {
                    reader.Close();
                    reader.Dispose();
                }
            }

            return advTable;
        }
        #endregion
        #region Build Rules

        public DataTable GetAllBuildRules()
        {
            // Reads five columns from every BuildRules row. With no where fields, SelectFromTable
            // adds no ORDER BY.
            List<string> selectFieldIDs = new List<string>();

            selectFieldIDs.Add( "ID" );
            selectFieldIDs.Add( "Table" );
            selectFieldIDs.Add( "Field" );
            selectFieldIDs.Add( "Rule" );
            selectFieldIDs.Add( "BlockDelimiter" );

            return SelectFromTable( "BuildRules", selectFieldIDs, null, null );
        }

        public DataTable GetBuildRulesForTable( string table )
        {
            // Reads the same columns, limited to rows whose Table equals the argument, ordered by
            // Table.
            List<string> selectFieldIDs = new List<string>();
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            selectFieldIDs.Add( "ID" );
            selectFieldIDs.Add( "Table" );
            selectFieldIDs.Add( "Field" );
            selectFieldIDs.Add( "Rule" );
            selectFieldIDs.Add( "BlockDelimiter" );

            whereFieldIDs.Add( "Table" );
            parameterValues.Add( table );

            return SelectFromTable( "BuildRules", selectFieldIDs, whereFieldIDs, parameterValues );
        }

        public void CreateBuildRule( string componentCategory, string field, string rule, string blockDelimiter )
        {
            // Inserts a rule from four values, in column order Table, Field, Rule, BlockDelimiter.
            List<string> fieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            fieldIDs.Add( "Table" );
            fieldIDs.Add( "Field" );
            fieldIDs.Add( "Rule" );
            fieldIDs.Add( "BlockDelimiter" );

            // An empty component category stores NULL, creating a rule that is 
            // applied to all component tables
            if ( componentCategory.Length == 0 )
            {
                // InsertIntoTable drops any value whose text is empty, and DBNull's text is empty.
                // The Table column is therefore left out of the INSERT, and the column's own
                // default is what gets stored.
                parameterValues.Add( DBNull.Value );
            }
            else
            {
                parameterValues.Add( componentCategory );
            }

            parameterValues.Add( field );
            parameterValues.Add( rule );

            // An empty delimiter is handled the same way: the BlockDelimiter column is left out of
            // the INSERT.
            if ( blockDelimiter.Length == 0 )
            {
                parameterValues.Add( DBNull.Value );
            }
            else
            {
                parameterValues.Add( blockDelimiter );
            }

            // Field and Rule are likewise dropped from the INSERT when they are empty strings.
            InsertIntoTable( "BuildRules", fieldIDs, parameterValues );

        }

        public void DeleteBuildRule( int ruleID )
        {
            // Deletes the rule whose ID matches.
            List<string> whereFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            whereFieldIDs.Add( "ID" );
            parameterValues.Add( ruleID );

            DeleteFromTable( "BuildRules", whereFieldIDs, parameterValues );
        }

        public void UpdateBuildRule( int ruleID, string table, string field, string rule, string blockDelimiter )
        {
            // Rewrites all four columns of one rule, found by ID. Here DBNull does reach the
            // database, because UpdateTable binds it: an empty delimiter sets BlockDelimiter to
            // NULL, while an empty table name is written as "".
            List<string> updateFieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();
            List<string> whereFieldIDs = new List<string>();
            List<object> whereParameterValues = new List<object>();

            updateFieldIDs.Add( "Table" );
            updateFieldIDs.Add( "Field" );
            updateFieldIDs.Add( "Rule" );
            updateFieldIDs.Add( "BlockDelimiter" );

            parameterValues.Add( table );
            parameterValues.Add( field );
            parameterValues.Add( rule );
            if ( blockDelimiter.Length == 0 )
            {
                parameterValues.Add( DBNull.Value );
            }
            else
            {
                parameterValues.Add( blockDelimiter );
            }

            whereFieldIDs.Add( "ID" );
            whereParameterValues.Add( ruleID );

            UpdateTable( "BuildRules", updateFieldIDs, parameterValues, whereFieldIDs, whereParameterValues );

        }
        #endregion

        #region Temporary Parts

        /// <summary>
        /// Tests if a Part is a Tempoary Part by checking its Part Number against
        /// part numbers in the temp parts table.
        /// </summary>
        /// <param name="partNumber">The part number to check to see if it is 
        /// temporary.</param>
        /// <returns>Whether the Part Number is a temporary part or not.</returns>
        public bool IsTemporaryPart( string partNumber )
        {
            // A null part number returns false without querying.
            bool isTemporaryPart = false;

            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            if ( partNumber != null )
            {
                // Select all temporary parts that don't have an assigned part number, 
                // because if they have both a temp part and assigned part, we couldn't
                // differentiate if the CIP part or the assigned part number
                cmd = new OdbcCommand( "SELECT [TMPPRTNO] FROM [TMPPRTS] WHERE [TMPPRTNO] = ? AND [RELPRTNO] IS NULL" );
                cmd.Parameters.AddWithValue( "TMPPRTNO", partNumber );

                // Any row means the number is an unassigned temporary part. The reader is closed
                // after the first read.
                reader = ExecuteReader( cmd );
                if ( reader.Read() )
                {
                    isTemporaryPart = true;
                }
                reader.Close();
            }

            return isTemporaryPart;
        }

        /// <summary>
        /// Gets the last part number that was generated.
        /// </summary>
        /// <returns>The last part number.</returns>
        public string GetLastTemporaryPartNumber()
        {
            // Returns the greatest temporary number, or "TMP-" when the table is empty or its
            // maximum is NULL.
            OdbcCommand cmd;
            OdbcDataReader reader;

            string part_number = "TMP-";

            // MAX is taken only over the longest values, because a plain text MAX would rank
            // "TMP-9" above "TMP-10". Restricting to the longest length picks "TMP-10".
            cmd = new OdbcCommand( "SELECT MAX( [TMPPRTNO] ) AS LAST_TMP FROM TMPPRTS " +
                " WHERE LEN( [TMPPRTNO] ) = ( SELECT MAX( LEN( [TMPPRTNO] ) ) FROM TMPPRTS )" );

            reader = ExecuteReader( cmd );
            // MAX over no rows returns one row holding NULL, hence the DBNull test.
            if ( reader.Read() && !reader[ "LAST_TMP" ].Equals( DBNull.Value ) )
            {
                part_number = reader[ "LAST_TMP" ].ToString();
            }
            reader.Close();

            return part_number;
        }

        /// <summary>
        /// Generates a Temporary Part Number, this method is independent of 
        /// Functions related to the GetNewPartNumber as we do not have a 
        /// mandatory length requirement for generating a part number.
        /// </summary>
        /// <returns>The new temporary part number</returns>
        public string GetNewTemporaryPartNumber()
        {
            //Generate Temp Prefix
            string lastPartNumber = GetLastTemporaryPartNumber();
            string newTempPartNumber;

            // The pattern splits the text into a prefix ending in a non-digit and the trailing
            // digits. "TMP-41" gives "TMP-" and 41, so the result is "TMP-42". "TMP-" has no
            // digits and gives "TMP-1". "TMP-007" gives "TMP-8", because leading zeros are not
            // kept.
            Match value = Regex.Match( lastPartNumber, @"^(.*[^\d])?(\d+)?$" );

            string prefix = value.Groups[ 1 ].Value;

            long number = 1;

            if ( value.Groups[ 2 ].Success )
            {
                number = long.Parse( value.Groups[ 2 ].Value );
                number++;
                newTempPartNumber = prefix + number.ToString();
            }
            else
            {
                newTempPartNumber = prefix + number.ToString();
            }

            // The number is raised until it matches no component part and no TMPPRTS row.
            while ( DoesComponentPartExist( newTempPartNumber ) )
            {
                number++;
                newTempPartNumber = prefix + number.ToString();
            }

            return newTempPartNumber;
        }

        /// <summary>
        /// Returns a list of all the temp part numbers, which have not yet been assigned.
        /// </summary>
        /// <returns>List of the temp part numbers.</returns>
        public List<string> GetActiveTMPPartNumbers()
        {
            // Lists temporary numbers not yet related to a real part, meaning RELPRTNO is NULL, in
            // database order.
            String cmdText;
            List<string> tmpPartNumbers = new List<string>();
            OdbcCommand cmd = null;

            cmdText = "SELECT [TMPPRTNO] FROM [TMPPRTS] WHERE [RELPRTNO] IS NULL;";

            cmd = new OdbcCommand( cmdText );
            OdbcDataReader reader = ExecuteReader( cmd );
            while ( reader.Read() )
            {
                tmpPartNumbers.Add( reader[ "TMPPRTNO" ].ToString() );
            }
            reader.Close();

            return tmpPartNumbers;
        }

        /// <summary>
        /// Adds the temp part number to the temporary parts table
        /// </summary>
        /// <param name="tempNumber"></param>
        public void CreateTemporaryPart( string tempNumber )
        {
            // Records a temporary number together with the current user and the creation time.
            List<string> fieldIDs = new List<string>();
            List<object> parameterValues = new List<object>();

            fieldIDs.Add( "TMPPRTNO" );
            fieldIDs.Add( "USERNAME" );
            fieldIDs.Add( "CREATETIME" );

            parameterValues.Add( tempNumber );
            parameterValues.Add( HttpContext.Current.User.Identity.Name );
            // The time is stored as text: full month name, two-digit day, four-digit year and
            // 24-hour time, in local time. The month name follows the current culture.
            parameterValues.Add( DateTime.Now.ToString( "MMMM dd, yyyy, HH:mm:ss" ) );
            // InsertIntoTable drops an anonymous request's empty user name, so the USERNAME column
            // is left out of that row.
            InsertIntoTable( "TMPPRTS", fieldIDs, parameterValues );
        }

        public void UpdateTemporaryPartNumber( string tempNumber, string newNumber )
        {
            // Records newNumber as the real part number for tempNumber. The extra "<> ?" condition
            // means nothing changes when both numbers are equal, so a temporary part is never
            // related to itself. Values are bound in placeholder order: new, temp, new.
            OdbcCommand cmd = null;

            cmd = new OdbcCommand( "UPDATE [TMPPRTS] SET [RELPRTNO] = ? WHERE [TMPPRTNO] = ? AND [TMPPRTNO] <> ?" );
            cmd.Parameters.AddWithValue( "RELPRTNO", newNumber );
            cmd.Parameters.AddWithValue( "TMPPRTNO", tempNumber );
            cmd.Parameters.AddWithValue( "NewPRTNO", newNumber );

            ExecuteNonQuery( cmd );
        }

        /// <summary>
        /// Gets infromation about all of the temporary parts in the table.
        /// </summary>
        /// <param name="getAll">Whether to return all temp parts that have been created or 
        /// all of the temp parts that are currently active.</param>
        /// <returns>A list of temporary part numbers, the part to which they relate and 
        /// the time at which they were created.</returns>
        public DataTable GetTemporaryPartInfo( bool getAll )
        {
            // For each component table, selects temporary parts that are still unassigned and
            // still stored under their temporary number. With getAll it also selects parts already
            // assigned, found by their related number. Each branch yields Table, the part number
            // field, the "Assigned ..." field, Creation Time and Username, and the branches are
            // joined with UNION.
            String cmdText = "";
            OdbcCommand cmd;
            OdbcDataReader reader;
            DataTable table = new DataTable();
            
            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                ComponentTable componentTable = Global.Configuration.ComponentTables[i];
                
                if ( i > 0 )
                {
                    cmdText += " UNION ";
                }

                // Each table gets its own alias, tmp0, tmp1 and so on.
                cmdText += "SELECT '" + componentTable.name + "' AS [Table], tmp" 
                    + i + ".[TMPPRTNO] AS [" + Global.Configuration.ComponentPartNumberField 
                    + "], tmp" + i + ".[RELPRTNO] AS [Assigned " 
                    + Global.Configuration.ComponentPartNumberField + "], tmp"
                    + i + ".[CREATETIME] AS [Creation Time], tmp" + i + ".[USERNAME] AS [Username] FROM [" 
                    + componentTable.id + "] INNER JOIN [TMPPRTS] tmp" + i
                    + " ON [" + componentTable.id + "].[" + Global.Configuration.ComponentPartNumberField
                    + "] = tmp" + i + ".[TMPPRTNO] WHERE tmp" + i + ".[RELPRTNO] IS NULL ";

                // Assigned parts are joined on RELPRTNO, because the component row now carries the
                // real number.
                if ( getAll )
                {
                    cmdText += " UNION SELECT '"
                    + componentTable.name + "' AS [Table], tmp"
                    + i + ".[TMPPRTNO] AS [" + Global.Configuration.ComponentPartNumberField
                    + "], tmp" + i + ".[RELPRTNO] AS [Assigned "
                    + Global.Configuration.ComponentPartNumberField + "], tmp"
                    + i + ".[CREATETIME] AS [Creation Time], tmp" + i + ".[USERNAME] AS [Username] FROM ["
                    + componentTable.id + "] INNER JOIN [TMPPRTS] tmp" + i
                    + " ON [" + componentTable.id + "].[" + Global.Configuration.ComponentPartNumberField
                    + "] = tmp" + i + ".[RELPRTNO] WHERE tmp" + i + ".[RELPRTNO] IS NOT NULL ";
                }
            }

            cmd = new OdbcCommand( cmdText );
            reader = ExecuteReader( cmd );
            table.Load( reader );
            reader.Close();

            return table;
        }

        /// <summary>
        /// Insert a new temporary part into the specific component table using the speciifc table ID, the part number, the username and the time in which it was created.
        /// </summary>
        /// <param name="category"></param>
        /// <param name="partNumber"></param>
        /// <returns></returns>
        public string CopyAsTemporaryPart( string category, string partNumber )
        {
            // Copies an existing part within its component table under a new temporary number and
            // returns that number. The category must be a component table id; a null, empty or
            // unknown category does nothing and returns "". Manufacturer links are copied
            // afterwards when the manufacturer table is in use.
            string cmdTemplate = "", columnPortion = "", valuePortion = "", filterPortion = "", newTempPartNumber = "";
            ComponentTable table;
            OdbcCommand cmd;
            int categoryIndex = -1;

            if ( category != null && category != "" )
            {
                for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
                {
                    if ( Global.Configuration.ComponentTables[ i ].id.Equals( category ) )
                    {
                        categoryIndex = i;
                        break;
                    }
                }

                if ( categoryIndex != -1 )
                {
                    table = Global.Configuration.ComponentTables[ categoryIndex ];

                    // The number is obtained through Global.dbAdapter and registered in TMPPRTS
                    // before the row is copied.
                    newTempPartNumber = Global.dbAdapter.GetNewTemporaryPartNumber();

                    CreateTemporaryPart( newTempPartNumber );

                    // {0} is the table, {1} the column list, {2} the select list and {3} the
                    // filter. Example: "INSERT INTO [Res] ( [PN], [Val] ) SELECT 'TMP-8' AS [PN],
                    // [Val] FROM [Res] WHERE [PN] = ?;".
                    cmdTemplate = "INSERT INTO [{0}] ( {1} ) SELECT {2} FROM [{0}] WHERE {3};";

                    List< Dictionary< string, string > > manufacturers;
                    String mfr;
                    String mfrPN;

                    // Only fields configured for the table are copied; the new row's other columns
                    // get their defaults.
                    foreach ( DataField field in table.fields )
                    {
                        columnPortion += columnPortion == "" ? "" : ", ";
                        columnPortion += "[" + field.id.Replace( "]", "]]" ) + "]";

                        valuePortion += valuePortion == "" ? "" : ", ";
                        // The part number column takes the new number as a literal, and every
                        // other column is copied from the source row.
                        if ( field.id == Global.Configuration.ComponentPartNumberField )
                        {
                            valuePortion += "'" + newTempPartNumber.Replace( "'", "''" ) + "' AS [" + field.id.Replace( "]", "]]" ) + "]";
                        }
                        else
                        {
                            valuePortion += "[" + field.id + "]";
                        }
                    }

                    filterPortion += "[" + Global.Configuration.ComponentPartNumberField + "] = ?";

                    cmdTemplate = String.Format( cmdTemplate, table.id.Replace( "]", "]]" ), columnPortion, valuePortion, filterPortion );

                    cmd = new OdbcCommand( cmdTemplate );
                    // The source part number is the only bound value.
                    cmd.Parameters.AddWithValue( Global.Configuration.ComponentPartNumberField, partNumber );

                    ExecuteNonQuery( cmd );

                    // Copy over any manufacturers
                    if ( DoesComponentPartExist( newTempPartNumber ) )
                    {
                        if ( Global.Configuration.ManufacturerTable.UsesTable )
                        {
                            // The source part's links are read and then re-added to the new part
                            // one by one.
                            manufacturers = GetManufacturerPartsForComponentPart( partNumber );

                            foreach ( Dictionary< string, string > dictionary in manufacturers )
                            {
                                mfr = dictionary[ Global.Configuration.ManufacturerNameField ];
                                mfrPN = dictionary[ Global.Configuration.ManufacturerPartNumberField ];

                                // Passing null fields and values copies only the link itself
                                // (PartGUID, ManufacturerGUID and Order); other link columns are
                                // not copied.
                                AddManufacturerPartToComponentPart( newTempPartNumber, mfr, mfrPN, null, null );
                            }
                        }
                    }
                }
            }

            return newTempPartNumber;
        }
        #endregion

        #region Component Parts

        /// <summary>
        /// Get the row id for a component part by its partnumber.
        /// 
        /// This is required because the link between the component part table and the manufacture part table is by the unique row ID.  
        /// Therefore in order to add a manufacturer to a component part you must know its row ID.
        /// </summary>
        /// <param name="componentPN">The component part for which to get the row id.</param>
        /// <returns>Returns the row id of a component part for the passed in part number.</returns>
        private string GetRowIDForComponentPart( string componentPN )
        {
            // Looks for the part number in every component table with one UNION query and returns
            // its RowID, or null when nothing matches. If several rows match, the last row read
            // wins.
            string cmdText = "";
            string retVal = null;
            OdbcCommand cmd;
            OdbcDataReader reader;

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                if ( i > 0 )
                {
                    cmdText += "UNION ";
                }

                cmdText += "SELECT [RowID] ";

                cmdText += "FROM [" + Global.Configuration.ComponentTables[i].id + "] ";
                cmdText += "WHERE [" + Global.Configuration.ComponentPartNumberField + "] = ? ";

            }

            // This will be when the Global.Configuration does not contain any component tables
            if ( cmdText != "" )
            {
                cmd = new OdbcCommand( cmdText );
                // Each branch has its own "?", so the same part number is bound once per table.
                // The names differ only as labels.
                for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
                {
                    cmd.Parameters.AddWithValue( Global.Configuration.ComponentPartNumberField + i, componentPN );
                }

                reader = ExecuteReader( cmd );

                while ( reader.Read() )
                {
                    retVal = reader[ "RowID" ].ToString();
                }
                reader.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Get the category for a component table
        /// </summary>
        /// <param name="componentPN">The component part for which you are getting the category.</param>
        /// <returns>Returns the category name for a given part.</returns>
        private string GetCategoryForComponentPart( string componentPN )
        {
            string cmdText = "";
            string category = "";
            OdbcCommand cmd;
            OdbcDataReader reader;

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                if ( i > 0 )
                {
                    cmdText += "UNION ";
                }

                // The table id is written as a quoted literal with quotes doubled, so each row
                // reports which table it came from. The method returns the last such id read, or
                // "" when no table holds the part.
                cmdText += "SELECT '" + Global.Configuration.ComponentTables[ i ].id.Replace( "'", "''" ) + "' AS [Table] ";

                cmdText += "FROM [" + Global.Configuration.ComponentTables[ i ].id + "] ";
                cmdText += "WHERE [" + Global.Configuration.ComponentPartNumberField + "] = ? ";

            }

            // This will be when the Global.Configuration does not contain any component tables
            if ( cmdText != "" )
            {
                cmd = new OdbcCommand( cmdText );
                for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
                {
                    cmd.Parameters.AddWithValue( Global.Configuration.ComponentPartNumberField + i, componentPN );
                }

                reader = ExecuteReader( cmd );

                while ( reader.Read() )
                {
                    category = reader[ "Table" ].ToString();
                }
                reader.Close();
            }

            return category;
        }

        /// <summary>
        /// Checks to see if the creating temporary part already exists by querying the component tables, as well as the temporary part numbers table
        /// </summary>
        /// <param name="componentPN"></param>
        /// <returns>Whether the part exists in a component table or the temporary parts table.</returns>


        public bool DoesComponentPartExist( string componentPN )
        {
            // Checks the part number against every component table and TMPPRTS in one UNION query.
            // The number is bound once per component table and once more for TMPPRTS, so two
            // component tables mean three identical values. The result is true when any row comes
            // back, so a number used only as a temporary entry also counts as taken.
            bool doesExist = false;
            string queryFormat = "";
            OdbcCommand cmd = null;
            OdbcDataReader reader;

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                if ( i > 0 )
                {
                    queryFormat += " UNION ";
                }

                queryFormat += "SELECT [" + Global.Configuration.ComponentPartNumberField + "] ";

                queryFormat += "FROM [" + Global.Configuration.ComponentTables[ i ].id + "] ";
                queryFormat += "WHERE [" + Global.Configuration.ComponentPartNumberField + "] = ?";

            }

            // The TMPPRTS branch is always present, so with no component tables the query checks
            // TMPPRTS alone.
            if ( queryFormat != "" )
            {
                queryFormat += " UNION ";
            }

            queryFormat += "SELECT [TMPPRTNO] FROM [TMPPRTS] ";
            queryFormat += "WHERE [TMPPRTNO] = ?";

            cmd = new OdbcCommand( queryFormat );

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                cmd.Parameters.AddWithValue( Global.Configuration.ComponentPartNumberField + i.ToString(), componentPN );
            }
            cmd.Parameters.AddWithValue( "TMPPRTNO", componentPN );

            reader = ExecuteReader( cmd );

            if ( reader.Read() )
            {
                doesExist = true;
            }

            reader.Close();

            return doesExist;
        }

        /// <summary>
        /// Creates a part in a given category.
        /// </summary>
        /// <param name="category">The category to store the part in.</param>
        /// <param name="fields">The fields of the category's part parameters.</param>
        /// <param name="values">The values to store in the part's parameters.</param>
        /// <remarks>The order is the same as the order of the fields stored in CIPConfiguration.xml.</remarks>
        public void CreateComponentPart( string category, List<string> fields, List<object> values )
        {
            // The category is used as the table name exactly as given. InsertIntoTable drops empty
            // values and changes the caller's lists in place.
            InsertIntoTable( category, fields, values );
        }

        /// <summary>
        /// Deletes a component part.
        /// </summary>
        /// <param name="partNumber">The part number of the part in the category.</param>
        /// <param name="category">The category of the part to delete.</param>
        public void DeleteComponentPart( string partNumber, string category )
        {
            // Removes a part and, when the manufacturer table is in use, its manufacturer links.
            ManufacturerTable mfrTable = Global.Configuration.ManufacturerTable;
            ComponentTable componentTable = Global.Configuration.ComponentTables[ category ];

            List<string> fields = new List<string>();
            List<object> values = new List<object>();

            fields.Add( Global.Configuration.ComponentPartNumberField );
            values.Add( partNumber );

            // Links are removed first because removing them looks up the part's RowID in the
            // component tables, which finds nothing once the part row is gone. Each link removal
            // also deletes the manufacturer part when no other component still uses it.
            if ( mfrTable.UsesTable )
            {
                DeleteAllManufacturerPartsFromComponentPart( partNumber );
            }

            DeleteFromTable( componentTable.id, fields, values );
        }

        /// <summary>
        /// Updates a component part.
        /// </summary>
        /// <param name="partNumber"></param>
        /// <param name="category"></param>
        /// <param name="fields"></param>
        /// <param name="values"></param>
        public void UpdateComponentPart( string partNumber, string category, List<string> fields, List<object> values )
        {
            // The where list is the table's primary key field IDs, paired with the single part
            // number. A key of more than one field makes UpdateTable throw, because the counts
            // differ.
            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();
            ComponentTable table = Global.Configuration.ComponentTables[ category ];

            whereFields = table.PrimaryKeyFieldIDs();
            whereValues.Add( partNumber );

            UpdateTable( category, fields, values, whereFields, whereValues );
        }

        public DataTable GetComponentPart( string partNumber, string category )
        {
            // Returns every column of the rows whose part number field matches, from the table
            // configured for the category.
            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();
            ComponentTable table = Global.Configuration.ComponentTables[ category ];

            whereFields.Add( Global.Configuration.ComponentPartNumberField );
            whereValues.Add( partNumber );

            return SelectFromTable( table.id, null, whereFields, whereValues );
        }

        /// <summary>
        /// Get a list of all component part numbers found in a given category.
        /// </summary>
        /// <param name="category">The category of component to search for.</param>
        /// <returns>A list of all the part numbers' unique ids in a given category.</returns>
        public List<string> GetComponentPartNumbersForCategory( string category )
        {
            // Lists all part numbers, not only temporary ones.
            return GetComponentPartNumbersForCategory( category, false );
        }

        /// <summary>
        /// Get a list of all component part numbers found in a given category.
        /// </summary>
        /// <param name="category">The category of component to search for.</param>
        /// <returns>A list of all the part numbers' unique ids in a given category.</returns>
        public List<string> GetComponentPartNumbersForCategory( string category, bool tmpOnly )
        {
            // tmpOnly narrows the list to parts numbered with an unassigned temporary number.
            ComponentTable table = Global.Configuration.ComponentTables[ category ];
            DataTable data;
            List< string > listCPN = new List< string >();

            if ( tmpOnly )
            {
                data = GetComponentTmpPartNumbersForCategory( category );
            }
            else
            {
                data = SelectFromTable( table.id, table.PrimaryKeyFieldIDs(), null, null );
            }

            foreach ( DataRow row in data.Rows )
            {
                // Values are read from the primary key field and sorted as strings, so "R10" sorts
                // before "R9".
                listCPN.Add( row[ table.primaryKeyField.id ].ToString() );
            }

            listCPN.Sort();

            return listCPN;
        }

        /// <summary>
        /// Returns the list of Component Part (specified by the category) where the part number is a temporary part.
        /// </summary>
        /// <param name="category">The category of component to search for.</param>
        /// <returns>A list of all the part numbers' unique ids in a given category.</returns>
        private DataTable GetComponentTmpPartNumbersForCategory( string category )
        {
            // Selects the table's primary key columns for parts whose primary key equals an
            // unassigned TMPPRTNO.
            String cmdTemplate = "";
            String fieldPortion = "";
            ComponentTable table = Global.Configuration.ComponentTables[category];

            string tableID = table.id;
            List< string > fieldIDs = table.PrimaryKeyFieldIDs();

            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            DataTable dataTable = new DataTable( tableID );

            //This exception is unlikely to ever be thrown because tableID is only called internally not by the user.  Possibility of a user tampering with the data packet is very low.
            if ( tableID == null )
            {
                throw new ArgumentNullException( "tableID", "Argument tableID can not be null." );
            }

            //This exception is unlikely to ever be thrown because tableID is only called internally not by the user.  Possibility of a user tampering with the data packet is very low.
            if ( tableID.Equals( String.Empty ) )
            {
                throw new ArgumentException( "Argument tableID can not be an empty string.", "tableID" );
            }

            //'SELECT [FIELD1], [FIELD2], ..., [FIELD N] FROM [TABLE] c INNER JOIN [TMPPRTS] t ON c.[_FIELD_] = t.[TMPPRTNO] WHERE t.[RELPRTNO] IS NULL;

            cmdTemplate = "SELECT {0} FROM [{1}] c INNER JOIN [TMPPRTS] t ON c.[{2}] = t.[TMPPRTNO] WHERE t.[RELPRTNO] IS NULL;";

            //Build select list.
            if ( fieldIDs == null || fieldIDs.Count <= 0 )
            {
                fieldPortion = "*";
            }
            else
            {
                for ( int i = 0; i < fieldIDs.Count; i++ )
                {
                    if ( i > 0 )
                    {
                        fieldPortion += ", ";
                    }

                    fieldPortion += "[" + fieldIDs[i] + "]";
                }
            }

            cmdTemplate += ";";

            // {2} is the primary key field, used in the join condition.
            cmdTemplate = String.Format( cmdTemplate, fieldPortion, tableID, table.primaryKeyField.id );

            cmd = new OdbcCommand( cmdTemplate );

            try
            {
                reader = ExecuteReader( cmd );
                dataTable.Load( reader );
            }
            finally
            {
                if ( reader != null )
                {
                    reader.Close();
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Gets the unique symbols from a component table.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="symbolField"></param>
        /// <param name="defaultSymbol"></param>
        /// <returns>Gets the unique symbols from a component table.</returns>
        public DataTable SelectUniqueSymbolsFromTable( string table, string symbolField, string defaultSymbol )
        {
            // Returns each distinct non-blank symbol in the table plus the default symbol, as one
            // column. The default is a literal selected FROM the table, so it appears only when
            // the table has at least one row, and UNION keeps it once even if it already occurs. A
            // null default becomes the empty literal ''.
            string query = "";
            DataTable result = new DataTable();
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            // LTRIM strips leading spaces, so values made only of spaces count as blank.
            query = "SELECT DISTINCT [" + symbolField + "] FROM [" + table + "] WHERE [" + symbolField + "] IS NOT NULL AND LTRIM( [" + symbolField + "] ) <> '' " +
                "UNION SELECT '" + ( defaultSymbol == null ? null : defaultSymbol.Replace( "'", "''" ) ) + "'" +
                "FROM [" + table + "];";

            cmd = new OdbcCommand( query );
            reader = ExecuteReader( cmd );
            result.Load( reader );
            reader.Close();

            return result;
        }

        /// <summary>
        /// Gets the unique footprints from a component table.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="footprintField"></param>
        /// <param name="defaultFootprint"></param>
        /// <returns></returns>
        public DataTable SelectUniqueFootprintsFromTable( string table, string footprintField, string defaultFootprint )
        {
            // Uses the same query shape as SelectUniqueSymbolsFromTable, for the footprint field
            // and the default footprint.
            string query = "";
            DataTable result = new DataTable();
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            query = "SELECT DISTINCT [" + footprintField + "] FROM [" + table + "] WHERE [" + footprintField + "] IS NOT NULL AND LTRIM( [" + footprintField + "] ) <> '' " +
                "UNION SELECT '" + ( defaultFootprint == null ? null : defaultFootprint.Replace( "'", "''" ) ) + "'" +
                "FROM [" + table + "];";

            cmd = new OdbcCommand( query );
            reader = ExecuteReader( cmd );
            result.Load( reader );
            reader.Close();

            return result;
        }

        /// <summary>
        /// Returns the new part number.
        /// </summary>
        /// <returns>The new part number.</returns>
        public string GetNewPartNumber()
        {
            // Starts from the highest existing part number that fits the configured prefix and
            // digit width.
            string lastPartNumber = GetLastPartNumber();
            string newPartNumber;

            // Example with prefix "CIP" and width 6: the pattern is ^(CIP)(\d{6})$, and
            // "CIP000041" yields the prefix and 41. The doubled braces in the format string
            // produce literal braces around the width.
            string regEx = string.Format( @"^({0})(\d{{{1}}})$", Regex.Escape( Global.Configuration.PartNumberPrefix ), Global.Configuration.PartNumberWidth );

            Match value = Regex.Match( lastPartNumber, regEx, RegexOptions.IgnoreCase );

            // The prefix is taken from the matched text, so with case-insensitive matching a
            // stored "cip000041" gives "cip000042".
            string prefix = value.Groups[ 1 ].Value;

            long number = 1;

            if ( value.Groups[ 2 ].Success )
            {
                number = long.Parse( value.Groups[ 2 ].Value );
                number++;
                // PadLeft only pads and never cuts, so with width 3 the number after "999" is
                // "1000", which no longer fits the width pattern.
                newPartNumber = prefix + number.ToString().PadLeft( Global.Configuration.PartNumberWidth, '0' );
            }
            else
            {
                // If the last number does not match, the prefix group is empty and the result is a
                // bare padded 1.
                newPartNumber = prefix + number.ToString().PadLeft( Global.Configuration.PartNumberWidth, '0' );
            }

            // The number is incremented until it is not used in any component table or in TMPPRTS.
            while ( DoesComponentPartExist( newPartNumber ) )
            {
                number++;
                newPartNumber = prefix + number.ToString().PadLeft( Global.Configuration.PartNumberWidth, '0' );
            }

            return newPartNumber;
        }

        /// <summary>
        /// Gets the last part number that was generated.
        /// </summary>
        /// <returns>The last part number.</returns>
        public string GetLastPartNumber()
        {
            // Reads every part number from every component table and keeps the greatest one that
            // fits the prefix plus exactly PartNumberWidth digits. All candidates share the prefix
            // length and digit count, so text comparison orders them numerically: "CIP000100"
            // beats "CIP000099".
            string cmdText = "";
            string part_number = "";
            string lastPartNumber = "";
            String regExp;
            Regex exp;

            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            // The starting value is the prefix followed by PartNumberWidth zeros, so an empty
            // database yields number 1 next.
            lastPartNumber = Global.Configuration.PartNumberPrefix + ( 0 ).ToString().PadLeft( Global.Configuration.PartNumberWidth, '0' );

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                if ( i > 0 )
                {
                    cmdText += "UNION ";
                }

                cmdText += "SELECT [" + Global.Configuration.ComponentPartNumberField + "] ";

                cmdText += "FROM [" + Global.Configuration.ComponentTables[ i ].id + "] ";
            }

            if ( cmdText != "" )
            {
                try
                {
                    regExp = String.Format( @"^{0}\d{{{1}}}$", Regex.Escape( Global.Configuration.PartNumberPrefix ), Global.Configuration.PartNumberWidth );
                    exp = new Regex( regExp, RegexOptions.IgnoreCase );
                    cmd = new OdbcCommand( cmdText );
                    reader = ExecuteReader( cmd );

                    while ( reader.Read() )
                    {
                        part_number = reader[ Global.Configuration.ComponentPartNumberField ].ToString();

                        // Numbers that do not fit the pattern, such as temporary ones, are
                        // ignored.
                        if ( exp.IsMatch( part_number ) && part_number.CompareTo( lastPartNumber ) > 0 )
                        {
                            lastPartNumber = part_number;
                        }
                    }
                }
                finally
                {
                    if ( reader != null )
                    {
                        reader.Close();
                    }
                }
            }

            return lastPartNumber;
        }
        #endregion

        #region Folder Manipulation

        /// <summary>
        /// Retrives the possible values for the next subpart type.
        /// </summary>
        /// <param name="table">The component table.</param>
        /// <param name="pathValue">The current value of the path.</param>
        /// <returns>A list of possible part types.</returns>
        public List<String> GetSubPartType( string table, string pathValue )
        {
            // Returns the distinct part types in the table that begin with pathValue, sorted.
            List<String> subPathTypes = new List<String>();
            OdbcCommand cmd;
            OdbcDataReader reader = null;

            string query;
            
            query = "SELECT DISTINCT [" + Global.Configuration.PartTypeField + "] FROM [" + table 
                + "] WHERE [" + Global.Configuration.PartTypeField + "] LIKE ? ORDER BY [" 
                + Global.Configuration.PartTypeField + "];";

            cmd = new OdbcCommand( query );
            // The value is made literal for LIKE. "[" becomes "[[]" first, then "%" becomes "[%]"
            // and "_" becomes "[_]", so the brackets added for those two are not escaped again. A
            // trailing "%" makes it a prefix match: "A_1" binds "A[_]1%".
            cmd.Parameters.AddWithValue( "Part Type", pathValue.Replace( "\\", "\\\\" ).Replace( "[", "[[]" ).Replace( "%", "[%]" ).Replace( "_", "[_]" ) + "%" );

            try
            {
                reader = ExecuteReader( cmd );

                while ( reader.Read() )
                {
                    subPathTypes.Add( reader[ Global.Configuration.PartTypeField ].ToString() );
                }
            }
            finally
            {
                if ( reader != null )
                {
                    reader.Close();
                }
            }

            return subPathTypes;
        }

        /// <summary>
        /// Retrives the fields of the table (currently only the part number is needed) of all parts that match the current path value.
        /// </summary>
        /// <param name="table">The component table.</param>
        /// <param name="pathValue">The current value of the path.</param>
        /// <returns>A data table containing all the fields required to bulid a path navigator part link.</returns>
        public DataTable GetComponentPartsLikePartType( string table, string pathValue )
        {
            // Despite the LIKE in its name, this matches part types exactly with "=".
            DataTable partTable = new DataTable();
            OdbcDataReader reader = null;
            OdbcCommand cmd;

            string query = "SELECT {0} FROM [{1}] WHERE [" + Global.Configuration.PartTypeField + "] = ?;";
            
            #region Filter Fields for Part Navigator Links
            string columns = "";

            // When the table lookup yields null or the table has no configured fields, every
            // column is selected.
            ComponentTable compTable = Global.Configuration.ComponentTables[ table ];
            if ( compTable == null || compTable.fields.Count <= 0 )
            {
                columns = "*";
            }
            else
            {
                foreach ( DataField field in compTable.fields )
                {
                    // Only fields marked as shown are selected, each under its display name with
                    // "]" doubled.
                    if ( field.isShown )
                    {
                        if ( !String.IsNullOrEmpty( columns ) )
                        {
                            columns += ", ";
                        }

                        columns += "[" + field.id.Replace( "]", "]]" ) + "] AS [" + field.name.Replace( "]", "]]" ) + "]";
                    }
                }
            }
            #endregion

            // {0} receives the column list and {1} the table name.
            query = string.Format( query, columns, table );

            cmd = new OdbcCommand( query );
            cmd.Parameters.AddWithValue( "Part Type", pathValue );

            try
            {
                reader = ExecuteReader( cmd );
                partTable.Load( reader );
            }
            finally
            {
                if ( reader != null )
                {
                    reader.Close();
                }
            }

            return partTable;
        }

        #endregion

        #region Manufacturer Parts

        /// <summary>
        /// Get the row id for a manufacturer part by its partnumber.
        /// 
        /// This is required because the link between the component part table and the manufacture part table is by the unique row ID.  
        /// Therefore in order to add a manufacturer to a component part you must know its row ID.
        /// </summary>
        /// <param name="manufacturer">The manufacturer name.</param>
        /// <param name="manufacturerPN">The manufacturer part for which to get the row id.</param>
        /// <returns>Returns the row id of a manufactuer part for the passed in part number.</returns>
        private string GetRowIDForManufacturerPart( string manufacturer, string manufacturerPN )
        {
            // Finds the manufacturer row by name and part number in the dbo schema and returns its
            // RowID, or null when none matches; the last row read wins.
            string query;
            string retVal = null;
            OdbcCommand cmd;
            OdbcDataReader reader;

            query = "SELECT [RowID] FROM [dbo].[{0}] WHERE [{1}] = ? AND [{2}] = ?;";
            query = string.Format( query, Global.Configuration.ManufacturerTable.TableName, Global.Configuration.ManufacturerNameField, Global.Configuration.ManufacturerPartNumberField );

            cmd = new OdbcCommand( query );
            cmd.Parameters.AddWithValue( Global.Configuration.ManufacturerNameField, manufacturer );
            cmd.Parameters.AddWithValue( Global.Configuration.ManufacturerPartNumberField, manufacturerPN );

            reader = ExecuteReader( cmd );

            while ( reader.Read() )
            {
                retVal = reader[ "RowID" ].ToString();
            }
            reader.Close();

            return retVal;
        }

        /// <summary>
        /// Deletes a manufacturer part by its manufacturer name and part number.
        /// </summary>
        /// <param name="manufacturer">The manufacturer name.</param>
        /// <param name="manufacturerPN">The manufacturer part number.</param>
        private void DeleteManufacturerPart( string manufacturer, string manufacturerPN )
        {
            // Deletes every manufacturer row with this name and part number. Its only caller runs
            // it once no component links to the part any more.
            string table = Global.Configuration.ManufacturerTable.TableName;

            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();

            whereFields.Add( Global.Configuration.ManufacturerNameField );
            whereValues.Add( manufacturer );

            whereFields.Add( Global.Configuration.ManufacturerPartNumberField );
            whereValues.Add( manufacturerPN );

            DeleteFromTable( table, whereFields, whereValues );
        }

        public bool DoesManufacturerPartExist( string manufacturer, string manufacturerPartNumber )
        {
            bool exists = false;
            DataTable table = null;
            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();

            whereFields.Add( Global.Configuration.ManufacturerNameField );
            whereValues.Add( manufacturer );

            whereFields.Add( Global.Configuration.ManufacturerPartNumberField );
            whereValues.Add( manufacturerPartNumber );

            // The where field list also serves as the select list, so the query reads only the
            // name and part number columns of the matching rows.
            table = SelectFromTable( Global.Configuration.ManufacturerTable.TableName, whereFields, whereFields, whereValues );

            if ( table.Rows.Count > 0 )
            {
                exists = true;
            }

            return exists;
        }

        /// <summary>
        /// Create a manufacturer part item.
        /// </summary>
        /// <param name="fields">The manufacturer part fields.</param>
        /// <param name="values">The values for the manufacturer part fields.</param>
        public void CreateManufacturerPart( List<string> fields, List<object> values )
        {
            // Inserts into the configured manufacturer table; InsertIntoTable drops empty values.
            InsertIntoTable( Global.Configuration.ManufacturerTable.TableName, fields, values );
        }

        public void UpdateManufacturerPart( string manufacturer, string manufacturerPN, List<string> fields, List<object> values )
        {
            // Updates the rows matching the name and part number. If fields include those two
            // columns, later lookups must use the new values.
            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();

            whereFields.Add( Global.Configuration.ManufacturerNameField );
            whereValues.Add( manufacturer );

            whereFields.Add( Global.Configuration.ManufacturerPartNumberField );
            whereValues.Add( manufacturerPN );

            UpdateTable( Global.Configuration.ManufacturerTable.TableName, fields, values, whereFields, whereValues );
        }

        public DataTable GetManufacturerPart( string manufacturer, string manufacturerPN )
        {
            // Returns every column of the manufacturer rows matching the name and part number.
            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();

            whereFields.Add( Global.Configuration.ManufacturerNameField );
            whereValues.Add( manufacturer );

            whereFields.Add( Global.Configuration.ManufacturerPartNumberField );
            whereValues.Add( manufacturerPN );

            return SelectFromTable( Global.Configuration.ManufacturerTable.TableName, null, whereFields, whereValues );
        }

        public ManufacturerPartStatus GetManufacturerPartStatus( string componentPN, string mfr, string mfrPN )
        {
            // Returns None unless status support is enabled and both the status field and the
            // value map are configured.
            ManufacturerPartStatus mfrPartStatus = ManufacturerPartStatus.None;

            if ( Global.Configuration.ManufacturerPartStatusEnabled && Global.Configuration.ManufacturerPartStatusField != null && Global.Configuration.ManufacturerPartStatusValues != null )
            {
                DataTable table;

                // The status field may live on the manufacturer table or on the
                // component-manufacturer link. Any other field type reads nothing and yields None.
                if ( Global.Configuration.ManufacturerPartStatusField.Type == SearchFieldType.Manufacturer )
                {
                    table = GetManufacturerPart( mfr, mfrPN );
                }
                else if ( Global.Configuration.ManufacturerPartStatusField.Type == SearchFieldType.ComponentManufacturer )
                {
                    table = GetComponentManufacturerPartData( componentPN, mfr, mfrPN );
                }
                else
                {
                    table = new DataTable();
                }

                if ( table.Rows.Count > 0 )
                {
                    // The first row's status text is lower-cased before the lookup, so "Obsolete"
                    // is looked up as "obsolete". A value missing from the map gives None.
                    string status = table.Rows[ 0 ][ Global.Configuration.ManufacturerPartStatusField.ID ].ToString();
                    if ( Global.Configuration.ManufacturerPartStatusValues.ContainsKey( status.ToLower() ) )
                    {
                        mfrPartStatus = Global.Configuration.ManufacturerPartStatusValues[ status.ToLower() ];
                    }
                }
            }

            return mfrPartStatus;
        }

        #endregion

        #region Component Mfr Association

        /// <summary>
        /// Delete all manufacturers from a given component part by its unique part number.
        /// </summary>
        /// <param name="componentPN">The component part from which you wish to delete all its manufacturer associations.</param>
        private void DeleteAllManufacturerPartsFromComponentPart( string componentPN )
        {
            // Removes each of the part's links in turn. Each removal may also delete the
            // manufacturer part when no component still uses it.
            List<Dictionary<string, string>> mfrs = GetManufacturerPartsForComponentPart( componentPN );

            foreach ( Dictionary<string, string> dict in mfrs )
            {
                string mfr = dict[ Global.Configuration.ManufacturerNameField ];
                string mfrPN = dict[ Global.Configuration.ManufacturerPartNumberField ];

                DeleteManufacturerPartFromComponentPart( componentPN, mfr, mfrPN );
            }
        }

        /// <summary>
        /// Get a list of all component parts that have a given manufacturer part already associated.
        /// </summary>
        /// <param name="manufacturerPN">The manufacturer part to search for.</param>
        /// <returns>Returns a list of all component parts that have a given manufacturer part assigned</returns>
        public List<String> GetComponentPartsWithManufacturerPart( string manufacturer, string manufacturerPN )
        {
            // Returns the part numbers of every component linked to the given manufacturer part,
            // sorted by part number.
            string queryPartsWithManufacturerPart;
            string components = "";
            List<String> parts;

            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            parts = new List<String>();

            // Joins link table c to manufacturer m by ManufacturerGUID, and to the derived table p
            // by PartGUID. p is a UNION of part number and RowID from every component table.
            queryPartsWithManufacturerPart = "SELECT p.[{0}] FROM [dbo].[" +
                Global.Configuration.ComponentManufacturerPartTable.TableName + "] c" +
                " INNER JOIN [dbo].[" +
                Global.Configuration.ManufacturerTable.TableName +
                "] m" +
                " ON m.[RowID] = c.[ManufacturerGUID]" +
                " INNER JOIN ( {1})" +
                " p " +
                " ON p.[RowID] = c.[PartGUID] " +
                " WHERE m.[{2}] = ? AND m.[{3}] = ? ORDER BY p.[{0}];";

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                if ( i > 0 )
                {
                    components += "UNION ";
                }

                components +=
                    "SELECT [" + Global.Configuration.ComponentPartNumberField + "], [RowID] ";

                components +=
                    "FROM [" + Global.Configuration.ComponentTables[ i ].id + "] ";
            }

            queryPartsWithManufacturerPart = string.Format( queryPartsWithManufacturerPart, Global.Configuration.ComponentPartNumberField, components, Global.Configuration.ManufacturerNameField, Global.Configuration.ManufacturerPartNumberField );

            cmd = new OdbcCommand( queryPartsWithManufacturerPart );
            // Two values are bound, the manufacturer name and then the part number, matching the
            // two placeholders.
            cmd.Parameters.AddWithValue( Global.Configuration.ManufacturerNameField, manufacturer );
            cmd.Parameters.AddWithValue( Global.Configuration.ManufacturerPartNumberField, manufacturerPN );
            
            reader = ExecuteReader( cmd );
            while ( reader.Read() )
            {
                parts.Add( reader[ Global.Configuration.ComponentPartNumberField ].ToString() );
            }
            reader.Close();

            return parts;
        }

        /// <summary>
        /// Gets a data table containing the table name and the part number of all parts with a given manufacturer part associated
        /// </summary>
        /// <param name="manufacturer">The manufacturer name</param>
        /// <param name="manufacturerPN">The manufacturer part number</param>
        /// <returns>A data table containing the table name and part number of all parts with a given manufacturer part associated.</returns>
        public DataTable GetComponentPartAndCategoriesWithManufacturerPart( string manufacturer, string manufacturerPN )
        {
            // Works like GetComponentPartsWithManufacturerPart, but each branch of p also carries
            // its table id as [Category], so the result has Category and part number columns.
            string queryPartsWithManufacturerPart;
            string components = "";
            DataTable table = new DataTable();

            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            queryPartsWithManufacturerPart = "SELECT p.[Category], p.[{0}] AS [" +
                Global.Configuration.ComponentPartNumberField +
                "] FROM [dbo].[" +
                Global.Configuration.ComponentManufacturerPartTable.TableName + "] c" +
                " INNER JOIN [dbo].[" +
                Global.Configuration.ManufacturerTable.TableName +
                "] m" +
                " ON m.[RowID] = c.[ManufacturerGUID]" +
                " INNER JOIN ( {1})" +
                " p " +
                " ON p.[RowID] = c.[PartGUID] " +
                " WHERE m.[{2}] = ? AND m.[{3}] = ? ORDER BY p.[{0}];";

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                if ( i > 0 )
                {
                    components += "UNION ";
                }

                components += "SELECT '" + Global.Configuration.ComponentTables[i].id + "' AS [Category], ["
                    + Global.Configuration.ComponentPartNumberField + "], [RowID] ";

                components +=
                    "FROM [" + Global.Configuration.ComponentTables[ i ].id + "] ";
            }

            queryPartsWithManufacturerPart = string.Format( queryPartsWithManufacturerPart, Global.Configuration.ComponentPartNumberField, components, Global.Configuration.ManufacturerNameField, Global.Configuration.ManufacturerPartNumberField );

            cmd = new OdbcCommand( queryPartsWithManufacturerPart );
            cmd.Parameters.AddWithValue( Global.Configuration.ManufacturerNameField, manufacturer );
            cmd.Parameters.AddWithValue( Global.Configuration.ManufacturerPartNumberField, manufacturerPN );

            try
            {
                reader = ExecuteReader( cmd );
                table.Load( reader );
            }
            finally
            {
                if ( reader != null )
                {
                    reader.Close();
                    reader.Dispose();
                }
            }

            return table;
        }

        /// <summary>
        /// Gets a list of all manufacturer parts that are assigned to a given component component part.
        /// </summary>
        /// <param name="componentPN">The component part for which you wish to retrieve all the manufactuer parts.</param>
        /// <returns>A list of all manufactuer parts that are assigned to a given component part.</returns>
        public List<Dictionary<string, string>> GetManufacturerPartsForComponentPart( string componentPN )
        {
            // Returns one dictionary per manufacturer linked to the part, keyed by the configured
            // name and part number field names. The list is in link Order, then name, then part
            // number. AddManufacturerPartToComponentPart and ChangeComponentManufacturerOrder
            // depend on this order.
            string queryManufacturerPartsForComponentPart;
            string components = "";
            List<Dictionary<string, string>> mfrs;

            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            mfrs = new List<Dictionary<string, string>>();
            Dictionary<string, string> mfr;

            queryManufacturerPartsForComponentPart = "SELECT m.[{0}], m.[{1}] FROM [dbo].[" +
                Global.Configuration.ComponentManufacturerPartTable.TableName + "] c" +
                " INNER JOIN [dbo].[" +
                Global.Configuration.ManufacturerTable.TableName +
                "] m" +
                " ON m.[RowID] = c.[ManufacturerGUID]" +
                " INNER JOIN ( {2})" +
                " p " +
                " ON p.[RowID] = c.[PartGUID] " +
                " WHERE p.[{3}] = ? ORDER BY c.[Order], m.[{0}], m.[{1}];";

            for ( int i = 0; i < Global.Configuration.ComponentTables.Count; i++ )
            {
                if ( i > 0 )
                {
                    components += "UNION ";
                }

                components +=
                    "SELECT [" + Global.Configuration.ComponentPartNumberField + "], [RowID] ";

                components +=
                    "FROM [" + Global.Configuration.ComponentTables[ i ].id + "] ";
            }

            queryManufacturerPartsForComponentPart = 
                String.Format( queryManufacturerPartsForComponentPart, Global.Configuration.ManufacturerNameField, 
                Global.Configuration.ManufacturerPartNumberField, components, 
                Global.Configuration.ComponentPartNumberField );

            cmd = new OdbcCommand( queryManufacturerPartsForComponentPart );
            cmd.Parameters.AddWithValue( Global.Configuration.ComponentPartNumberField, componentPN );

            reader = ExecuteReader( cmd );
            while ( reader.Read() )
            {
                mfr = new Dictionary<string, string>();

                // Values are stored as text, so a NULL becomes "".
                mfr.Add( Global.Configuration.ManufacturerNameField, reader[ Global.Configuration.ManufacturerNameField ].ToString() );
                mfr.Add( Global.Configuration.ManufacturerPartNumberField, reader[ Global.Configuration.ManufacturerPartNumberField ].ToString() );

                mfrs.Add( mfr );
            }
            reader.Close();

            return mfrs;
        }

        /// <summary>
        /// Associates a given component part and manufacturer part
        /// </summary>
        /// <param name="componentPN">The component part.</param>
        /// <param name="manufacturerPN">The manufacturer part.</param>
        /// <param name="data">Any extra column data for the join.</param>
        public void AddManufacturerPartToComponentPart( string componentPN, string manufacturer, string manufacturerPN, List<string> fields, List<object> values )
        {
            // Links a manufacturer part to a component part unless that pair is already linked,
            // comparing names and numbers case-insensitively. The link row gets both RowIDs and,
            // unless the caller gave one, an Order equal to the current number of links, which
            // places it last: with two links it gets Order 2. Nothing is written if either part
            // cannot be found. The caller's lists are extended in place.
            bool exists = false;
            string componentRowId = "";
            string manufacturerRowId = "";
            List<Dictionary<string, string>> existingMfrs;
            
            existingMfrs = GetManufacturerPartsForComponentPart( componentPN );

            foreach ( Dictionary<string, string> dict in existingMfrs )
            {
                if ( dict[ Global.Configuration.ManufacturerNameField ].Equals( manufacturer, StringComparison.CurrentCultureIgnoreCase )
                    && dict[ Global.Configuration.ManufacturerPartNumberField ].Equals( manufacturerPN, StringComparison.CurrentCultureIgnoreCase ) )
                {
                    exists = true;
                }
            }

            if ( !exists )
            {
                fields = fields == null ? new List<string>() : fields;
                values = values == null ? new List<object>() : values;

                componentRowId = GetRowIDForComponentPart( componentPN );
                manufacturerRowId = GetRowIDForManufacturerPart( manufacturer, manufacturerPN );
                if ( ! string.IsNullOrEmpty( componentRowId ) && !string.IsNullOrEmpty( manufacturerRowId ) )
                {
                    if ( fields.Contains( "PartGUID" ) )
                    {
                        // A PartGUID passed by the caller is overwritten with the looked-up RowID.
                        values[ fields.IndexOf( "PartGUID" ) ] = componentRowId;
                    }
                    else
                    {
                        fields.Add( "PartGUID" );
                        values.Add( componentRowId );
                    }

                    if ( fields.Contains( "ManufacturerGUID" ) )
                    {
                        values[ fields.IndexOf( "ManufacturerGUID" ) ] = manufacturerRowId;
                    }
                    else
                    {
                        fields.Add( "ManufacturerGUID" );
                        values.Add( manufacturerRowId );
                    }
                    
                    if ( ! fields.Contains( "Order" ) ) 
                    {
                        fields.Add( "Order" );
                        values.Add( existingMfrs.Count );
                    }

                    // InsertIntoTable drops any empty values before the insert.
                    InsertIntoTable( Global.Configuration.ComponentManufacturerPartTable.TableName, fields, values );
                }
            }
        }

        /// <summary>
        /// Removes a given association between a component part and a manufacturer part.
        /// </summary>
        /// <param name="componentPN">The component part.</param>
        /// <param name="manufacturerRowID">The manufacturer part.</param>
        public void DeleteManufacturerPartFromComponentPart( string componentPN, string manufacturer, string manufacturerPN )
        {
            string cmdText;

            // Both RowIDs are looked up first, and the link rows are deleted only when both exist.
            string componentRowId = GetRowIDForComponentPart( componentPN );
            string manufacturerRowId = GetRowIDForManufacturerPart( manufacturer, manufacturerPN );
            OdbcCommand cmd;

            //If the componentRowId and the manufacturerRowId are not something and greater than 0, do not issue the delete commend as this means no rows deleted
            if ( !string.IsNullOrEmpty( componentRowId ) && !string.IsNullOrEmpty( manufacturerRowId ) )
            {
                cmdText = "DELETE FROM [dbo].[" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] WHERE [PartGUID] = ? AND [ManufacturerGUID] = ?;";

                cmd = new OdbcCommand( cmdText );
                cmd.Parameters.AddWithValue( "PartGUID", componentRowId );
                cmd.Parameters.AddWithValue( "ManufacturerGUID", manufacturerRowId );

                ExecuteNonQuery( cmd );
            }

            //If non of the components that were linked had this manufacturer part use this function to delete it.
            List<string> components = GetComponentPartsWithManufacturerPart( manufacturer, manufacturerPN );
            // This check runs whether or not a link was deleted above.
            if ( components.Count <= 0 )
            {
                DeleteManufacturerPart( manufacturer, manufacturerPN );
            }

        }

        /// <summary>
        /// Gets a datatable containing information about the association of a given manufacturer part to a given component part
        /// </summary>
        /// <param name="componentPN">The component part.</param>
        /// <param name="manufacturerRowID">The manufacturer part.</param>
        public DataTable GetComponentManufacturerPartData( string componentPN, string manufacturer, string manufacturerPN )
        {
            // Reads all columns of the link rows between the two parts, matched by PartGUID and
            // ManufacturerGUID.
            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();
            string componentRowId = GetRowIDForComponentPart( componentPN );
            string manufacturerRowId = GetRowIDForManufacturerPart( manufacturer, manufacturerPN );

            whereFields.Add( "PartGUID" );
            whereValues.Add( componentRowId );

            whereFields.Add( "ManufacturerGUID" );
            whereValues.Add( manufacturerRowId );

            return SelectFromTable( Global.Configuration.ComponentManufacturerPartTable.TableName, null, whereFields, whereValues );
        }

        /// <summary>
        /// Stores additional information about the join between a given component part and a given manufacturer part.
        /// </summary>
        /// <param name="componentPN">The component part.</param>
        /// <param name="manufacturerRowID">The manufacturer part.</param>
        /// <param name="fields">Any extra column fields for the join.</param>
        /// <param name="values">Any extra column data for the join.</param>
        /// <remarks>Only useful for inserting / modifing associations, executes an UPDATE SQL command.</remarks>
        public void UpdateComponentManufacturerPartData( string componentPN, string manufacturer, string manufacturerPN, List<string> fields, List<object> values )
        {
            // Updates columns of an existing link, and does nothing when either RowID lookup
            // fails.
            List<string> whereFields = new List<string>();
            List<object> whereValues = new List<object>();
            string componentRowId = GetRowIDForComponentPart( componentPN );
            string manufacturerRowId = GetRowIDForManufacturerPart( manufacturer, manufacturerPN );

            if ( !string.IsNullOrEmpty( componentRowId ) && !string.IsNullOrEmpty( manufacturerRowId ) )
            {
                // Make sure the order value is an int
                if ( fields.Contains( "Order" ) )
                {
                    int order = 0;
                    int orderIndex = fields.IndexOf( "Order" );
                    // An Order that is not already an int is parsed from its text: "3" becomes 3,
                    // while "abc" is removed from both lists. If that removal leaves no fields,
                    // UpdateTable throws ArgumentException. The caller's lists are changed in
                    // place.
                    if ( !( values[ orderIndex ] is int ) )
                    {
                        if ( !int.TryParse( values[ orderIndex ].ToString(), out order ) )
                        {
                            fields.RemoveAt( orderIndex );
                            values.RemoveAt( orderIndex );
                        }
                        else
                        {
                            values[ orderIndex ] = order;
                        }
                    }
                }

                whereFields.Add( "PartGUID" );
                whereValues.Add( componentRowId );

                whereFields.Add( "ManufacturerGUID" );
                whereValues.Add( manufacturerRowId );

                UpdateTable( Global.Configuration.ComponentManufacturerPartTable.TableName, fields, values, whereFields, whereValues );
            }
        }

        public void ChangeComponentManufacturerOrder( string componentPN, string manufacturer, string manufacturerPN, int amount )
        {
            // Moves one manufacturer up or down the part's list by amount, then rewrites Order as
            // 0, 1, 2 and so on for every link. Example: in [A,B,C,D], moving C by -1 gives
            // [A,C,B,D], and moving B by +2 gives [A,C,D,B]. An amount of zero or an unknown
            // manufacturer changes nothing.
            int currentIndex = -1;
            int newIndex;
            List<Dictionary<string, string>> existingMfrs = GetManufacturerPartsForComponentPart( componentPN );
            List<Dictionary<string, string>> newArray = new List<Dictionary<string, string>>();

            if ( amount != 0 )
            {
                for ( int i = 0; i < existingMfrs.Count; i++ )
                {
                    if ( existingMfrs[ i ][ Global.Configuration.ManufacturerNameField ].Equals( manufacturer, StringComparison.CurrentCultureIgnoreCase )
                        && existingMfrs[ i ][ Global.Configuration.ManufacturerPartNumberField ].Equals( manufacturerPN, StringComparison.CurrentCultureIgnoreCase ) )
                    {
                        currentIndex = i;
                        break;
                    }
                }

                if ( currentIndex > -1 )
                {
                    newIndex = currentIndex + amount;

                    // The target index is clamped to the ends of the list.
                    if ( newIndex < 0 )
                    {
                        newIndex = 0;
                    }

                    if ( newIndex >= existingMfrs.Count )
                    {
                        newIndex = existingMfrs.Count - 1;
                    }

                    for ( int i = 0; i < existingMfrs.Count; i++ )
                    {
                        if ( i == newIndex )
                        {
                            // Moving up places the item before the entry at the target index;
                            // moving down places it after.
                            if ( amount < 0 )
                            {
                                newArray.Add( existingMfrs[ currentIndex ] );
                                newArray.Add( existingMfrs[ i ] );
                            }
                            else if ( amount > 0 )
                            {
                                newArray.Add( existingMfrs[ i ] );
                                newArray.Add( existingMfrs[ currentIndex ] );
                            }
                        }
                        else if ( i != currentIndex )
                        {
                            newArray.Add( existingMfrs[ i ] );
                        }
                    }

                    // Each entry is written separately, one update per link, and each update looks
                    // up both RowIDs again.
                    for ( int i = 0; i < newArray.Count; i++ )
                    {
                        string mfr = newArray[ i ][ Global.Configuration.ManufacturerNameField ];
                        string mfrPN = newArray[ i ][ Global.Configuration.ManufacturerPartNumberField ];

                        List<string> fields = new List<string>();
                        List<object> values = new List<object>();

                        fields.Add( "Order" );
                        values.Add( i );

                        UpdateComponentManufacturerPartData( componentPN, mfr, mfrPN, fields, values );
                    }
                }
            }
        }

        public DataTable GetComponentPartHistory( string componentPN )
        {
            // Reads every version of the part's row from the audit table named "A_" plus the
            // component table id, newest first, with the shown fields under their display names.
            // An unknown part returns an empty table.
            string cmdTemplate = "SELECT [CreateDate] AS [Last Modified], [CreatedBy] AS [Last Modified By]{0} FROM [dbo].[A_{1}] WHERE [RowID] = ? ORDER BY [CreateDate] DESC, [DeleteDate] DESC;";
            string columns = "";
            string componentRowId = GetRowIDForComponentPart( componentPN );
            String componentCategory = GetCategoryForComponentPart( componentPN );
            ComponentTable table = Global.Configuration.ComponentTables[ componentCategory ];

            DataTable history = new DataTable();
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            if ( ! String.IsNullOrEmpty( componentRowId ) && ! string.IsNullOrEmpty( componentCategory ) && table != null )
            {
                foreach ( DataField field in table.fields )
                {
                    if ( field.isShown )
                    {
                        columns += ", [" + field.id.Replace( "]", "]]" ) + "] AS [" + field.name.Replace( "]", "]]" ) + "]";
                    }
                }

                cmdTemplate = string.Format( cmdTemplate, columns, componentCategory );

                cmd = new OdbcCommand( cmdTemplate );
                cmd.Parameters.AddWithValue( "RowID", componentRowId );

                try
                {
                    reader = ExecuteReader( cmd );
                    history.Load( reader );
                }
                finally
                {
                    if ( reader != null )
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                }
            }

            return history;
        }

        /// <summary>
        /// Builds a change log of the part's manufacturer links from the audit copies of the link
        /// and manufacturer tables, labelling entries Removed, Added or Updated, newest first. Each
        /// branch uses the newest audit version of the manufacturer row. Removed takes a link's
        /// latest deleted version when the link has no undeleted version. Added takes an undeleted
        /// version of a never-deleted link, or a link's earliest version. Updated takes the
        /// remaining changed versions.
        /// </summary>
        public DataTable GetComponentMfrAssociationHistory( string componentPN )
        {
            // The order of the fields being selected can't be changed because it is bound in the code as [0], [1], [2], [3], [4]
            string cmdTemplate =
                    "SELECT [Last Modified], [Modified By], [{0}], [{1}], [Action] " +
                    "FROM ( " +
                    "	SELECT c.[RowID], m.[{0}], m.[{1}], c.[Order]{3}, c.[DeleteDate] AS [Last Modified], c.[DeletedBy] AS [Modified By], 'Removed' AS [Action] " +
                    "	FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] c " +
                    "	LEFT JOIN [dbo].[A_{2}] m ON c.[ManufacturerGUID] = m.[RowID] " +
                    "	WHERE " +
                    "		c.[PartGUID] = ? AND " +
                    "		c.[DeleteDate] IS NOT NULL AND " +
                    "		m.[CreateDate] = ( SELECT MAX([CreateDate]) FROM [dbo].[A_{2}] WHERE [RowID] = c.[ManufacturerGUID] ) AND " +
                    "		c.[RowID] NOT IN ( SELECT RowID FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] WHERE [DeleteDate] IS NULL AND [RowID] = c.[RowID] ) AND " +
                    "		c.[DeleteDate] = ( SELECT MAX([DeleteDate]) FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] WHERE [RowID] = c.[RowID] ) " +
                    "	UNION " +
                    "	SELECT c.[RowID], m.[{0}], m.[{1}], c.[Order]{3}, c.[CreateDate] AS [Last Modified], c.[CreatedBy] AS [Modified By], 'Added' AS [Action] " +
                    "	FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] c " +
                    "	LEFT JOIN [dbo].[A_{2}] m ON c.[ManufacturerGUID] = m.[RowID] " +
                    "	WHERE " +
                    "		c.[PartGUID] = ? AND " +
                    "		m.[CreateDate] = ( SELECT MAX([CreateDate]) FROM [dbo].[A_{2}] WHERE [RowID] = c.[ManufacturerGUID] ) AND " +
                    "		( " +
                    "			( c.[DeleteDate] IS NULL AND c.[RowID] NOT IN ( SELECT RowID FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] WHERE [DeleteDate] IS NOT NULL AND [RowID] = c.[RowID] ) ) OR " +
                    "			( c.[DeleteDate] IS NOT NULL AND c.[CreateDate] = ( SELECT MIN([CreateDate]) FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] WHERE [RowID] = c.[RowID] )) " +
                    "		) " +
                    "	UNION " +
                    "	SELECT c.[RowID], m.[{0}], m.[{1}], c.[Order]{3}, c.[CreateDate] AS [Last Modified], c.[CreatedBy] AS [Modified By], 'Updated' AS [Action] " +
                    "	FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] c " +
                    "	LEFT JOIN [dbo].[A_{2}] m ON c.[ManufacturerGUID] = m.[RowID] " +
                    "	WHERE " +
                    "		c.[PartGUID] = ? AND " +
                    "		m.[CreateDate] = ( SELECT MAX([CreateDate]) FROM [dbo].[A_{2}] WHERE [RowID] = c.[ManufacturerGUID] ) AND " +
                    "		( " +
                    "			( c.[DeleteDate] IS NULL AND c.[RowID] IN ( SELECT RowID FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] WHERE [DeleteDate] IS NOT NULL AND [RowID] = c.[RowID] )) OR " +
                    "			( c.[DeleteDate] IS NOT NULL AND c.[DeleteDate] <> ( SELECT MIN([DeleteDate]) FROM [dbo].[A_" + Global.Configuration.ComponentManufacturerPartTable.TableName + "] WHERE [RowID] = c.[RowID] )) " +
                    "		) " +
                    ") a ORDER BY [Last Modified] DESC;";
            // {3} receives the link table's configured fields. They appear in the inner selects
            // but not in the outer list, so they are not returned, though they still make rows
            // distinct for the UNION.
            string columns = "";
            string componentRowId = GetRowIDForComponentPart( componentPN );

            DataTable history = new DataTable();
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            foreach ( DataField field in Global.Configuration.ComponentManufacturerPartTable.Fields )
            {
                columns += string.Format( ", c.[{0}] AS [{1}]", field.id.Replace( "]", "]]" ), field.name.Replace( "]", "]]" ) );
            }

            if ( ! String.IsNullOrEmpty( componentRowId ) )
            {
                cmdTemplate = string.Format( cmdTemplate, 
                    Global.Configuration.ManufacturerNameField, 
                    Global.Configuration.ManufacturerPartNumberField, 
                    Global.Configuration.ManufacturerTable.TableName, 
                    columns );

                cmd = new OdbcCommand( cmdTemplate );

                // Each of the three UNION branches has one "?", and all three are bound to the
                // part's RowID.
                for ( int i = 0; i < 3; i++ )
                {
                    cmd.Parameters.AddWithValue( "PartGUID", componentRowId );
                }

                try
                {
                    reader = ExecuteReader( cmd );
                    history.Load( reader );
                }
                finally
                {
                    if ( reader != null )
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                }
            }

            return history;
        }

        public DataTable GetManufacturerPartHistory( string manufacturer, string manufacturerPN )
        {
            // Works like GetComponentPartHistory, for the manufacturer part's rows in the audit
            // table named "A_" plus the manufacturer table name.
            string cmdTemplate = "SELECT [CreateDate] AS [Last Modified], [CreatedBy] AS [Last Modified By]{0} FROM [dbo].[A_{1}] WHERE [RowID] = ? ORDER BY [CreateDate] DESC, [DeleteDate] DESC;";
            string columns = "";
            string mfrRowId = GetRowIDForManufacturerPart( manufacturer, manufacturerPN );
            ManufacturerTable table = Global.Configuration.ManufacturerTable;

            DataTable history = new DataTable();
            OdbcCommand cmd = null;
            OdbcDataReader reader = null;

            if ( !string.IsNullOrEmpty( mfrRowId ) && !string.IsNullOrEmpty( table.TableName ) && table != null )
            {
                foreach ( DataField field in table.Fields )
                {
                    if ( field.isShown )
                    {
                        columns += ", [" + field.id.Replace( "]", "]]" ) + "] AS [" + field.name.Replace( "]", "]]" ) + "]";
                    }
                }

                cmdTemplate = string.Format( cmdTemplate, columns, table.TableName );

                cmd = new OdbcCommand( cmdTemplate );
                cmd.Parameters.AddWithValue( "RowID", mfrRowId );

                reader = ExecuteReader( cmd );
                history.Load( reader );
                reader.Close();
                reader.Dispose();
            }

            return history;
        }

        #endregion

        #region Mails

        public void SendDBMail( string mType, string mSubject, string mBody )
        {
            // The four-argument overload sends this empty item as NULL.
            SendDBMail( mType, mSubject, mBody, "" );
        }

        public void SendDBMail( string mType, string mSubject, string mBody, string item )
        {
            // ODBC call escape syntax runs the stored procedure with four positional arguments,
            // bound below in the order type, subject, body, item.
            OdbcCommand cmd = new OdbcCommand( "{ CALL dbo.cip_EmailDistributor(?,?,?,?) }" );
            cmd.CommandType = CommandType.StoredProcedure;

            cmd.Parameters.Add( "@mType", OdbcType.NVarChar ).Value = mType;
            cmd.Parameters.Add( "@mSubject", OdbcType.NVarChar ).Value = mSubject;
            cmd.Parameters.Add( "@mBody", OdbcType.Text ).Value = mBody;

            if ( item == "" )
            {
                cmd.Parameters.Add( "@item", OdbcType.Text ).Value = DBNull.Value;
            }
            else
            {
                cmd.Parameters.Add( "@item", OdbcType.Text ).Value = item;
            }

            // Runs through ExecuteNonQuery, so the session settings and the audit user apply here
            // too when non-query support is on.
            ExecuteNonQuery( cmd );
        }
        #endregion

        #region Testing and Validation

        /// <summary>
        /// Used to test if a specified database object exists.
        /// </summary>
        /// <param name="name">The name of the db object to test (i.e. "NestedPartLinksView").</param>
        /// <param name="type">The type of the object to be queried.</param>
        /// <returns></returns>
        public bool DBObjectExists( string name, string type )
        {
            // Checks the sysobjects catalogue for an object with the given name. Only the type
            // "storedprocedure" adds a type filter (xtype 'P'); any other type matches on the name
            // alone.
            OdbcCommand cmd = null;
            OdbcDataReader reader;
            String query = @"SELECT * FROM dbo.sysobjects {0};";
            String nameClause = @"WHERE name = ?";
            bool exists = false;

            switch ( type )
            {
                case "storedprocedure":
                    {
                        nameClause += " AND xtype = 'P'";
                        break;
                    }
            }

            query = string.Format( query, nameClause );

            cmd = new OdbcCommand( query );
            cmd.Parameters.AddWithValue( "name", name );

            reader = ExecuteReader( cmd );

            // HasRows is true when at least one row matches.
            exists = reader.HasRows;

            reader.Close();

            return exists;
        }

        #endregion

        #region Distributor Sync
        /// <summary>
        /// Syncs existing Component Manufacturer Parts with the distributors
        /// </summary>
        public void DistributorSync( List<IDistributorSearch> distributors )
        {
            // Refreshes manufacturer part columns from distributor data. For each distributor it
            // gathers the manufacturer table's distinct distributor part numbers, asks the
            // distributor for all of them at once, and updates each matching row with the mapped
            // values. Progress, the cancel flag, times and errors are kept as properties through
            // Global.dbAdapter, so another request can watch or cancel the sync. Errors are not
            // rethrown; their messages go into DistributorSyncError.
            string table, error = "";
            List<string> whereFieldIDs;
            List<string> updateFieldIDs;
            List<object> parameterValues;
            List<object> whereParameterValues;
            List<string> distributorPartNumbers;
            List<ManufacturerFieldMapping> syncToColumns;
            DataTable dt;
            ManufacturerFieldMapping dpnToColumn;
            SerializableDictionary<string, DistributorFieldValueSet> distributorData;
            DateTime startTime, updTime, endTime;
            int count = 0;

            try
            {
                startTime = DateTime.Now;
                // Resets the status properties before the first distributor. Times are stored in
                // the current culture's text form.
                Global.dbAdapter.SetProperty( "DistributorSyncStartTime", startTime.ToString() );
                Global.dbAdapter.SetProperty( "DistributorSyncEndTime", "" );
                Global.dbAdapter.SetProperty( "DistributorSyncError", "" );
                Global.dbAdapter.SetProperty( "DistributorSyncProgress", "Starting Distributor Sync" );
                Global.dbAdapter.SetProperty( "DistributorSyncCancel", "false" );

                foreach ( IDistributorSearch distributor in distributors )
                {
                    // If user cancel is pressed
                    if ( Global.dbAdapter.GetProperty( "DistributorSyncCancel", "false" ) == "true" )
                    {
                        // Cancel is checked before each distributor and before each part.
                        // Returning here still runs the finally, which records the end time.
                        Global.dbAdapter.SetProperty( "DistributorSyncProgress", "User Canceled" );
                        return;
                    }

                    Global.dbAdapter.SetProperty( "DistributorSyncProgress", String.Format( "Syncing {0} Parts", distributor.Configuration.Name ) );

                    whereFieldIDs = new List<string>();
                    updateFieldIDs = new List<string>();
                    syncToColumns = new List<ManufacturerFieldMapping>();
                    dpnToColumn = null;

                    // Mappings flagged Sync become update columns. The mapping flagged as the
                    // distributor part number decides which column identifies rows, and a later
                    // flagged mapping replaces an earlier one.
                    foreach ( ManufacturerFieldMapping mapping in distributor.Configuration.ManufacturerPartMappings )
                    {
                        if ( mapping.Sync )
                        {
                            syncToColumns.Add( mapping );
                            updateFieldIDs.Add( mapping.CISField );
                        }

                        if ( mapping.DistributorPartNumberMapping )
                        {
                            dpnToColumn = mapping;
                        }
                    }

                    if ( distributor.Configuration.UpdateTimeField != null && distributor.Configuration.UpdateTimeField.Trim() != "" )
                    {
                        // The update time column, when configured, goes last, matching its value,
                        // which is also added last.
                        updateFieldIDs.Add( distributor.Configuration.UpdateTimeField );
                    }

                    // A distributor with no part number mapping, or with no synced column, is
                    // skipped.
                    if ( dpnToColumn != null && syncToColumns.Count > 0 )
                    {
                        table = Global.Configuration.ManufacturerTable.TableName;
                        whereFieldIDs.Add( dpnToColumn.CISField );

                        // The where list doubles as the select list here, giving "SELECT DISTINCT
                        // [dpn] FROM [table];".
                        dt = SelectFromTable( table, whereFieldIDs, null, null, true );

                        distributorPartNumbers = new List<string>();

                        // Populate the distinct list of parts to search
                        foreach ( DataRow row in dt.Rows )
                        {
                            // Null and blank values are skipped, and exact duplicates are kept
                            // once.
                            if ( ! row.IsNull( dpnToColumn.CISField ) && row[ dpnToColumn.CISField ].ToString().Trim() != "" )
                            {
                                String number = row[ dpnToColumn.CISField ].ToString();

                                if ( ! distributorPartNumbers.Contains( number ) )
                                {
                                    distributorPartNumbers.Add( number );
                                }
                            }
                        }

                        if ( distributorPartNumbers.Count > 0 )
                        {
                            // count restarts for each distributor.
                            count = 0;
                            // Search the distributor for the needed parts
                            distributorData = distributor.DistributorPartNumberSearch( distributorPartNumbers );
                            // One timestamp is used for every row updated from this distributor.
                            updTime = DateTime.Now;

                            // Itterate the results
                            foreach ( String distributorPartNumber in distributorPartNumbers )
                            {
                                // If user cancel is pressed
                                if ( Global.dbAdapter.GetProperty( "DistributorSyncCancel", "false" ) == "true" )
                                {
                                    Global.dbAdapter.SetProperty( "DistributorSyncProgress", "User Canceled" );
                                    return;
                                }

                                // Progress is written every fifth part. count is raised after this
                                // check, so the text reads "0 of N", "5 of N" and so on.
                                if ( count % 5 == 0 ) {
                                    Global.dbAdapter.SetProperty( "DistributorSyncProgress", String.Format( "Syncing {0} Parts ({1} of {2})", distributor.Configuration.Name, count, distributorPartNumbers.Count ) );
                                }

                                count++;

                                DistributorFieldValueSet row = null;

                                // A number the distributor returned nothing for is skipped, and
                                // its rows are left unchanged.
                                if ( distributorData.ContainsKey( distributorPartNumber ) )
                                {
                                    row = distributorData[ distributorPartNumber ];
                                }

                                if ( row != null && row.Count > 0 )
                                {
                                    // foreach found
                                    whereParameterValues = new List<object>();
                                    parameterValues = new List<object>();

                                    // Append the distributor part number to the where clause parameters
                                    whereParameterValues.Add( distributorPartNumber );

                                    // Build a list of updates
                                    foreach ( ManufacturerFieldMapping mapping in syncToColumns )
                                    {
                                        // Only the first distributor field of each mapping is
                                        // read. A missing value becomes DBNull, and UpdateTable
                                        // then sets that column to NULL.
                                        DistributorFieldValue value = distributor.ResultsHelper.GetProductAttributeValue( mapping.DistributorField[ 0 ], row );
                                        if ( value != null )
                                        {
                                            parameterValues.Add( value.Value );
                                        }
                                        else
                                        {
                                            parameterValues.Add( DBNull.Value );
                                        }
                                    }

                                    // Add the update time
                                    if ( distributor.Configuration.UpdateTimeField != null && distributor.Configuration.UpdateTimeField.Trim() != "" )
                                    {
                                        // Values were added in the same order as updateFieldIDs,
                                        // so the time lines up with the time column. Every row
                                        // whose part number column equals this number is updated.
                                        parameterValues.Add( updTime );
                                    }

                                    // Call update functions
                                    UpdateTable( table, updateFieldIDs, parameterValues, whereFieldIDs, whereParameterValues );
                                }
                            }
                        }
                    }
                }
                // Reached only when every distributor finished without a cancel or an error.
                Global.dbAdapter.SetProperty( "DistributorSyncProgress", "Complete" );
            }
            catch ( Exception ex )
            {
                // The outer message and each inner message, one per line, make up the error text.
                error += ex.Message + Environment.NewLine;
                for ( Exception innerEx = ex.InnerException; innerEx != null; innerEx = innerEx.InnerException )
                {
                    error += innerEx.Message + Environment.NewLine;
                }
            }
            finally
            {
                // The end time and the error text are written in every outcome; the error is empty
                // after success or cancel.
                endTime = DateTime.Now;
                Global.dbAdapter.SetProperty( "DistributorSyncEndTime", endTime.ToString() );
                Global.dbAdapter.SetProperty( "DistributorSyncError", error );
            }
        }
        #endregion
    }

}
