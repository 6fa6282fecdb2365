using System;
using System.Globalization;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;

namespace Ventes
{
    /// <summary>
    /// Éditeur de case des listes de la fenêtre de vente (détail, règlements) : une zone de texte (_Edit) dont la saisie devient la
    /// Donnee de la case ; « AB » y abandonne la ligne (OVentesNF525.Abandon) et Defaut remet la valeur neutre.
    /// </summary>
    public abstract class EditBoxVte : Listes.AvRControlTexte, iDefaut
    {
        /// <summary>Remet l'éditeur à sa valeur neutre (après l'abandon d'une ligne).</summary>
        public abstract void Defaut();
    }

    /// <summary>
    /// Changement du vendeur d'une ligne du détail (Alt+V) : le code du vendeur tapé est cherché parmi les vendeurs actifs ;
    /// Donnee = { code, nom, prénom, no_vendeur } (ce que montre la colonne Vendeur ; l'index 3 est le numéro du vendeur choisi).
    /// </summary>
    public class EditBoxVendeur : EditBoxVte
    {
        public EditBoxVendeur()
        {
            _Donnee = new object[] { "", "", "", 0L };
        }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                object[] v = value as object[];
                if (v == null || v.Length < 4)
                    v = new object[] { Convert.ToString(value, CultureInfo.CurrentCulture) ?? "", "", "", 0L };
                _Donnee = v;
                _Edit.Text = Convert.ToString(v[0], CultureInfo.CurrentCulture);
            }
        }

        public override bool OnValidating()
        {
            string saisie = _Edit.Text.Trim();
            if (saisie.ToUpper() == OVentesNF525.Abandon)
            {
                _Donnee = new object[] { saisie, OVentesNF525.Abandon, "", 0L };
                return true;
            }
            int code;
            if (!int.TryParse(saisie, NumberStyles.Integer, CultureInfo.InvariantCulture, out code) || SGBDM.ListeConnexions == null)
                return false;
            object[] trouve = null;
            SQLDirectReader lecteur = new SQLDirectReader(SGBDM.ListeConnexions, string.Format(CultureInfo.InvariantCulture,
                "SELECT code_vendeur, nom, prenom, no_vendeur FROM vendeur WHERE code_vendeur = {0} AND quarantaine = 0 ORDER BY no_vendeur LIMIT 1", code));
            lecteur.DatasTraitment += (r, resultat) =>
            {
                while (resultat.DataReader.Read())
                    trouve = new object[] { resultat.DataReader.GetInt32(0), resultat.DataReader.GetString(1) ?? "", resultat.DataReader.GetString(2) ?? "", resultat.DataReader.GetInt64(3) };
            };
            lecteur.Execute(new TemplateObjet.ProgressTraitment(logger.ULog.AppLog, LoadPack.Translate("Recherche du vendeur")));
            if (trouve == null)
                return false;
            _Donnee = trouve;
            return true;
        }

        public override void Defaut()
        {
            Donnee = new object[] { "", "", "", 0L };
        }
    }
}
