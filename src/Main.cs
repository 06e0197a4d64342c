/*
 * Runs a two-stage Windows Forms tool over the configured SQL Server databases. On load, one
 * background worker tries to open every database named in the configuration file and logs each
 * result. It then reads the customer list from the Paygate database into the shared customers
 * field, and its completion handler enables Start only when a database connected and no error
 * occurred. Start runs a second worker that asks SubmissionData for the selected customer's
 * payments without lookup rows and builds them one at a time, and Stop requests cancellation
 * between records. Both workers report through progress events, which append to the log list box;
 * the log can be written to disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PayGateGDPR {
    /// <summary>
    /// This is the main form for the GDPR application.
    /// This application checks the configured databases and then builds
    /// the lookup data for payments that are not yet GDPR compliant.
    /// </summary>
    public class Main : Form {

        #region Fields

        /// <summary>Number of databases to check.</summary>
        private const int NumberOfDatabases = 7;

        /// <summary>Folder for log output.</summary>
        private readonly string outputFolder;

        /// <summary>
        /// This flag and the six below each hold the connection check result for one database,
        /// written by the switch in the database check worker.
        /// </summary>
        private bool dbUkDdmsValid = false;

        private bool dbPaygateSepaValid = false;

        private bool dbPaygateValid = false;

        private bool dbPgBacsValid = false;

        private bool dbPgNachaValid = false;

        private bool dbPgSwiftValid = false;

        private bool dbPgWorkflowValid= false;

        /// <summary>
        /// Supplies every connection string used by the database check worker.
        /// </summary>
        private PgConfigurationFile pgConf = new PgConfigurationFile();

        /// <summary>
        /// Customers as (name, paygateId) pairs, created and filled by the check worker and then
        /// walked by the process worker. It stays null if the customer query fails before the list
        /// is created, and in that case the completion handler leaves Start disabled.
        /// </summary>
        List<(string name, Guid paygateId)> customers;

        (string name, Guid paygateId) customer;

        /// <summary>
        /// Becomes true once any database connects and is never reset; when the check succeeds, it
        /// decides whether Start is enabled.
        /// </summary>
        bool databasesFoundToExport=  false;

        /// <summary>Required designer variable.</summary>
        private IContainer components;

        /// <summary>
        /// Holds the time-stamped log lines; its items are exactly what WriteLogToDisk saves.
        /// </summary>
        private ListBox listBoxLog;

        private Button buttonStart;

        private Button buttonClose;

        private Button buttonSaveLog;

        /// <summary>
        /// Runs the database check once at load; it reports progress but has no cancellation
        /// support.
        /// </summary>
        private BackgroundWorker backgroundWorkerValidateDatabases;

        /// <summary>
        /// Runs the payment processing when Start is pressed; cancellation comes from the Stop
        /// button.
        /// </summary>
        private BackgroundWorker backgroundWorkerProcess;

        /// <summary>
        /// Sits where Save Log sits; it is hidden when the check ends, before Save Log is ever
        /// shown after a run.
        /// </summary>
        private ProgressBar progressBar;

        /// <summary>
        /// Placed at the same position as Start, so showing it during a run covers the disabled
        /// Start button.
        /// </summary>
        private Button buttonStop;

        #endregion Fields

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="Main"/> class.</summary>
        public Main() {
            InitializeComponent();
            // Replaces the title set inside InitializeComponent, so it has to come after that
            // call.
            this.Text = "ZALDEBEX PayGate Enterprise – GDPR Manager – version 2.1.5";
            // Default log folder under the user's roaming application data; WriteLogToDisk creates
            // it when needed.
            outputFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZALDEBEXPayGateGDPRManager");
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Adds a message to the log on the form in a thread safe manner.
        /// </summary>
        /// <param name="message">The message to add to the log.</param>
        internal virtual void AddToLog(string message)
        {
            // The prefix is a 24-hour time without a leading zero on the hour, giving lines such
            // as 9:05:07 - message.
            message = DateTime.Now.ToString("H:mm:ss") + " - " + message;
            // Inserting at Count appends the line at the end.
            listBoxLog.Items.Insert(listBoxLog.Items.Count, message);
            // TopIndex and SelectedIndex keep the newest line scrolled into view and highlighted.
            listBoxLog.TopIndex = listBoxLog.Items.Count - 1;
            listBoxLog.SelectedIndex = listBoxLog.Items.Count - 1;
            // Repaints at once instead of waiting for the next paint message.
            this.Refresh();
        }

        /// <summary>
        /// Processes the non GDPR compliant payments of the customers.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void BackgroundWorkerProcessDoWork(object sender, DoWorkEventArgs e) {
            string completionMessage;
            BackgroundWorker worker = sender as BackgroundWorker;

            foreach (var customer in customers) {
                // Only the customer whose paygateId equals this fixed Guid is processed; every
                // other customer is skipped without a log line.
                if (customer.paygateId != new Guid("C0B21DAA-915B-4E9C-93F7-DBAD76243B50"))
                    continue;

                this.customer = customer;

                worker.ReportProgress(
                    0,
                    string.Format("Searching for non GDPR compliant payments for {0}", this.customer.name));

                SubmissionData submission = new SubmissionData();
                // The returned list holds the customer's payments that have no lookup rows yet.
                List<Guid> unprocessedPaymentIds = submission.GetUnprocessedSubmissionPayments(customer.paygateId);

                worker.ReportProgress(100,
                    string.Format("Found {0} non GDPR compliant payments", unprocessedPaymentIds.Count));

                if (unprocessedPaymentIds.Count > 0) {
                    worker.ReportProgress(0, "Processing non GDPR compliant payments");

                    var index = 0;
                    var numSubmissionPayments = unprocessedPaymentIds.Count;

                    // Each payment is handled separately; ProcessLookupForSubmissionPayment also
                    // watches the worker and deletes a payment's rows when stopped part way.
                    foreach (var paymentId in unprocessedPaymentIds) {
                        Console.WriteLine($"Processing PaymentId {paymentId} index {index}");
                        submission.ProcessLookupForSubmissionPayment(paymentId, customer.paygateId, worker);

                        // Checked only after a payment returns, so Stop takes effect between
                        // payments. A payment whose rows were deleted on the stop has no lookup
                        // rows and is listed again on the next run.
                        if (worker.CancellationPending) {
                            break;
                        }

                        index++;

                        // Logs every 100 payments: 250 payments give lines at 100 and 200, then
                        // the completion line.
                        if (index % 100 == 0) {
                            worker.ReportProgress(
                                index,
                                string.Format("Processed {0} of {1} non GDPR compliant payments", index, numSubmissionPayments));
                        }
                    }
                }

                // Also ends the customer loop, so no later customer starts after Stop.
                if (worker.CancellationPending) {
                    break;
                }
            }

            // CancellationPending stays set after the loops end, so a Stop pressed after the last
            // payment still gives the cancelled message.
            if (worker.CancellationPending)
                completionMessage = "Cancelled processing non GDPR compliant payments, you must re-run this application to complete processing";
            else
                completionMessage = "Finished processing non GDPR compliant payments";

            worker.ReportProgress(100, completionMessage);
        }

        /// <summary>
        /// Handle progress updates.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void BackgroundWorkerProcessProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; only the message is used, so the percentage passed by this
            // worker has no effect.
            AddToLog(e.UserState as string);
        }

        /// <summary>
        /// Handle the background work being completed.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void BackgroundWorkerProcessRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Start stays disabled after a run, so a second run needs the application started
            // again; Close and Save Log are what remain.
            progressBar.Visible = false;
            buttonStart.Enabled = false;
            buttonClose.Enabled = true;
            buttonSaveLog.Visible = true;
            buttonStop.Visible = false;

            // A failure in the worker is shown in place of the line that reports success.
            if (e.Error != null)
                AddToLog("Job failed - " + e.Error.Message);
            else
                AddToLog("Job complete");
        }

        /// <summary>
        /// Checks the databases to make sure they are accessible.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void BackgroundWorkerValidateDatabasesDoWork(object sender, DoWorkEventArgs e) {
            BackgroundWorker worker = sender as BackgroundWorker;
            // The first log line names the configuration file being read.
            worker.ReportProgress(0, "Reading database connections from " + PgConfigurationFile.Path);

            // Each value 0 to 6 is cast to PgConfigurationFile.Database, whose seven members match
            // NumberOfDatabases.
            for (int x = 0; x < NumberOfDatabases; x++) {
                PgConfigurationFile.Database database = (PgConfigurationFile.Database)x;

                // Each database gets its own Database instance, disposed once its check is done.
                using (Database db = new Database(pgConf.ConnectionString(database))) {
                    StringBuilder message = new StringBuilder();
                    message.AppendFormat("Checking {0} database", database.ToString());
                    message.Append(" - ");

                    // IsValid catches any exception from opening, so an unreachable or
                    // unconfigured database is logged as failed and the loop moves on.
                    bool valid = db.IsValid();

                    // Becomes true at the first database that connects; later failures do not
                    // clear it.
                    if (valid && !databasesFoundToExport)
                        databasesFoundToExport = true;

                    switch (database) {

                        case PgConfigurationFile.Database.Paygate:
                            dbPaygateValid = valid;
                            break;
                        case PgConfigurationFile.Database.PgBacs:
                            dbPgBacsValid = valid;
                            break;
                        case PgConfigurationFile.Database.PgWorkflow:
                            dbPgWorkflowValid = valid;
                            break;
                        case PgConfigurationFile.Database.PaygateSepa:
                            dbPaygateSepaValid = valid;
                            break;
                        case PgConfigurationFile.Database.UkDdms:
                            dbUkDdmsValid = valid;
                            break;
                        case PgConfigurationFile.Database.PgNacha:
                            dbPgNachaValid = valid;
                            break;
                        case PgConfigurationFile.Database.PgSwift:
                            dbPgSwiftValid = valid;
                            break;
                    }

                    message.Append(valid ? "Ok" : "Failed to connect, data will not be checked");
                    // The percentage is the share of databases checked before this one: x=3 gives
                    // 300/7 = 42 by integer division, and the last (x=6) gives 85, so the bar
                    // never reaches 100 here.
                    worker.ReportProgress((x * 100) / NumberOfDatabases, message.ToString());
                }
            }

            // The customer list always comes from the Paygate connection string, whatever its
            // check result. If opening or reading fails, the exception ends the worker and reaches
            // the completion handler as e.Error.
            using (SqlConnection con = new SqlConnection(pgConf.ConnectionString(PgConfigurationFile.Database.Paygate))) {
                // The customer named default is left out.
                SqlCommand cmd = new SqlCommand("select paygateId, name from customer where name <> 'default'", con);
                con.Open();
                SqlDataReader r = cmd.ExecuteReader();

                customers = new List<(string name, Guid paygateId)>();

                // HasRows stays true for a reader with rows, so Read returning false is what ends
                // the loop; with no rows the loop never runs and customers stays empty.
                while (r.HasRows) {

                    if (r.Read() == false)
                        break;

                    // A null or non-Guid id becomes Guid.Empty and a null name becomes an empty
                    // string, so every row adds one entry.
                    var id = (r["PaygateId"] as Guid?) ?? Guid.Empty;
                    var name = (r["Name"] as string) ?? string.Empty;

                    customers.Add((name,id));

                    // The 0 here resets the bar, because this worker's progress handler applies
                    // the percentage.
                    worker.ReportProgress(0, $"Using PayGateId - {id} - {name}");
                }
                con.Close();
            }
        }

        /// <summary>
        /// Handle progress updates.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void BackgroundWorkerValidateDatabasesProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Only this worker's handler moves the progress bar.
            progressBar.Value = e.ProgressPercentage;
            AddToLog(e.UserState as string);
        }

        /// <summary>
        /// Handle the database check being completed.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void BackgroundWorkerValidateDatabasesRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // Close is enabled whatever the outcome of the check.
            buttonClose.Enabled = true;
            progressBar.Hide();

            // A failure in the worker, such as the customer list not being read while another
            // database connects, leaves Start disabled.
            if (databasesFoundToExport && e.Error != null) {
                // An error keeps Start disabled even though a database connected.
                AddToLog("Database check failed - " + e.Error.Message);
            } else if (databasesFoundToExport) {
                buttonStart.Enabled = true;
                AddToLog("Ready to start check");
            } else {
                // No database connected, so Start stays disabled.
                AddToLog("Nothing to export");
            }
        }

        /// <summary>
        /// Handle pressing the close button on the form.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void ButtonCloseClick(object sender, EventArgs e)
        {
            try
            {
                // A failure writing the log is ignored so the form still closes.
                WriteLogToDisk();
            }
            catch (Exception)
            {

            }
            // The form has no control box, so this button is the way out.
            Close();
        }

        /// <summary>
        /// Writes the log out to disk.
        /// </summary>
        /// <param name="fileName">Optional file name to write to instead of the default log.txt.</param>
        private void WriteLogToDisk(string fileName = "")
        {
            // Each list item becomes one line of the file.
            StringBuilder output = new StringBuilder("");
            foreach (object item in listBoxLog.Items)
            {
                output.AppendLine(item.ToString());
            }
            if (string.IsNullOrEmpty(fileName))
            {
                // CreateDirectory does nothing when the folder exists; log.txt is overwritten on
                // each close.
                Directory.CreateDirectory(outputFolder);
                File.WriteAllText(Path.Combine(outputFolder, "log.txt"), output.ToString());
            }
            else
            {
                // A file name chosen through Save Log is written as given.
                File.WriteAllText(fileName, output.ToString());
            }
        }

        /// <summary>
        /// Handle the start button being pressed on the form.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void ButtonStartClick(object sender, EventArgs e) {
            // Start and Close are disabled during the run so it cannot be started twice or closed
            // mid-run; Stop appears in Start's place.
            buttonStart.Enabled = false;
            buttonClose.Enabled = false;
            buttonStop.Visible = true;
            backgroundWorkerProcess.RunWorkerAsync();
        }

        /// <summary>
        /// Handle the form being loaded. Entry point.
        /// </summary>
        /// <param name="sender">The object that raised this event.</param>
        /// <param name="e">Event arguments.</param>
        private void Main_Load(object sender, EventArgs e)
        {
            Show();

            // A 0 to 100 range matches the percentages the check worker reports.
            progressBar.Maximum = 100;
            progressBar.Step = 1;
            progressBar.Value = 0;
            progressBar.Show();
            // Returns at once; the check runs in the background and finishes in its completion
            // handler.
            backgroundWorkerValidateDatabases.RunWorkerAsync();

            // This runs right after the worker starts, so it reads the flag as it is at that
            // moment; the completion handler sets Start from the finished check.
            buttonStart.Enabled = databasesFoundToExport;
        }
       
        private void buttonSaveLog_Click(object sender, EventArgs e)
        {
            // Only .txt is offered; cancelling the dialog writes nothing.
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Text File (*.txt)|*.txt";
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                WriteLogToDisk(saveFileDialog.FileName);
        }
        #endregion Methods

        private void buttonStop_Click(object sender, EventArgs e)
        {
            // CancelAsync only sets CancellationPending; the worker stops at its next check, after
            // the record being written.
            backgroundWorkerProcess.CancelAsync();
            AddToLog("Stop request received, waiting for current record to complete");
        }

        #region Designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            // Disposes the designer container only on an explicit dispose, then lets the form
            // release its own resources.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls of the form.
        /// </summary>
        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Main));
            this.listBoxLog = new ListBox();
            this.buttonStart = new Button();
            this.buttonClose = new Button();
            this.buttonSaveLog = new Button();
            this.progressBar = new ProgressBar();
            this.backgroundWorkerValidateDatabases = new BackgroundWorker();
            this.backgroundWorkerProcess = new BackgroundWorker();
            this.buttonStop = new Button();
            this.SuspendLayout();
            // 
            // listBoxLog
            // 
            this.listBoxLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listBoxLog.FormattingEnabled = true;
            this.listBoxLog.Location = new Point(12, 12);
            this.listBoxLog.Name = "listBoxLog";
            this.listBoxLog.Size = new Size(712, 290);
            this.listBoxLog.TabIndex = 0;
            // 
            // buttonStart
            // 
            this.buttonStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonStart.Enabled = false;
            this.buttonStart.Location = new Point(12, 311);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new Size(75, 23);
            this.buttonStart.TabIndex = 1;
            this.buttonStart.Text = "&Start";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new EventHandler(this.ButtonStartClick);
            // 
            // buttonClose
            // 
            this.buttonClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonClose.Enabled = false;
            this.buttonClose.Location = new Point(93, 311);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new Size(75, 23);
            this.buttonClose.TabIndex = 2;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new EventHandler(this.ButtonCloseClick);
            // 
            // buttonSaveLog
            // 
            this.buttonSaveLog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonSaveLog.Location = new Point(174, 311);
            this.buttonSaveLog.Name = "buttonSaveLog";
            this.buttonSaveLog.Size = new Size(75, 23);
            this.buttonSaveLog.TabIndex = 4;
            this.buttonSaveLog.Text = "Save Log";
            this.buttonSaveLog.UseVisualStyleBackColor = true;
            this.buttonSaveLog.Visible = false;
            this.buttonSaveLog.Click += new EventHandler(this.buttonSaveLog_Click);
            // 
            // progressBar
            // 
            this.progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(174, 311);
            this.progressBar.MarqueeAnimationSpeed = 0;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(550, 23);
            this.progressBar.Style = ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 3;
            this.progressBar.Visible = false;
            // 
            // backgroundWorkerValidateDatabases
            // 
            this.backgroundWorkerValidateDatabases.WorkerReportsProgress = true;
            this.backgroundWorkerValidateDatabases.DoWork += new DoWorkEventHandler(this.BackgroundWorkerValidateDatabasesDoWork);
            this.backgroundWorkerValidateDatabases.ProgressChanged += new ProgressChangedEventHandler(this.BackgroundWorkerValidateDatabasesProgressChanged);
            this.backgroundWorkerValidateDatabases.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWorkerValidateDatabasesRunWorkerCompleted);
            // 
            // backgroundWorkerProcess
            // 
            this.backgroundWorkerProcess.WorkerReportsProgress = true;
            this.backgroundWorkerProcess.WorkerSupportsCancellation = true;
            this.backgroundWorkerProcess.DoWork += new DoWorkEventHandler(this.BackgroundWorkerProcessDoWork);
            this.backgroundWorkerProcess.ProgressChanged += new ProgressChangedEventHandler(this.BackgroundWorkerProcessProgressChanged);
            this.backgroundWorkerProcess.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWorkerProcessRunWorkerCompleted);
            // 
            // buttonStop
            // 
            this.buttonStop.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonStop.Location = new Point(12, 311);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new Size(75, 23);
            this.buttonStop.TabIndex = 5;
            this.buttonStop.Text = "&Stop";
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Visible = false;
            this.buttonStop.Click += new EventHandler(this.buttonStop_Click);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(736, 346);
            this.ControlBox = false;
            this.Controls.Add(this.buttonSaveLog);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.listBoxLog);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.buttonStart);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "Main";
            this.Text = "ZALDEBEX PayGate Enterprise - Exporter";
            this.Load += new EventHandler(this.Main_Load);
            this.ResumeLayout(false);
        }

        #endregion Designer
    }
}
