/*
 * Tests that the form's log reaches disk, once by closing the form and once through the save
 * routine called with a chosen path. Both compare the written file line for line with the entries
 * in the log list box.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PayGateGDPR.Tests {
    public class LogTests {

        [Fact]
        public void CloseWritesEveryLogLineAndClosesTheForm() {
            Harness.UseUnreachableDatabases();
            Main form = Harness.ShowMain();
            // The log is read only after this message appears, so the snapshot includes it.
            Harness.WaitForLog(form, "Nothing to export");
            string[] lines = Harness.Control<ListBox>(form, "listBoxLog").Items.Cast<string>().ToArray();
            // The folder is a private field, so it is read by reflection, and it is read before
            // the click.
            string folder = (string)typeof(Main).GetField("outputFolder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

            Harness.Control<Button>(form, "buttonClose").PerformClick();

            Assert.False(form.Visible);
            Assert.Equal(lines, File.ReadAllLines(Path.Combine(folder, "log.txt")));
        }

        [Fact]
        public void SaveLogWritesEveryLogLineToTheChosenFile() {
            Harness.UseUnreachableDatabases();
            using (Main form = Harness.ShowMain()) {
                Harness.WaitForLog(form, "Nothing to export");
                string file = Path.Combine(Environment.CurrentDirectory, "saved.txt");

                // The write that Save Log makes with the file chosen in its dialog.
                typeof(Main).GetMethod("WriteLogToDisk", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { file });

                Assert.Equal(Harness.Control<ListBox>(form, "listBoxLog").Items.Cast<string>(), File.ReadAllLines(file));
            }
        }
    }
}
