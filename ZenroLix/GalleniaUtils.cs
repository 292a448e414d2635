namespace ZenroLix
{
    /// <summary>
    /// Helpers to quote names and values in SQL statements and command lines
    /// </summary>
    public static class GalleniaUtils
    {
        public static string BracketString(string s)
        {
            return "[" + s + "]";
        }

        /// <summary>
        /// A null value becomes '' and each embedded quote is doubled, so O'Brien gives 'O''Brien'.
        /// </summary>
        public static string SingleQuoteStringForSQL(string s)
        {
            return "'" + (s == null ? "" : s.Replace("'", "''")) + "'";
        }

        public static string DoubleQuoteString(string s)
        {
            return "\"" + s + "\"";
        }
    }
}
