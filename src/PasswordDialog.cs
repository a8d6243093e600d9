/*
 * Builds a fixed-size password prompt with a masked text box and OK and Cancel buttons. Each
 * button carries a DialogResult, so when the form is shown with ShowDialog a click closes it with
 * that result. GetPassword then returns the typed text.
 */
using System.Windows.Forms;

namespace ParameterDispatcher
{
	/// <summary>
	/// Asks the user for the password of the IED.
	/// </summary>
	public class PasswordDialog : Form
	{
		private TextBox passwordTextBox;

		public PasswordDialog()
		{
			Text = "IED Password";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new System.Drawing.Size(250, 75);

			passwordTextBox = new TextBox();
			// Each typed character shows as '*', but Text still holds what was typed.
			passwordTextBox.PasswordChar = '*';
			passwordTextBox.SetBounds(10, 10, 230, 20);

			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.SetBounds(84, 42, 75, 23);

			Button cancelButton = new Button();
			cancelButton.Text = "Cancel";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.SetBounds(165, 42, 75, 23);

			Controls.AddRange(new Control[] { passwordTextBox, okButton, cancelButton });
			// Enter clicks OK and Escape clicks Cancel.
			AcceptButton = okButton;
			CancelButton = cancelButton;
		}

		/// <summary>
		/// Returns the password that was typed.
		/// </summary>
		public string GetPassword()
		{
			// Returns the text exactly as typed, with no check; it is empty when nothing was
			// typed.
			return passwordTextBox.Text;
		}
	}
}
