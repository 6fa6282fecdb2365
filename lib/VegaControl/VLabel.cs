using System.Windows.Forms;

namespace VegaControl
{
    /// <summary>Une étiquette des écrans.</summary>
    public class VLabel : Label
    {
    }

    /// <summary>Un panneau des écrans.</summary>
    public class VPanel : Panel
    {
    }

    /// <summary>Un cadre de regroupement des écrans.</summary>
    public class VGroupBox : GroupBox
    {
    }

    /// <summary>Un bouton radio des écrans.</summary>
    public class VRadioButton : RadioButton
    {
    }

    /// <summary>Un séparateur à deux panneaux des écrans.</summary>
    public class VSplitContainer : SplitContainer
    {
    }

    /// <summary>Les onglets des écrans.</summary>
    public class VTabControl : TabControl
    {
    }

    /// <summary>Un onglet des écrans.</summary>
    public class VTabPage : TabPage
    {
        public VTabPage() { }
        public VTabPage(string Texte) : base(Texte) { }
    }

    /// <summary>Les bulles d'aide des écrans (SetToolTip sur chaque contrôle).</summary>
    public class VTooltip : ToolTip
    {
        public VTooltip() { }
        public VTooltip(System.ComponentModel.IContainer Conteneur) : base(Conteneur) { }
    }
}
