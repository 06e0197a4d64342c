using System;
using System.Data;
using System.Data.SqlClient;

namespace PayGateGDPR {
    /// <summary>
    /// Encapsulates the database access.
    /// </summary>
    internal class Database : IDisposable {

        #region Fields

        /// <summary>
        /// Stores the database server and database details.
        /// </summary>
        private readonly string connectionString;

        #endregion Fields

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="Database"/> class.</summary>
        /// <param name="connectionString">The connection string to use.</param>
        internal Database(string connectionString) {
            // The string is kept as given; it is not parsed or checked until a connection is
            // opened.
            this.connectionString = connectionString;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Creates the database connection.
        /// </summary>
        internal virtual SqlConnection Connection {
            // Every read builds a new, unopened SqlConnection, so each caller owns the instance it
            // gets and must dispose it.
            get {
                return new SqlConnection(connectionString);
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Implements the dispose method to clean up the database connection.
        /// </summary>
        public virtual void Dispose() {
            Connection.Dispose();
        }

        /// <summary>
        /// Determines whether the database connection is valid.
        /// </summary>
        /// <returns>A <see cref="bool"/> value that is true if the database is valid, false otherwise.</returns>
        internal virtual bool IsValid() {
            // Any failure while opening, including a malformed connection string, is reported as
            // false rather than thrown.
            bool returnValue = false;

            try {
                using (SqlConnection conn = Connection) {
                    conn.Open();

                    // Only a connection that actually reached the Open state counts as valid.
                    if (conn.State == ConnectionState.Open) {
                        returnValue = true;
                        conn.Close();
                    }
                }
            } catch (Exception) {
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Determines whether a table exists.
        /// </summary>
        /// <param name="table">The name of the table to check.</param>
        /// <returns>True if <paramref name="table"/> exists, false otherwise.</returns>
        private bool TableExists(string table) {
            using (SqlConnection connection = Connection) {
                connection.Open();

                SqlCommand command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @p1";
                command.Parameters.AddWithValue("p1", table);

                bool returnValue = (int)command.ExecuteScalar() == 1;
                connection.Close();
                return returnValue;
            }
        }

        #endregion Methods
    }
}
