using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VegaControl
{
    /// <summary>
    /// Un bouton dont l'image vient du pack d'icônes : ImageFromIconPack (le nom de l'image) à la taille IconSize.
    /// MultiLineLabel : le texte passe à la ligne s'il ne tient pas sur une ; sinon il est coupé avec « … ».
    /// </summary>
    public class VButton : Button
    {
        string _ImageFromIconPack;
        int _IconSize = 16;

        public VButton()
        {
            AutoEllipsis = true;
        }

        [DefaultValue(null)]
        public string ImageFromIconPack
        {
            get { return _ImageFromIconPack; }
            set
            {
                _ImageFromIconPack = value;
                ChargerImage();
            }
        }

        [DefaultValue(16)]
        public int IconSize
        {
            get { return _IconSize; }
            set
            {
                _IconSize = value;
                ChargerImage();
            }
        }

        [DefaultValue(false)]
        public bool MultiLineLabel
        {
            get { return !AutoEllipsis; }
            set { AutoEllipsis = !value; }
        }

        void ChargerImage()
        {
            if (!string.IsNullOrEmpty(_ImageFromIconPack))
                Image = IconesDuPack.Charger(_ImageFromIconPack, _IconSize);
        }
    }

    /// <summary>Une case à cocher dont l'image vient du pack d'icônes (ImageFromIconPack).</summary>
    public class VCheckBox : CheckBox
    {
        string _ImageFromIconPack;

        [DefaultValue(null)]
        public string ImageFromIconPack
        {
            get { return _ImageFromIconPack; }
            set
            {
                _ImageFromIconPack = value;
                if (!string.IsNullOrEmpty(value))
                    Image = IconesDuPack.Charger(value, 16);
            }
        }
    }
}
