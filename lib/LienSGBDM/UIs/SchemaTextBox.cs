using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using RepCommon;
using VegaControl;

namespace LienSGBDM.UIs
{
    /// <summary>
    /// Une zone de saisie liée à un champ d'une table (FileSchema, Champs) : elle prend la longueur du champ (on ne peut pas y saisir
    /// plus que la colonne ne tient) et, pour un champ numérique, n'accepte que des chiffres (et le signe, la virgule d'un décimal).
    /// Affichage : Normal applique ces limites ; tout montre et laisse saisir la valeur entière, sans limite.
    /// </summary>
    public class SchemaTextBox : VTextBox
    {
        public enum TAffichage
        {
            Normal,
            tout,
        }

        FileSchema _FileSchema;
        string _Champs = "";
        TAffichage _Affichage = TAffichage.Normal;

        [DefaultValue(null)]
        public FileSchema FileSchema
        {
            get { return _FileSchema; }
            set { _FileSchema = value; Appliquer(); }
        }

        /// <summary>Le nom du champ de la table.</summary>
        [DefaultValue("")]
        public string Champs
        {
            get { return _Champs; }
            set { _Champs = value ?? ""; Appliquer(); }
        }

        [DefaultValue(TAffichage.Normal)]
        public TAffichage Affichage
        {
            get { return _Affichage; }
            set { _Affichage = value; Appliquer(); }
        }

        TClassChampStruct ChampLie
        {
            get { return _FileSchema == null || _Affichage == TAffichage.tout ? null : _FileSchema.Champ(_Champs); }
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            Appliquer();
        }

        void Appliquer()
        {
            TClassChampStruct champ = ChampLie;
            MaxLength = champ != null && champ.Type == TClassChampStruct.TypeDeChamps.String && champ.Taille > 0 ? champ.Taille : 32767;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            TClassChampStruct champ = ChampLie;
            if (e.Handled || champ == null || char.IsControl(e.KeyChar)) return;
            string separateur = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            switch (champ.Type)
            {
                case TClassChampStruct.TypeDeChamps.Int:
                    e.Handled = !char.IsDigit(e.KeyChar) && e.KeyChar != '-';
                    break;
                case TClassChampStruct.TypeDeChamps.Decimal:
                case TClassChampStruct.TypeDeChamps.Double:
                    e.Handled = !char.IsDigit(e.KeyChar) && e.KeyChar != '-' && e.KeyChar.ToString() != separateur && e.KeyChar != '.' && e.KeyChar != ',';
                    break;
            }
        }
    }
}
