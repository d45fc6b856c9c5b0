using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ElveZo
{
    /// <summary>
    /// Suggestions for a value edited in the details grid: the values the current database already
    /// holds in that field, offered when they start with the typed text (case ignored).
    /// </summary>
    public class DetailsBoxSuggestionProvider : IAutoCompleteDataProvider
    {
        private readonly string fieldName;
        private List<string> possibleValues = new List<string>();

        public DetailsBoxSuggestionProvider(string field)
        {
            fieldName = field;
        }

        /// <summary>
        /// Reads the distinct non-empty values of the field from the current database. A field
        /// that is no column of the sound table, or a database that cannot be opened, leaves the
        /// list empty.
        /// </summary>
        public void SetPossibleValuesFromDB()
        {
            possibleValues = new List<string>();
            DatabaseController local_dbc = new DatabaseController();
            try
            {
                if (!local_dbc.Open())
                    return;
                DataTable dt = local_dbc.SelectData(fieldName);
                if (dt.Columns.Count == 0)
                    return;
                possibleValues = dt.Rows.Cast<DataRow>()
                    .Select(r => Convert.ToString(r[0]))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "DetailsBoxSuggestionProvider.SetPossibleValuesFromDB: " + ex.Message);
            }
            finally
            {
                local_dbc.Close(1);
            }
        }

        public IEnumerable<string> GetItems(string textPattern, out List<string> theSaurus)
        {
            theSaurus = new List<string>();
            if (string.IsNullOrEmpty(textPattern))
                return new List<string>();
            return possibleValues.Where(s => s.StartsWith(textPattern, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
