/*
 * Drives the real Main form through the database check it runs as it loads, in three cases, and
 * asserts on its log lines and on which buttons it enables. Each test first uses Harness to point
 * the configuration file at either a port where nothing listens or a freshly seeded server, then
 * shows the form and pumps its events until a given log line appears.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PayGateGDPR.Tests {
    public class DatabaseCheckTests {

        [Fact]
        public void UnreachableDatabasesLeaveNothingToExport() {
            Harness.UseUnreachableDatabases();
            using (Main form = Harness.ShowMain()) {
                List<string> log = Harness.WaitForLog(form, "Nothing to export");

                Assert.Equal("Reading database connections from " + PgConfigurationFile.Path, log[0]);
                // All seven checks fail because the port was found free and then released, so
                // nothing answers there; Connect Timeout=1 keeps each attempt short.
                Assert.Equal(7, log.Count(line => line.StartsWith("Checking ") && line.EndsWith(" database - Failed to connect, data will not be checked")));
                Assert.False(Harness.Control<Button>(form, "buttonStart").Enabled);
                Assert.True(Harness.Control<Button>(form, "buttonClose").Enabled);
            }
        }

        [Fact]
        public void StandInDatabasesAreCheckedAndTheirCustomersListed() {
            Harness.UseStandIn();
            using (Main form = Harness.ShowMain()) {
                List<string> log = Harness.WaitForLog(form, "Ready to start check");

                string failed = " database - Failed to connect, data will not be checked";
                // Skip(1) drops the opening line that the first test checks. Only Paygate and
                // PgBacs connect, because the server refuses a login to a database that has no .db
                // file; the customer lines come between the checks and the ready line.
                Assert.Equal(new[] {
                    "Checking Paygate database - Ok",
                    "Checking PgBacs database - Ok",
                    "Checking PgWorkflow" + failed,
                    "Checking PaygateSepa" + failed,
                    "Checking UkDdms" + failed,
                    "Checking PgNacha" + failed,
                    "Checking PgSwift" + failed,
                    "Using PayGateId - " + Harness.Customer + " - Acme Ltd",
                    "Using PayGateId - 22222222-2222-4222-8222-222222222222 - Other Trading Ltd",
                    "Ready to start check",
                }, log.Skip(1));
                Assert.True(Harness.Control<Button>(form, "buttonStart").Enabled);
                Assert.True(Harness.Control<Button>(form, "buttonClose").Enabled);
            }
        }

        [Fact]
        public void UnreadableCustomerListLeavesStartDisabled() {
            Harness.UseStandIn();
            // Renaming Paygate's catalog to one with no database file makes the Paygate login fail
            // while PgBacs still connects, so the check should fail rather than become ready.
            File.WriteAllText(PgConfigurationFile.Path, File.ReadAllText(PgConfigurationFile.Path).Replace("Catalog=Paygate;", "Catalog=Nowhere;"));
            using (Main form = Harness.ShowMain()) {
                List<string> log = Harness.WaitForLog(form, "Database check failed - ");

                Assert.Contains("Checking PgBacs database - Ok", log);
                Assert.DoesNotContain("Ready to start check", log);
                Assert.False(Harness.Control<Button>(form, "buttonStart").Enabled);
                Assert.True(Harness.Control<Button>(form, "buttonClose").Enabled);
            }
        }
    }
}
