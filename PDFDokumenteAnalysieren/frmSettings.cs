/*
 * A dialog that loads the stored licence note and API key into two text boxes, and writes both
 * back through Form1.SecretStore when Speichern is clicked.
 */
namespace PDFDokumenteAnalysieren
{
    using System.Windows.Forms;

    // Settings dialog: the licence (program note) and the API key, kept in Form1.SecretStore.
    public class frmSettings : Form
    {
        internal readonly TextBox txtLicense = new TextBox { Dock = DockStyle.Top };
        internal readonly TextBox txtApiKey = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true };
        /// <summary>
        /// Setting DialogResult lets the click close a modal dialog; the Click handler below still
        /// runs first.
        /// </summary>
        internal readonly Button btnSave = new Button { Text = "Speichern", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };

        public frmSettings()
        {
            Text = "Einstellungen";
            ClientSize = new System.Drawing.Size(400, 140);
            txtLicense.Text = Form1.SecretStore.LoadProgramNote() ?? "";
            txtApiKey.Text = Form1.SecretStore.LoadApiKey() ?? "";
            // Saving with an empty box deletes that secret, because SecretStore.Save removes
            // whitespace-only values.
            btnSave.Click += (s, e) =>
            {
                Form1.SecretStore.SaveProgramNote(txtLicense.Text);
                Form1.SecretStore.SaveApiKey(txtApiKey.Text);
            };
            // Docked controls stack from the last added downwards.
            Controls.AddRange(new Control[] { txtApiKey, new Label { Text = "API-Key", Dock = DockStyle.Top },
                txtLicense, new Label { Text = "Lizenz", Dock = DockStyle.Top }, btnSave });
            // Pressing Enter saves as well.
            AcceptButton = btnSave;
        }
    }
}
