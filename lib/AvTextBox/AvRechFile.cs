using AvTextBox.Refer;

namespace AvTextBox
{
    /// <summary>Une zone de recherche sur une des tables usuelles (TableToUse).</summary>
    public class AvRechFile : RechercheBase
    {
        /// <summary>Les tables où AvRechFile cherche (plusieurs écritures désignent la même table).</summary>
        public enum table
        {
            pays,
            membre,
            magasin,
            Stock_Magasin,
            vendeur,
            Vendeur,
            sous_famille,
            website,
            WebsitePrestashop,
            Website_Model,
            type_carte,
            Type_Carte_Fidelite,
            Profil_Client,
        }

        table _Table = table.magasin;
        ReferTable _Definition = ReferTable.Pour(table.magasin);

        /// <summary>La table où chercher.</summary>
        public table TableToUse
        {
            get { return _Table; }
            set
            {
                _Table = value;
                _Definition = ReferTable.Pour(value);
            }
        }

        protected override ReferTable Definition { get { return _Definition; } }
    }
}
