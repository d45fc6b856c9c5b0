using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElveZo
{
    /// <summary>
    /// Builds the MATCH text of the full-text search on v_sound. A search field may name one
    /// column, several joined by "+" ("desc+fname+folder"), or "All"/"" for every column. A search
    /// value holds words (each matched as a word prefix), "-word" or "NOT word" to exclude a word,
    /// and may hold AND, OR and parentheses, as the thesaurus writes them. Values arrive with their
    /// single quotes already doubled, because the text is placed inside '...' of the SQL.
    /// </summary>
    public class QueryBuilder
    {
        private readonly StringBuilder _match = new StringBuilder();

        /// <summary>
        /// True once a search value has been added.
        /// </summary>
        public bool hasParameter { get; private set; }

        /// <summary>
        /// Replaces the characters that would break the MATCH text (the double quote that the
        /// terms are wrapped in, and the query syntax characters that are not supported here) by
        /// spaces. Null gives "".
        /// </summary>
        public string removeIllegalCharacter(string value)
        {
            if (value == null)
                return "";
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
                sb.Append(IllegalCharacters.IndexOf(c) >= 0 ? ' ' : c);
            return sb.ToString();
        }

        private const string IllegalCharacters = "\"{}[]^:;,.!?/\\+=<>&|~#$%@`";

        public void AddSearchParam(string field, string value, string op = "AND")
        {
            string expression = BuildExpression(value);
            if (expression.Length == 0)
                return;
            if (_match.Length > 0)
                _match.Append(" ").Append(op.Trim().ToUpper()).Append(" ");
            _match.Append(ColumnFilter(field)).Append("(").Append(expression).Append(")");
            hasParameter = true;
        }

        public string GetSearchParams()
        {
            return _match.ToString();
        }

        /// <summary>
        /// True when every word of the value is excluded ("-rain -wind", "NOT rain"). Such a value
        /// cannot stand in a MATCH text alone; AddSearchParamForNotQuery turns it into a condition.
        /// </summary>
        public static bool IsOnlyNotQuery(string value)
        {
            List<string> words = Words(value);
            if (words.Count == 0)
                return false;
            bool negate = false;
            bool any = false;
            foreach (string word in words)
            {
                if (word == "NOT")
                {
                    negate = true;
                    continue;
                }
                if (!negate && !(word.StartsWith("-") && word.Length > 1))
                    return false;
                negate = false;
                any = true;
            }
            return any && !negate;
        }

        /// <summary>
        /// The SQL condition for a value made only of excluded words: the row's rowid is in no
        /// match of any of them, e.g. "rowid NOT IN (SELECT rowid FROM v_sound WHERE v_sound MATCH
        /// 'filename : ("rain"*)')". op joins the condition of each word.
        /// </summary>
        public string AddSearchParamForNotQuery(string field, string value, string op = "AND")
        {
            var conditions = new List<string>();
            foreach (string word in Words(value))
            {
                if (word == "NOT")
                    continue;
                string term = Term(word.TrimStart('-'));
                if (term.Length == 0)
                    continue;
                conditions.Add("rowid NOT IN (SELECT rowid FROM v_sound WHERE v_sound MATCH '" + ColumnFilter(field) + "(" + term + ")')");
            }
            return string.Join(" " + op.Trim().ToUpper() + " ", conditions);
        }

        /// <summary>
        /// An exact, case-insensitive comparison of one column (the strict category search). The
        /// value comes lower-cased and with its quotes doubled.
        /// </summary>
        public static string GetSearchParam(string field, string value)
        {
            return "lower(" + SqlBuilder.QuoteColumn(field) + ")='" + value + "'";
        }

        /// <summary>
        /// "{col1 col2} : " for the columns a search field names, "" when it names all columns.
        /// </summary>
        private static string ColumnFilter(string field)
        {
            List<string> columns = SqlBuilder.FieldColumns(field);
            if (columns == null)
                return "";
            return "{" + string.Join(" ", columns) + "} : ";
        }

        /// <summary>
        /// Splits a value into words, keeping parentheses as words of their own.
        /// </summary>
        private static List<string> Words(string value)
        {
            var words = new List<string>();
            if (string.IsNullOrWhiteSpace(value))
                return words;
            var current = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c) || c == '(' || c == ')')
                {
                    if (current.Length > 0)
                        words.Add(current.ToString());
                    current.Clear();
                    if (c != ' ' && !char.IsWhiteSpace(c))
                        words.Add(c.ToString());
                }
                else
                    current.Append(c);
            }
            if (current.Length > 0)
                words.Add(current.ToString());
            return words;
        }

        /// <summary>
        /// A word as an FTS5 prefix term: rain becomes "rain"*. A word of "-" or "*" alone gives "".
        /// </summary>
        private static string Term(string word)
        {
            word = word.Trim('*');
            if (word.Length == 0)
                return "";
            return "\"" + word + "\"*";
        }

        /// <summary>
        /// The FTS5 expression of a value. Plain word lists become the included words joined by
        /// AND, followed by NOT and each excluded word ("rain -wind" gives "rain"* NOT "wind"*). A
        /// value with AND, OR or parentheses keeps its structure, with each word turned into a term,
        /// "-word" into NOT word, and AND written where two operands meet (OR inside parentheses).
        /// </summary>
        private static string BuildExpression(string value)
        {
            List<string> words = Words(value);
            if (words.Count == 0)
                return "";
            bool structured = words.Any(w => w == "(" || w == ")" || w == "AND" || w == "OR");
            if (!structured)
            {
                var include = new List<string>();
                var exclude = new List<string>();
                bool negate = false;
                foreach (string word in words)
                {
                    if (word == "NOT")
                    {
                        negate = true;
                        continue;
                    }
                    bool minus = word.StartsWith("-") && word.Length > 1;
                    string term = Term(minus ? word.Substring(1) : word);
                    if (term.Length == 0)
                        continue;
                    if (negate || minus)
                        exclude.Add(term);
                    else
                        include.Add(term);
                    negate = false;
                }
                if (include.Count == 0)
                    return "";
                string expression = string.Join(" AND ", include);
                foreach (string term in exclude)
                    expression += " NOT " + term;
                return expression;
            }

            // A group of excluded words, as the thesaurus writes "-rain" ("(-rain -drizzle)"), moves
            // to the end without its parentheses and the AND joining it, so each of its words is
            // excluded from what comes before: "(-rain -drizzle) (heavy strong)" gives ("heavy"* OR
            // "strong"*) NOT "rain"* NOT "drizzle"*.
            for (int i = words.Count - 2; i >= 0; i--)
            {
                int close = words.IndexOf(")", i);
                if (words[i] != "(" || !(words[i + 1].StartsWith("-") && words[i + 1].Length > 1) || close < 0)
                    continue;
                List<string> excluded = words.GetRange(i + 1, close - i - 1);
                words.RemoveRange(i, close - i + 1);
                if (i < words.Count && words[i] == "AND")
                    words.RemoveAt(i);
                else if (i > 0 && words[i - 1] == "AND")
                    words.RemoveAt(i - 1);
                words.AddRange(excluded);
            }
            var sb = new StringBuilder();
            int depth = 0;
            // FTS5 takes no implicit operator before a parenthesis, so one is written between two
            // operands: "(rain) (wind)" gives ("rain"*) AND ("wind"*). Inside a group (a thesaurus
            // group of synonyms) the words are alternatives: "(heavy strong)" gives ("heavy"* OR
            // "strong"*).
            bool afterOperand = false;
            foreach (string word in words)
            {
                string part;
                if (word == "(")
                {
                    depth++;
                    part = "(";
                }
                else if (word == ")")
                {
                    // An unmatched closing parenthesis is dropped.
                    if (depth == 0)
                        continue;
                    depth--;
                    part = ")";
                }
                else if (word == "AND" || word == "OR" || word == "NOT")
                    part = word;
                else if (word.StartsWith("-") && word.Length > 1)
                    part = "NOT " + Term(word.Substring(1));
                else
                    part = Term(word);
                if (part.Length == 0)
                    continue;
                bool operator_ = word == "AND" || word == "OR" || word == "NOT";
                if (afterOperand && !operator_ && part != ")" && !part.StartsWith("NOT "))
                    sb.Append((part == "(" ? depth - 1 : depth) > 0 ? " OR" : " AND");
                if (sb.Length > 0 && part != ")" && !sb.ToString().EndsWith("("))
                    sb.Append(' ');
                sb.Append(part);
                afterOperand = !operator_ && part != "(";
            }
            // Parentheses left open are closed.
            sb.Append(')', depth);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Builds the WHERE clause of the plain (LIKE) search on the sound table. Field names follow
    /// QueryBuilder; each word of a value must occur in one of the field's columns, and "-word"
    /// must occur in none. Values arrive with their single quotes already doubled.
    /// </summary>
    public class SqlBuilder
    {
        private readonly StringBuilder _where = new StringBuilder();

        public void AddSearchParam(string field, string value, string op = "AND")
        {
            List<string> columns = FieldColumns(field) ?? TextColumns();
            var wordConditions = new List<string>();
            foreach (string word in (value ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool minus = word.StartsWith("-") && word.Length > 1;
                string text = minus ? word.Substring(1) : word;
                string anyColumn = "(" + string.Join(" OR ", columns.Select(c => QuoteColumn(c) + " LIKE '%" + text + "%'")) + ")";
                wordConditions.Add(minus ? "NOT " + anyColumn : anyColumn);
            }
            if (wordConditions.Count == 0)
                return;
            Append("(" + string.Join(" AND ", wordConditions) + ")", op);
        }

        /// <summary>
        /// Keeps only the rows whose hide_me is hideMe (a missing value counts as 0).
        /// </summary>
        public void AddHideMeParam(int hideMe)
        {
            Append("ifnull([hide_me],0)=" + hideMe, "AND");
        }

        /// <summary>
        /// " WHERE ..." with every condition added, or "" when there is none.
        /// </summary>
        public string GetSearchParams()
        {
            return _where.Length == 0 ? "" : " WHERE " + _where;
        }

        /// <summary>
        /// A value for a '...' literal of the SQL: single quotes are doubled.
        /// </summary>
        public static string SqlBuilderParameter(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        private void Append(string condition, string op)
        {
            if (_where.Length > 0)
                _where.Append(" ").Append(op.Trim().ToUpper()).Append(" ");
            _where.Append(condition);
        }

        internal static string QuoteColumn(string column)
        {
            return "[" + column.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// The sound columns a search field names, or null for all of them ("", "All", or a name
        /// that matches no column). Display names use spaces where columns use underscores, and
        /// the combined fields use short names: desc, fname, cat, dir, kwrds.
        /// </summary>
        internal static List<string> FieldColumns(string field)
        {
            string f = (field ?? "").Trim().ToLower();
            if (f.Length == 0 || f == "all")
                return null;
            var columns = new List<string>();
            foreach (string part in f.Split('+'))
            {
                string name = part.Trim().Replace(' ', '_');
                switch (name)
                {
                    case "desc": name = "description"; break;
                    case "fname": name = "filename"; break;
                    case "cat": name = "category"; break;
                    case "subcat": name = "subcategory"; break;
                    case "dir": name = "directory"; break;
                    case "kwrds": name = "keywords"; break;
                }
                if (name != "id" && DatabaseController.SoundColumns.Contains(name) && !columns.Contains(name))
                    columns.Add(name);
            }
            return columns.Count == 0 ? null : columns;
        }

        private static List<string> TextColumns()
        {
            return DatabaseController.SoundColumns.Where(c => DatabaseController.SoundColumnType(c) == "TEXT").ToList();
        }
    }
}
