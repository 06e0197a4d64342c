/*
 * Drives submission-payment processing through the main form and through SubmissionData directly,
 * then checks the lookup rows it leaves behind. Each scenario runs on prepared database contents,
 * which are sometimes altered first. The scenarios cover a full run, a payment whose amount fails
 * to parse, a stop requested before work begins, and the two-digit year conversion for
 * day-numbered dates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PayGateGDPR.Tests {
    public class ProcessingTests {

        /// <summary>
        /// Both ids lack their last hex digit, so appending one, as in Payment + "1", completes the
        /// GUID.
        /// </summary>
        private const string Payment = "aaaaaaaa-0000-4000-8000-00000000000";

        private const string Group = "99999999-0000-4000-8000-00000000000";

        [Fact]
        public void StartFillsTheLookupFromThePaymentLines() {
            Harness.UseStandIn();
            using (Main form = Harness.ShowMain()) {
                Harness.WaitForLog(form, "Ready to start check");
                Harness.Control<Button>(form, "buttonStart").PerformClick();
                // WaitForLog returns the log lines, so only the last five are compared.
                List<string> log = Harness.WaitForLog(form, "Job complete");

                Assert.Equal(new[] {
                    "Searching for non GDPR compliant payments for Acme Ltd",
                    "Found 3 non GDPR compliant payments",
                    "Processing non GDPR compliant payments",
                    "Finished processing non GDPR compliant payments",
                    "Job complete",
                }, log.Skip(log.Count - 5));
                // After completion, Save Log is shown, Start stays disabled and Close is enabled.
                Assert.True(Harness.Control<Button>(form, "buttonSaveLog").Visible);
                Assert.False(Harness.Control<Button>(form, "buttonStart").Enabled);
                Assert.True(Harness.Control<Button>(form, "buttonClose").Enabled);
            }

            // No row for the CONTRA record, none for the other customer's payment 4, an empty
            // group for payment 2, which has none, and a placeholder for payment 3, which has no
            // payment lines.
            Assert.Equal(new[] {
                Payment + "1|200000|12345678|99|401234|87654321|12.5|2026-11-02|J SMITH|INV0001|" + Group + "1|" + Harness.Customer,
                Payment + "1|300000|23456789|17|401234|87654321|99.99|2026-11-02|A JONES|INV0002|" + Group + "1|" + Harness.Customer,
                Payment + "1|400000|34567890|99|401234|87654321|5|2026-11-02|B BROWN|INV0003|" + Group + "1|" + Harness.Customer,
                Payment + "2|500000|45678901|99|401234|87654321|20|2026-11-06|C GREEN|INV0004|" + Guid.Empty + "|" + Harness.Customer,
                Payment + "2|600000|56789012|99|401234|87654321|30|2026-11-07|D WHITE|INV0005|" + Guid.Empty + "|" + Harness.Customer,
                Payment + "3||||||0||||" + Guid.Empty + "|" + Harness.Customer,
            }, Harness.LookupRows());
        }

        [Fact]
        public void PaymentWithABadAmountKeepsNoRowsAndTheJobFails() {
            Harness.UseStandIn();
            // Payment 1's second line, copied after its first, gets an amount that is not a number.
            Harness.ExecuteOnPgBacs("update SubmissionData set data = replace(data, '00000000500', '000000005X0') where SortOrder = 2");
            using (Main form = Harness.ShowMain()) {
                Harness.WaitForLog(form, "Ready to start check");
                Harness.Control<Button>(form, "buttonStart").PerformClick();
                List<string> log = Harness.WaitForLog(form, "Job failed - ");

                // The failure stops the run before its closing messages.
                Assert.DoesNotContain("Finished processing non GDPR compliant payments", log);
                Assert.DoesNotContain("Job complete", log);
            }
            // Rows from payment 1's first, valid line are gone too, so a payment's rows are kept
            // all or none.
            Assert.DoesNotContain(Harness.LookupRows(), row => row.StartsWith(Payment + "1"));
        }

        [Fact]
        public void StoppedPaymentKeepsNoRowsAndIsPickedUpAgain() {
            Harness.UseStandIn();
            Guid customer = new Guid(Harness.Customer);
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            // Calling CancelAsync before any work sets CancellationPending, so the processing call
            // sees a stop request from its start.
            worker.CancelAsync();
            SubmissionData submission = new SubmissionData();

            submission.ProcessLookupForSubmissionPayment(new Guid(Payment + "1"), customer, worker);

            Assert.Empty(Harness.LookupRows());
            // Because no rows were written, the payment is still listed as unprocessed.
            Assert.Contains(new Guid(Payment + "1"), submission.GetUnprocessedSubmissionPayments(customer));
        }

        [Fact]
        public void DayNumberedDatesTurnCenturyBetween67And68() {
            MethodInfo convert = typeof(SubmissionData).GetMethod("JulianDateToDateTime", BindingFlags.NonPublic | BindingFlags.Instance);

            // The first two digits give the year and the last three the day of that year. Here 67
            // maps to 2067, so 67365 is its 365th day, December 31, while 68 maps to 1968, so
            // 68001 is January 1.
            Assert.Equal(new DateTime(2067, 12, 31), convert.Invoke(new SubmissionData(), new object[] { "67365" }));
            Assert.Equal(new DateTime(1968, 1, 1), convert.Invoke(new SubmissionData(), new object[] { "68001" }));
        }
    }
}
