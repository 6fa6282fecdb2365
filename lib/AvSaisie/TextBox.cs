using System.Windows.Forms;

namespace AvSaisie
{
    /// <summary>Une zone de saisie de fiche : Entrée passe au contrôle suivant, comme Tab.</summary>
    public class TextBox : VegaControl.VTextBox
    {
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter && !Multiline)
            {
                Form f = FindForm();
                Control parent = Parent ?? f;
                if (parent != null) parent.SelectNextControl(this, true, true, true, true);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
