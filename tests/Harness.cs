using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayGateGDPR.Tests {
    /// <summary>
    /// Runs the real form against the configuration file and the SQL Server stand-in.
    /// </summary>
    internal static class Harness {

        internal const string Customer = "c0b21daa-915b-4e9c-93f7-dbad76243b50";

        /// <summary>Makes a new working folder, where the configuration file's name resolves.</summary>
        internal static void UseWorkingFolder() {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>Writes stubs/pgconf.xml as the configuration file, its databases on the given port.</summary>
        internal static void UseConfiguration(int port, string options = "") {
            UseWorkingFolder();
            string sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pgconf.xml"));
            File.WriteAllText(PgConfigurationFile.Path, sample.Replace(",14330;", "," + port + ";" + options));
        }

        /// <summary>
        /// Points the configuration file at a port that nothing listens on. SqlClient retries such a
        /// connection until its timeout, so that is cut to one second.
        /// </summary>
        internal static void UseUnreachableDatabases() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            UseConfiguration(port, "Connect Timeout=1;");
        }

        /// <summary>Starts a stand-in with fresh databases from sql/ and the sample, and points the configuration file at it.</summary>
        internal static void UseStandIn() {
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (string script in new[] { "Paygate.sql", "PgBacs.sql", "sample.sql" }) {
                TdsServer.RunScript(data, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script));
            }
            UseConfiguration(new TdsServer(0, data).Port);
        }

        /// <summary>Shows the form, which starts its database check as it loads.</summary>
        internal static Main ShowMain() {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Main form = new Main();
            form.Show();
            return form;
        }

        internal static T Control<T>(Main form, string name) where T : Control {
            return (T)form.Controls[name];
        }

        /// <summary>The log's lines without their times.</summary>
        internal static List<string> Log(Main form) {
            return Control<ListBox>(form, "listBoxLog").Items.Cast<string>().Select(line => line.Substring(line.IndexOf(" - ") + 3)).ToList();
        }

        /// <summary>Runs the form's events until a line of the log starts with the text.</summary>
        internal static List<string> WaitForLog(Main form, string line) {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!Log(form).Any(logged => logged.StartsWith(line))) {
                if (DateTime.Now > end) {
                    throw new TimeoutException(string.Join(Environment.NewLine, Log(form)));
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return Log(form);
        }

        /// <summary>Runs a statement on the PgBacs database through SqlClient.</summary>
        internal static void ExecuteOnPgBacs(string sql) {
            using (SqlConnection connection = new SqlConnection(new PgConfigurationFile().ConnectionString(PgConfigurationFile.Database.PgBacs))) {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>The SubmissionDataLookup rows, read back through SqlClient, a line each.</summary>
        internal static List<string> LookupRows() {
            List<string> rows = new List<string>();
            using (SqlConnection connection = new SqlConnection(new PgConfigurationFile().ConnectionString(PgConfigurationFile.Database.PgBacs))) {
                connection.Open();
                SqlDataReader reader = new SqlCommand("select PaymentId, SortCode, AccountNumber, TransactionCode, OriginatingSortCode, OriginatingAccountNumber, "
                    + "Amount, ProcessingDate, AccountName, Reference, GroupId, PaygateId from SubmissionDataLookup", connection).ExecuteReader();
                while (reader.Read()) {
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i =>
                        reader[i] is DateTime ? ((DateTime)reader[i]).ToString("yyyy-MM-dd") : Convert.ToString(reader[i], CultureInfo.InvariantCulture))));
                }
            }
            rows.Sort(StringComparer.Ordinal);
            return rows;
        }
    }
}
