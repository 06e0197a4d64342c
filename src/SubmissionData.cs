/*
 * Builds lookup rows for payments in the PgBacs database, using the PgBacs connection string from
 * the configuration file. GetUnprocessedSubmissionPayments returns the ids of a customer's
 * payments that have no row in SubmissionDataLookup. ProcessLookupForSubmissionPayment then splits
 * each payment's stored lines into fixed-width records, parses fields at set offsets and bulk
 * copies them into that table. Because any lookup row marks a payment as done, a payment with no
 * lines gets one placeholder row, and a stopped or failed payment has its rows deleted so the next
 * run finds it again. Within one call a single connection is shared and opened and closed around
 * each step, so every step expects it closed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Transactions;
using System.ComponentModel;
using System.Collections.Generic;

namespace PayGateGDPR {
    public class SubmissionData {

        #region Fields

        /// <summary>
        /// Reads the configuration file.
        /// </summary>
        private PgConfigurationFile pgConf = new PgConfigurationFile();

        #endregion Fields

        #region Methods

        /// <summary>
        /// Gets all the payments for a particular customer that have yet to be processed for GDPR
        /// </summary>
        /// <param name="paygateId">The customer to get the unprocessed payments for.</param>
        /// <returns>A list of the payment ids.</returns>
        public virtual List<Guid> GetUnprocessedSubmissionPayments(Guid paygateId) {

            List<Guid> payments = new List<Guid>();

            // Any row in SubmissionDataLookup, the placeholder included, removes a payment from
            // this result; the join keeps only payments whose IntelligibleSummary names the given
            // customer.
            string paymentNeededSql = "select distinct sd.Id PaymentId from SubmissionData sd "
                + "join IntelligibleSummary intsum on intsum.PaymentId = sd.Id "
                + "where Id not in (select distinct PaymentId from SubmissionDataLookup) "
                + "and intsum.PaygateId = @PaygateId ";

            using (SqlConnection connection = new SqlConnection(pgConf.ConnectionString(PgConfigurationFile.Database.PgBacs))) {
                SqlCommand command = new SqlCommand(paymentNeededSql, connection);
                command.CommandTimeout = 600; //10 minutes

                command.Parameters.AddWithValue("@PaygateId", paygateId);

                SqlDataAdapter adapter = new SqlDataAdapter(command);
                DataTable dta = new DataTable();
                // Fill opens the closed connection and closes it again afterwards, so nothing
                // opens it here.
                adapter.Fill(dta);


                // A null id becomes Guid.Empty.
                foreach (DataRow r in dta.Rows)
                    payments.Add((r["PaymentId"] as Guid?) ?? Guid.Empty);
            }

            return payments;
        }

        /// <summary>
        /// Writes the lookup rows for one payment of one customer. It reads the payment lines, then
        /// for each line splits, parses and bulk copies its records, and checks the worker for a
        /// stop after each line's write. Both a stop and an error delete every lookup row already
        /// written for this payment.
        /// </summary>
        public virtual void ProcessLookupForSubmissionPayment(Guid paymentId, Guid paygateId, BackgroundWorker worker) {

            using (SqlConnection connection = new SqlConnection(pgConf.ConnectionString(PgConfigurationFile.Database.PgBacs))) {

                // Only payment lines, in SortOrder, become records; the table is filled before the
                // helpers run.
                SqlCommand command = new SqlCommand("select * from SubmissionData where Id = @PaymentId and IsPaymentLine = 1 order by SortOrder asc", connection);
                command.Parameters.AddWithValue("@PaymentId", paymentId);

                SqlDataAdapter adapter = new SqlDataAdapter(command);
                DataTable dta = new DataTable();
                adapter.Fill(dta);

                // Both helpers open and close the shared connection themselves, which works
                // because Fill left it closed.
                Guid groupId = GetGroupId(paymentId, connection);
                DateTime processDateTime = GetProcessingDate(paymentId, connection);

                var rowCount = 0;

                // With no payment lines, one placeholder row is written with empty strings, zero
                // amount, Guid.Empty group and a null date, so the payment counts as processed and
                // is not listed again.
                if (dta.Rows.Count == 0) {
                    SqlCommand insertCommand = new SqlCommand("INSERT INTO SubmissionDataLookup (SubmissionDataLookupId, PaygateId, PaymentId, SortCode, AccountNumber, AccountName, OriginatingSortCode, OriginatingAccountNumber, Reference, GroupId, TransactionCode, Amount, ProcessingDate) VALUES (NEWID(), @PaygateId, @PaymentId, '', '', '', '', '', '', @GroupId, '', 0.00, @ProcessingDate)", connection);
                    insertCommand.Parameters.AddWithValue("@PaygateId", paygateId);
                    insertCommand.Parameters.AddWithValue("@PaymentId", paymentId);
                    insertCommand.Parameters.AddWithValue("@GroupId", Guid.Empty);
                    insertCommand.Parameters.AddWithValue("@ProcessingDate", SqlDateTime.Null);

                    connection.Open();
                    insertCommand.ExecuteNonQuery();
                    connection.Close();
                }

                try {
                    foreach (DataRow r in dta.Rows) {
                        string data = r["data"] as string;
                        // A null LineLength becomes 0.
                        int lineLength = (r["LineLength"] as int?) ?? 0;
                        rowCount++;
                        Console.WriteLine($"Processing row {rowCount} of {dta.Rows.Count}");

                        // Each payment line gets a fresh table and its own bulk copy. SqlBulkCopy
                        // without column mappings matches columns by position, so this column
                        // order has to match SubmissionDataLookup.
                        using (DataTable batch = new DataTable("SubmissionDataLookup")) {
                            batch.Columns.Add("SubmissionDataLookupId", typeof(Guid));
                            batch.Columns.Add("PaygateId", typeof(Guid));
                            batch.Columns.Add("PaymentId", typeof(Guid));
                            batch.Columns.Add("SortCode", typeof(string));
                            batch.Columns.Add("AccountNumber", typeof(string));
                            batch.Columns.Add("AccountName", typeof(string));
                            batch.Columns.Add("OriginatingSortCode", typeof(string));
                            batch.Columns.Add("OriginatingAccountNumber", typeof(string));
                            batch.Columns.Add("Reference", typeof(string));
                            batch.Columns.Add("GroupId", typeof(Guid));
                            batch.Columns.Add("TransactionCode", typeof(string));
                            batch.Columns.Add("Amount", typeof(double));
                            batch.Columns.Add("ProcessingDate", typeof(DateTime));

                            // Cuts data into records of lineLength characters: 300 characters with
                            // lineLength 100 give three records, and the last record is shorter
                            // when the length does not divide evenly.
                            while (data.Length > 0) {
                                string sub = new string(data.Take(lineLength).ToArray());
                                data = new string(data.Skip(lineLength).ToArray());

                                // Records containing CONTRA are dropped; all others are parsed.
                                if (!sub.Contains("CONTRA")) {
                                    // Fixed offsets: sort code 0-5, account 6-13, transaction code
                                    // 15-16, originating sort code 17-22 and account 23-30, amount 35-45,
                                    // reference 64-81, name 82-99. A kept record shorter than 100
                                    // characters makes Substring throw.
                                    string SortCode = sub.Substring(0, 6);
                                    string AccountNumber = sub.Substring(6, 8);
                                    string TransactionCode = sub.Substring(15, 2);
                                    string OriginatingSortCode = sub.Substring(17, 6);
                                    string OriginatingAccountNumber = sub.Substring(23, 8);
                                    // The 11-digit field is in hundredths: 00000012345 parses to
                                    // 12345 and gives 123.45. A value above int.MaxValue or a
                                    // non-digit makes int.Parse throw, and the catch below removes
                                    // the payment's rows.
                                    double Amount = int.Parse(sub.Substring(35, 11)) / 100.0;
                                    string reference = sub.Substring(64, 18).Trim();

                                    string AccountName = sub.Substring(82, 18).Trim();

                                    // Records of up to 100 characters take the payment's date from
                                    // IntelligibleSummary, or DateTime.MinValue when it has none.
                                    DateTime ProcessingDate = processDateTime;

                                    if (lineLength > 100) {
                                        // This is the only file format that has 121 with processing date
                                        ProcessingDate = JulianDateToDateTime(sub.Substring(100, 6).Trim());
                                    }

                                    batch.Rows.Add(
                                        Guid.NewGuid(),
                                        paygateId,
                                        paymentId,
                                        SortCode,
                                        AccountNumber,
                                        AccountName,
                                        OriginatingSortCode,
                                        OriginatingAccountNumber,
                                        reference,
                                        groupId,
                                        TransactionCode,
                                        Amount,
                                        ProcessingDate
                                    );
                                }
                            }

                            // WriteToServer needs the connection open, and it is closed straight
                            // after so the next step can open it again.
                            using (var s = new SqlBulkCopy(connection)) {
                                connection.Open();
                                s.BulkCopyTimeout = 300; //5 minutes
                                s.DestinationTableName = "SubmissionDataLookup";
                                s.WriteToServer(batch);
                                connection.Close();
                            }

                            // Checked after each payment line is written, so a payment with
                            // several lines can be stopped between them.
                            if (worker.CancellationPending) {
                                // This payment is no longer fully processed, so lets cleanup to make sure we only work from fully counted records.
                                SqlCommand cleanupCommand = new SqlCommand("Delete from SubmissionDataLookup where PaymentId = @PaymentId", connection);
                                cleanupCommand.Parameters.AddWithValue("@PaymentId", paymentId);
                                connection.Open();
                                cleanupCommand.ExecuteNonQuery();
                                connection.Close();
                                break;
                            }
                        }
                    }
                } catch {
                    // A row that fails leaves the payment part written, so its rows are deleted as
                    // on a stop and the error goes on to the caller.
                    SqlCommand cleanupCommand = new SqlCommand("Delete from SubmissionDataLookup where PaymentId = @PaymentId", connection);
                    cleanupCommand.Parameters.AddWithValue("@PaymentId", paymentId);
                    // Close comes first because the failure can happen while the connection is
                    // open, and opening an open connection throws; Close on a closed one does
                    // nothing.
                    connection.Close();
                    connection.Open();
                    cleanupCommand.ExecuteNonQuery();
                    connection.Close();
                    // Rethrows to BackgroundWorkerProcessDoWork, which ends the run; the
                    // completion handler then logs the message as Job failed.
                    throw;
                }
            }
        }

        /// <summary>
        /// Converts a YYDDD value: 24032 gives iDays 32 and iYear 24, hence year 2024 and day 32 of
        /// it. A two-digit year of 68 or more lands in the 1900s, below 68 in the 2000s, and
        /// non-digit input makes Convert.ToInt32 throw.
        /// </summary>
        private DateTime JulianDateToDateTime(string julianDate) {
            
            int iJulian = Convert.ToInt32(julianDate);
            int iDays = iJulian % 1000;
            int iYear = (iJulian - iDays) / 1000;
            if (iYear >= 68) { iYear = 1900 + iYear; } else { iYear = 2000 + iYear; }
            DateTime dDate = new DateTime(iYear, 1, 1);
            // Day 1 is the first of January, hence the minus one.
            return dDate.AddDays(iDays - 1);
        }

        /// <summary>
        /// Returns one ProcessingDate for the payment from IntelligibleSummary, or
        /// DateTime.MinValue when there is no row or the value is null.
        /// </summary>
        private DateTime GetProcessingDate(Guid paymentId, SqlConnection connection) {

            SqlCommand command = new SqlCommand("select top 1 ProcessingDate from IntelligibleSummary where PaymentId = @paymentId", connection);
            command.Parameters.AddWithValue("@paymentId", paymentId);

            // Opens the caller's connection, which has to be closed at this point.
            command.Connection.Open();

            DateTime processDateTime = (command.ExecuteScalar() as DateTime?) ?? DateTime.MinValue;

            command.Connection.Close();

            return processDateTime;
        }

        private Guid GetGroupId(Guid paymentId, SqlConnection connection) {

            // Takes the group from PrepedSubs, keyed by the payment id.
            SqlCommand command = new SqlCommand("select top 1 GroupId from PrepedSubs where Id = @paymentId", connection);
            command.Parameters.AddWithValue("@paymentId", paymentId);

            command.Connection.Open();

            // No row or a null group id gives Guid.Empty, the group of the placeholder row.
            object groupIdValue = command.ExecuteScalar();
            Guid groupId = groupIdValue == null || groupIdValue is DBNull ? Guid.Empty : new Guid(groupIdValue.ToString());

            command.Connection.Close();

            return groupId;
        }

        #endregion Methods
    }
}
