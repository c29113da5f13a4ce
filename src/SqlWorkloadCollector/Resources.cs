/*
 * Exposes the collector's T-SQL scripts as strings, and each property reads its embedded resource
 * afresh on every access.
 */
using System.IO;
using System.Reflection;

namespace SqlWorkloadCollector
{
    // The collector's T-SQL, embedded from the Sql folder beside this file.
    internal static class Resources
    {
        public static string CollectorDatabaseNameSQL { get { return GetSql(nameof(CollectorDatabaseNameSQL)); } }
        public static string DataCollectionQueryBaseline { get { return GetSql(nameof(DataCollectionQueryBaseline)); } }
        public static string DefaultCollectionQuerySimple { get { return GetSql(nameof(DefaultCollectionQuerySimple)); } }
        public static string DefaultCollectionQueryComplex1 { get { return GetSql(nameof(DefaultCollectionQueryComplex1)); } }
        public static string DefaultCollectionQueryComplex2 { get { return GetSql(nameof(DefaultCollectionQueryComplex2)); } }
        public static string DefaultCollectionQueryComplex3 { get { return GetSql(nameof(DefaultCollectionQueryComplex3)); } }

        /// <summary>
        /// The resource name is the property name plus .sql, with no namespace prefix; when no
        /// resource has that name, GetManifestResourceStream gives null and the StreamReader
        /// constructor throws ArgumentNullException.
        /// </summary>
        private static string GetSql(string sName)
        {
            using (Stream oStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(sName + ".sql"))
            using (StreamReader oReader = new StreamReader(oStream))
            {
                return oReader.ReadToEnd();
            }
        }
    }
}
