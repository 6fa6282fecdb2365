using System.ComponentModel;
using System.Windows.Forms;
using VegaControl;

namespace AvForm.FormFlottante
{
    /// <summary>
    /// Un écran fait pour être posé dans un onglet d'une fenêtre (fiche d'un magasin, d'un article…) : Titre est le texte de
    /// son onglet ; vToolTip porte les bulles d'aide de ses contrôles.
    /// </summary>
    public class TabForm : UserControl
    {
        /// <summary>Les bulles d'aide des contrôles de l'écran.</summary>
        protected VTooltip vToolTip;

        public TabForm()
        {
            vToolTip = new VTooltip();
        }

        /// <summary>Le titre de l'écran (le texte de son onglet) ; l'onglet qui le porte le prend.</summary>
        [DefaultValue("")]
        public string Titre
        {
            get { return Text; }
            set
            {
                Text = value ?? "";
                TabPage onglet = Parent as TabPage;
                if (onglet != null) onglet.Text = Text;
            }
        }

        [Browsable(true), EditorBrowsable(EditorBrowsableState.Always), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        protected override void OnParentChanged(System.EventArgs e)
        {
            base.OnParentChanged(e);
            TabPage onglet = Parent as TabPage;
            if (onglet != null && Text != "") onglet.Text = Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && vToolTip != null)
            {
                vToolTip.Dispose();
                vToolTip = null;
            }
            base.Dispose(disposing);
        }
    }
}
