using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PayGateGDPR {
    /// <summary>
    /// Encapsulates reading the pg configuration file.
    /// </summary>
    internal class PgConfigurationFile {

        #region Enums

        /// <summary>
        /// Main walks these members by casting 0 to 6. Adding one needs NumberOfDatabases updated,
        /// and existing members must keep their order.
        /// </summary>
        internal enum Database {
            Paygate,

            PgBacs,

            PgWorkflow,

            PaygateSepa,

            UkDdms,

            PgNacha,

            PgSwift,
        }

        #endregion Enums

        #region Fields

        /// <summary>
        /// The location of the configuration file.
        /// </summary>
        private const string FileLocation = @"C:\Program Files\Obbero Transact\Cfg\pgconf.xml";

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets the configuration file path.
        /// </summary>
        internal static string Path {
            get {
                return FileLocation;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Gets the connection string for a particular database.
        /// </summary>
        /// <param name="database">The database connection string to return.</param>
        /// <returns>The connection string.</returns>
        internal virtual string ConnectionString(Database database) {
            // Each database maps to an element name in the configuration file; any other value
            // gives an empty string.
            switch (database) {
                case Database.Paygate:
                    return GetConnectionStringFromFile("dbconnstrp");

                case Database.UkDdms:
                    return GetConnectionStringFromFile("UkDdms");

                case Database.PaygateSepa:
                    return GetConnectionStringFromFile("PaygateSepa");

                case Database.PgBacs:
                    return GetConnectionStringFromFile("pgBacs");

                case Database.PgNacha:
                    return GetConnectionStringFromFile("dbconnstrn");

                case Database.PgSwift:
                    return GetConnectionStringFromFile("dbconnstrs");

                case Database.PgWorkflow:
                    return GetConnectionStringFromFile("dbconnstrw");

                default:
                    return "";
            }
        }

        /// <summary>
        /// Determines if the configuration file exists.
        /// </summary>
        /// <returns>True if the file exists, false otherwise.</returns>
        internal virtual bool Exists() {
            return File.Exists(FileLocation);
        }

        /// <summary>
        /// Gets the database connection for the specified database.
        /// </summary>
        /// <param name="databaseName">The name of the database to retrieve.</param>
        /// <returns>A string containing the database connectionstring.</returns>
        private string GetConnectionStringFromFile(string databaseName) {
            string returnValue = string.Empty;

            // The file is loaded again on every call. A missing file or element returns an empty
            // string as the connection string.
            if (Exists()) {
                XDocument document = XDocument.Load(FileLocation);
                // Descendants searches the whole document and matches the element name
                // case-sensitively; the first match wins.
                XElement result = document?.Descendants(databaseName)?.FirstOrDefault();

                if (result != null) {
                    returnValue = result.Value;
                }
            }

            return returnValue;
        }

        #endregion Methods
    }
}
