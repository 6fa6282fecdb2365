/*
 * Dialog that asks for the client's postal code. When activeSaisieForcee has been called, closing
 * is refused while the box is empty.
 */
using System;
using System.Windows.Forms;

namespace Ventes
{
    public partial class SaisieCodePostal : AvForm.VForm
    {
        private bool saisieForcee = false;
        AvForm.VCtrlHotSpot controle;

        public SaisieCodePostal()
        {
            InitializeComponent();
        }

        public void activeSaisieForcee()
        {
            this.saisieForcee = true;
        }

        public String CP
        {
            set { this.schemaTextBoxCodePostal.Text = value; }
            get { return this.schemaTextBoxCodePostal.Text; }
        }

        private void SaisieCodePostal_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Each closing attempt first closes the hotspot left by the previous refused attempt.
            if (controle != null)
            {
                controle.Close();
                controle = null;
            }
            // With forced entry and an empty box, the close is cancelled and a hotspot is attached
            // to the text box. This also applies to the Cancel button, because it goes through
            // Close.
            if (schemaTextBoxCodePostal.Text == "" && this.saisieForcee)
            {
                controle = new AvForm.VCtrlHotSpot(schemaTextBoxCodePostal, 150994945);
                e.Cancel = true;
            }
        }

        private void vButtonTemplateCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void vButtonTemplateOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
