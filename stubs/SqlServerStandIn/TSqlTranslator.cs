// Part of the SQL Server stand-in (see Program.cs): turns a T-SQL batch into PostgreSQL statements,
// only as far as the collector's scripts, the schema script and the tests need.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal class TSqlStatement
    {
        public int StartIndex;       // in the batch, UTF-16 characters
        public int EndIndex;         // index of the closing ';', or the batch's length
        public bool IsLast;
        public string FirstWord = "";
        public string SecondWord = "";
        public string PostgresSql;
        public Dictionary<string, string> Names = new Dictionary<string, string>();   // each name in lower case, as the statement first writes it
    }

    internal static class TSqlTranslator
    {
        private static readonly Dictionary<string, string> moTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "datetime", "timestamp" }, { "datetime2", "timestamp" }, { "smalldatetime", "timestamp" },
            { "bit", "boolean" }, { "tinyint", "smallint" },
            { "nvarchar", "text" }, { "varchar", "text" }, { "nchar", "text" }, { "char", "text" }, { "sysname", "text" }, { "ntext", "text" },
            { "varbinary", "bytea" }, { "binary", "bytea" }, { "image", "bytea" },
        };

        // Names as the CREATE statements wrote them, keyed in lower case: what SELECT * gives back.
        public static readonly ConcurrentDictionary<string, string> DeclaredNames = new ConcurrentDictionary<string, string>();

        public static List<TSqlStatement> Translate(string sBatch)
        {
            List<TSqlStatement> oStatements = new List<TSqlStatement>();
            StringBuilder oSb = new StringBuilder();
            TSqlStatement oCurrent = null;
            string sLimit = null;
            string sPreviousWord = null;
            int i = 0;

            while (i <= sBatch.Length)
            {
                // Statements end only at a ';' or at the batch's end, so two statements with no
                // ';' between them reach PostgreSQL as one; SQL Server needs no separator.
                if (i == sBatch.Length || sBatch[i] == ';')
                {
                    if (oCurrent != null)
                    {
                        oCurrent.EndIndex = i;
                        oCurrent.PostgresSql = oSb.ToString().Trim() + (sLimit != null ? " LIMIT " + sLimit : "");
                        oStatements.Add(oCurrent);
                        if (oCurrent.FirstWord == "CREATE") foreach (KeyValuePair<string, string> oName in oCurrent.Names) DeclaredNames[oName.Key] = oName.Value;
                    }
                    oCurrent = null;
                    sLimit = null;
                    sPreviousWord = null;
                    oSb.Clear();
                    i++;
                    continue;
                }

                char c = sBatch[i];
                int iStart = i;
                if (char.IsWhiteSpace(c))
                {
                    oSb.Append(c);
                    i++;
                    continue;
                }
                if (c == '-' && i + 1 < sBatch.Length && sBatch[i + 1] == '-')
                {
                    while (i < sBatch.Length && sBatch[i] != '\n') i++;
                    oSb.Append(sBatch, iStart, i - iStart);
                    continue;
                }
                if (c == '/' && i + 1 < sBatch.Length && sBatch[i + 1] == '*')
                {
                    int iEnd = sBatch.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = iEnd < 0 ? sBatch.Length : iEnd + 2;
                    oSb.Append(sBatch, iStart, i - iStart);
                    continue;
                }

                if (oCurrent == null)
                {
                    oCurrent = new TSqlStatement { StartIndex = iStart };
                }

                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sBatch.Length && sBatch[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    int iQuote = i;
                    for (i++; i < sBatch.Length; i++)
                    {
                        if (sBatch[i] != '\'') continue;
                        if (i + 1 < sBatch.Length && sBatch[i + 1] == '\'') { i++; continue; }
                        break;
                    }
                    i = Math.Min(i + 1, sBatch.Length);
                    oSb.Append(sBatch, iQuote, i - iQuote);
                }
                else if (c == '[' || c == '"')
                {
                    int iEnd = sBatch.IndexOf(c == '[' ? ']' : '"', i + 1);
                    // A ']]' inside brackets ends the name here, where SQL Server reads it as one
                    // ']'.
                    oSb.Append('"').Append(Lower(oCurrent, sBatch.Substring(i + 1, iEnd - i - 1))).Append('"');
                    i = iEnd + 1;
                }
                else if (c == '#' || c == '@' || char.IsLetter(c) || c == '_')
                {
                    i++;
                    while (i < sBatch.Length && (char.IsLetterOrDigit(sBatch[i]) || sBatch[i] == '_' || sBatch[i] == '@' || sBatch[i] == '#' || sBatch[i] == '$')) i++;
                    string sWord = sBatch.Substring(iStart, i - iStart);
                    string sUpper = sWord.ToUpperInvariant();
                    if (oCurrent.FirstWord == "") oCurrent.FirstWord = sUpper;
                    else if (oCurrent.SecondWord == "") oCurrent.SecondWord = sUpper;

                    Match oMatch;
                    if (c == '#')
                    {
                        oSb.Append('"').Append(sWord.ToLowerInvariant()).Append('"');
                    }
                    else if (sUpper == "TOP" && (oMatch = Regex.Match(sBatch.Substring(i), @"^\s*\(?\s*(\d+)\s*\)?")).Success)
                    {
                        // The TOP count is added as a LIMIT at the end of the whole statement,
                        // even when TOP stands in a subquery, and TOP with a variable is passed on
                        // as written. SQL Server limits only the SELECT that holds the TOP.
                        sLimit = oMatch.Groups[1].Value;
                        i += oMatch.Length;
                    }
                    else if (sUpper == "APPLY" && sPreviousWord == "CROSS")
                    {
                        oSb.Append("JOIN LATERAL");
                    }
                    else if (sUpper == "ISNULL")
                    {
                        oSb.Append("coalesce");
                    }
                    else if (sUpper == "TABLE" && sPreviousWord == "CREATE" && Regex.IsMatch(sBatch.Substring(i), @"^\s*#"))
                    {
                        oSb.Append("TEMP TABLE");
                    }
                    else if (sUpper == "DATEADD" && (oMatch = Regex.Match(sBatch.Substring(i), @"^\s*\(\s*(\w+)\s*,")).Success)
                    {
                        oSb.Append("dateadd('").Append(oMatch.Groups[1].Value).Append("',");
                        i += oMatch.Length;
                    }
                    else if (moTypes.TryGetValue(sWord, out string sType))
                    {
                        oSb.Append(sType);
                        oMatch = Regex.Match(sBatch.Substring(i), @"^\s*\(\s*(\d+|max)\s*\)", RegexOptions.IgnoreCase);
                        if (oMatch.Success) i += oMatch.Length;
                    }
                    else
                    {
                        oSb.Append(sWord);
                        Lower(oCurrent, sWord);
                    }
                    sPreviousWord = sUpper;
                }
                else
                {
                    oSb.Append(c);
                    i++;
                }
            }

            if (oStatements.Count > 0) oStatements[oStatements.Count - 1].IsLast = true;
            return oStatements;
        }

        // Names match without regard to case, as under SQL Server's default collation: PostgreSQL gets them in lower case
        // (as it folds the bare ones), and the statement keeps how it wrote them.
        private static string Lower(TSqlStatement oStatement, string sName)
        {
            oStatement.Names.TryAdd(sName.ToLowerInvariant(), sName);
            return sName.ToLowerInvariant();
        }

        // A name PostgreSQL gives back, as SQL Server would: as the statement wrote it, else as a CREATE wrote it.
        public static string ClientName(TSqlStatement oStatement, string sName)
        {
            return oStatement.Names.TryGetValue(sName, out string sWritten) || DeclaredNames.TryGetValue(sName, out sWritten) ? sWritten : sName;
        }
    }
}
