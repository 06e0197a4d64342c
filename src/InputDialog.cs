using System.Drawing;
using System.Windows.Forms;

namespace PayGateGDPR {
    /// <summary>
    /// Implements a simple input dialog to collect a string.
    /// </summary>
    internal class InputDialog {
        #region Methods

        /// <summary>
        /// Shows the input dialog with a text box to collect a string.
        /// </summary>
        /// <param name="input">A <see cref="string"/> that holds the initial text and receives the entered text.</param>
        /// <returns>A <see cref="DialogResult"/> contains the result.</returns>
        internal static DialogResult ShowInputDialog(ref string input) {
            // The buttons are laid out from this client width: OK at 300 - 160 = 140 and Cancel at
            // 300 - 80 = 220, each 75 wide, leaving a 5 pixel gap.
            Size size = new Size(300, 100);
            Form inputBox = new Form();

            inputBox.FormBorderStyle = FormBorderStyle.FixedDialog;
            inputBox.ClientSize = size;
            inputBox.Text = "Name";

            TextBox textBox = new TextBox();
            textBox.Size = new Size(size.Width - 10, 23);
            textBox.Location = new Point(5, 5);
            textBox.Text = input;
            inputBox.Controls.Add(textBox);

            Button okButton = new Button();
            okButton.DialogResult = DialogResult.OK;
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.Text = "&OK";
            okButton.Location = new Point(size.Width - 80 - 80, 39);
            inputBox.Controls.Add(okButton);

            Button cancelButton = new Button();
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "&Cancel";
            cancelButton.Location = new Point(size.Width - 80, 39);
            inputBox.Controls.Add(cancelButton);

            // Enter and Escape map to the two buttons, and ShowDialog returns their DialogResult.
            inputBox.AcceptButton = okButton;
            inputBox.CancelButton = cancelButton;

            DialogResult result = inputBox.ShowDialog();
            // The text is copied back whatever the result, so callers must check for OK before
            // using it.
            input = textBox.Text;
            return result;
        }

        #endregion Methods
    } // End of class
}
