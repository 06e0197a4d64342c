/*
 * Checks how PgConfigurationFile maps each Database value to an XML element, and what it returns
 * when the file or the element is absent.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PayGateGDPR.Tests {
    public class PgConfigurationFileTests {

        [Fact]
        public void EachDatabaseReadsItsOwnElement() {
            Harness.UseWorkingFolder();
            // Expected values follow the enum's declaration order. The dbconnstrp element sits
            // inside an extra element, so the lookup is not limited to direct children of the
            // root.
            File.WriteAllText(PgConfigurationFile.Path, "<pgconf><x><dbconnstrp>p</dbconnstrp></x><pgBacs>b</pgBacs><dbconnstrw>w</dbconnstrw>"
                + "<PaygateSepa>e</PaygateSepa><UkDdms>u</UkDdms><dbconnstrn>n</dbconnstrn><dbconnstrs>s</dbconnstrs></pgconf>");
            PgConfigurationFile file = new PgConfigurationFile();

            Assert.Equal(new[] { "p", "b", "w", "e", "u", "n", "s" },
                Enum.GetValues(typeof(PgConfigurationFile.Database)).Cast<PgConfigurationFile.Database>().Select(file.ConnectionString));
        }

        [Fact]
        public void MissingFileOrElementGivesAnEmptyString() {
            Harness.UseWorkingFolder();
            PgConfigurationFile file = new PgConfigurationFile();
            Assert.Equal("", file.ConnectionString(PgConfigurationFile.Database.Paygate));

            // Neither element here is the one Paygate reads, and dbconnstrP differs from
            // dbconnstrp only in case, so the result stays empty.
            File.WriteAllText(PgConfigurationFile.Path, "<pgconf><pgBacs>b</pgBacs><dbconnstrP>p</dbconnstrP></pgconf>");
            Assert.Equal("", file.ConnectionString(PgConfigurationFile.Database.Paygate));
        }
    }
}
