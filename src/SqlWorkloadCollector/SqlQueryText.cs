/*
 * Holds the descriptive text for one query: the database name, the batch or procedure text and the
 * statement text, alongside the database, object and number ids. The text is stored in one of two
 * modes. In direct mode the strings sit in fields; in dictionary mode the class keeps only indices
 * into a StringDictionary, which other instances can share. Every text getter and setter checks
 * moStrings to pick the mode. LinkToStringDictionary moves an instance from direct mode into
 * dictionary mode, once only. The static helpers return lower-cased text for sorting and tolerate
 * null input.
 */
using System;

namespace SqlWorkloadCollector
{
    internal class SqlQueryText
    {
        private short? miDatabaseId = null;
        private int? miObjectId = null;
        private short? miNumber = null;
        private bool? mbEncrypted = null;
        private StringDictionary moStrings = null;
        /// <summary>
        /// In direct mode these indices are never read. Both the dictionary constructor and
        /// LinkToStringDictionary assign all three, so the 0 defaults don't leak into lookups.
        /// </summary>
        private int? miDatabaseNameIndex = 0;
        private int? miBatchOrProcedureIndex = 0;
        private int? miQueryTextIndex = 0;
        private string msDatabaseName = null;
        private string msBatchOrProcedureText = null;
        private string msQueryText = null;

        public SqlQueryText(short? iDatabaseId, string sDatabaseName, int? iObjectId, short? iNumber, bool? bEncrypted, string sBatchOrProcedureText, string sQueryText)
        {
            miDatabaseId = iDatabaseId;
            msDatabaseName = sDatabaseName;
            miObjectId = iObjectId;
            miNumber = iNumber;
            mbEncrypted = bEncrypted;
            msBatchOrProcedureText = sBatchOrProcedureText;
            msQueryText = sQueryText;
        }

        /// <summary>
        /// The dictionary is shared, not copied, and the indices point into it; a null index stands
        /// for a null string.
        /// </summary>
        public SqlQueryText(short? iDatabaseId, int? iObjectId, short? iNumber, bool? bEncrypted, StringDictionary oStrings, int? iDatabaseNameIndex, int? iBatchOrProcedureIndex, int? iQueryTextIndex)
        {
            miDatabaseId = iDatabaseId;
            miDatabaseNameIndex = iDatabaseNameIndex;
            miObjectId = iObjectId;
            miNumber = iNumber;
            mbEncrypted = bEncrypted;
            moStrings = oStrings;
            miBatchOrProcedureIndex = iBatchOrProcedureIndex;
            miQueryTextIndex = iQueryTextIndex;
        }

        public short? DatabaseId { get { return miDatabaseId; } }
        public int? ObjectId { get { return miObjectId; } }
        public short? Number { get { return miNumber; } }
        public bool? Encrypted { get { return mbEncrypted; } }

        public string DatabaseName { 
            get { 
                // In dictionary mode a null index yields null without touching the dictionary;
                // otherwise the stored index is looked up.
                if (moStrings == null) return msDatabaseName;
                if (miDatabaseNameIndex.HasValue) return moStrings[miDatabaseNameIndex.Value];
                return null;
            }
            set
            {
                if (moStrings == null)
                {
                    msDatabaseName = value;
                    return;
                }
                if (value == null)
                {
                    miDatabaseNameIndex = null;
                    return;
                }
                // Only the index returned by Add is kept. The previous index is simply replaced,
                // so the string at the old index is left in the dictionary.
                miDatabaseNameIndex = moStrings.Add(value);
            }
        }

        public string BatchOrProcedureText { 
            get { 
                if (moStrings == null) return msBatchOrProcedureText;
                if (miBatchOrProcedureIndex.HasValue) return moStrings[miBatchOrProcedureIndex.Value];
                return null;
            }
            set
            {
                if (moStrings == null)
                {
                    msBatchOrProcedureText = value;
                    return;
                }
                if(value == null)
                {
                    miBatchOrProcedureIndex = null;
                    return;
                }
                miBatchOrProcedureIndex = moStrings.Add(value);
            }
        }

        public string QueryText {
            get
            {
                if (moStrings == null) return msQueryText;
                if (miQueryTextIndex.HasValue) return moStrings[miQueryTextIndex.Value];
                return null;
            }
            set
            {
                if (moStrings == null)
                {
                    msQueryText = value;
                    return;
                }
                if (value == null)
                {
                    miQueryTextIndex = null;
                    return;
                }
                miQueryTextIndex = moStrings.Add(value);
            }
        }

        public void LinkToStringDictionary(StringDictionary oStrings)
        {
            // An instance can be linked only once; a second call throws. The dictionary is
            // dereferenced below for each non-null text, so it must then be non-null.
            if (moStrings != null) throw new ApplicationException("Already using string dictionary!");
            moStrings = oStrings;
            if (msDatabaseName == null) miDatabaseNameIndex = null;
            else miDatabaseNameIndex = moStrings.Add(msDatabaseName);
            if (msBatchOrProcedureText == null) miBatchOrProcedureIndex = null;
            else miBatchOrProcedureIndex = moStrings.Add(msBatchOrProcedureText);
            if (msQueryText == null) miQueryTextIndex = null;
            else miQueryTextIndex = moStrings.Add(msQueryText);
            // Once moStrings is set, the getters no longer read these fields, so clearing them
            // leaves the dictionary holding the only copy of the text.
            msDatabaseName = null;
            msBatchOrProcedureText = null;
            msQueryText = null;
        }

        public SqlQueryText CreateCopy()
        {
            // The copy keeps the source's mode. In dictionary mode it shares the same dictionary
            // and indices, so a setter on the copy adds to the dictionary the original also uses,
            // while the original's indices stay as they are.
            if (moStrings == null)
                return new SqlQueryText(miDatabaseId, msDatabaseName, miObjectId, miNumber, mbEncrypted, msBatchOrProcedureText, msQueryText);

            return new SqlQueryText(miDatabaseId, miObjectId, miNumber, mbEncrypted, moStrings, miDatabaseNameIndex, miBatchOrProcedureIndex, miQueryTextIndex);
            
        }

        public static string GetLowerCaseDatabaseName(SqlQueryText oQueryText)
        {
            if (oQueryText == null) return null;
            if (oQueryText.DatabaseName == null) return null;
            // A null object or a null name returns null instead of throwing. ToLower applies the
            // current culture, so "Sales" becomes "sales".
            return oQueryText.DatabaseName.ToLower();
        }

        public static string GetLowerCaseProcedureOrBatchSortText(SqlQueryText oQueryText)
        {
            if (oQueryText == null) return null;
            if (oQueryText.BatchOrProcedureText == null) return null;
            // Same null handling as GetLowerCaseDatabaseName; the result is meant to serve as a
            // case-insensitive sort key for the batch or procedure text.
            return oQueryText.BatchOrProcedureText.ToLower();
        }


        public static string GetLowerCaseQuerySortText(SqlQueryText oQueryText)
        {
            if (oQueryText == null) return null;
            if (oQueryText.QueryText == null) return null;
            // Same pattern for the statement text, so two texts differing only in case produce the
            // same sort key.
            return oQueryText.QueryText.ToLower();
        }
    }
}
