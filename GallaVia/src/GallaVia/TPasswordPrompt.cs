/*
 * Asks the user for a password in a modal dialog laid out in code. The OK button's DialogResult
 * closes the dialog, and its click handler first copies the masked text into EnteredPassword.
 * Enter and Escape trigger OK and Cancel. Show creates the dialog, waits for it, disposes it, and
 * returns the text or null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GallaVia {
   public class TPasswordPrompt : Form {
      private TextBox passwordTextBox;
      private Button  okButton;
      private Button  cancelButton;
      /// <summary>
      /// Stays null unless OK is clicked, so it never holds text from a cancelled dialog.
      /// </summary>
      public  string  EnteredPassword { get; private set; }

      public TPasswordPrompt(string promptMessage = "Enter your password:") {
         this.Text            = "Password Required";
         this.Width           = 300;
         this.Height          = 150;
         this.StartPosition   = FormStartPosition.CenterParent;
         this.FormBorderStyle = FormBorderStyle.FixedDialog;
         this.MaximizeBox     = false;
         this.MinimizeBox     = false;

         Label promptLabel = new Label() {
                                            Text     = promptMessage,
                                            AutoSize = true,
                                            Location = new Point(10, 10)
                                         };
         this.Controls.Add(promptLabel);

         passwordTextBox = new TextBox() {
                                            Location              = new Point(10, 35),
                                            Width                 = 260,
                                            UseSystemPasswordChar = true
                                         };
         this.Controls.Add(passwordTextBox);

         okButton = new Button() {
                                    Text         = "OK",
                                    DialogResult = DialogResult.OK,
                                    Location     = new Point(110, 70),
                                    Width        = 75
                                 };
         // Runs before ShowDialog returns, so Show can read the text even though the form is
         // closing.
         okButton.Click += (sender, e) => {
                              this.EnteredPassword = passwordTextBox.Text;
                           };
         this.Controls.Add(okButton);

         cancelButton = new Button() {
                                        Text         = "Cancel",
                                        DialogResult = DialogResult.Cancel,
                                        Location     = new Point(195, 70),
                                        Width        = 75
                                     };
         this.Controls.Add(cancelButton);

         // Enter clicks OK through AcceptButton, which also runs the handler above to capture the
         // text.
         this.AcceptButton = okButton;
         this.CancelButton = cancelButton;
      }

      // Static method to show the dialog and return the password
      public static string Show(string promptMessage = "Enter your password:") {
         // Disposal happens only after the password string has been read and returned.
         using (var passwordForm = new TPasswordPrompt(promptMessage)) {
            if (passwordForm.ShowDialog() == DialogResult.OK) {
               return passwordForm.EnteredPassword;
            }

            // Also reached when the dialog is closed from its title bar, as ShowDialog then
            // returns Cancel.
            return null; // Return null if canceled
         }
      }

      private void InitializeComponent() {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TPasswordPrompt));
         this.SuspendLayout();
         // 
         // TPasswordPrompt
         // 
         this.ClientSize = new System.Drawing.Size(284, 261);
         this.Icon       = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
         this.Name       = "TPasswordPrompt";

         this.ResumeLayout(false);
      }
   }
}
