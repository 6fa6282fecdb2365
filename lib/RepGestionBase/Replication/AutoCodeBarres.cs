using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LoadResources;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Code barres calculé à l'insertion d'un code (009 : option « _auto_ » de l'importation des modèles) : le modèle donne les
    /// chiffres fixes et, par des « _ », la place du compteur ; « &lt;key&gt; » à la fin y ajoute la clé EAN. Par exemple
    /// « 200_________&lt;key&gt; » donne 2000000000015, 2000000000022… : le compteur suivant le plus grand des codes existants de même
    /// forme et de l'un des genres donnés. SQL (dans la transaction) : SELECT pg_advisory_xact_lock(hashtext('AutoCodeBarres:modèle')),
    /// SELECT code FROM code WHERE code LIKE 'forme' AND type IN(genres) ; la valeur s'écrit comme un littéral.
    /// </summary>
    public class AutoCodeBarres : AutoCalCul
    {
        public const string Cle = "<key>";
        public readonly string Modele;
        public readonly TTypeDeCode[] Types;

        public AutoCodeBarres(string Modele, TTypeDeCode[] Types) : base("code")
        {
            this.Modele = Modele ?? "";
            this.Types = Types == null || Types.Length == 0 ? new[] { TTypeDeCode.PointVente } : Types;
        }

        public override string ExpressionSQL(Replicateur Replicateur, string Table, Fields Fields)
        {
            bool AvecCle = Modele.EndsWith(Cle, StringComparison.Ordinal);
            string Corps = AvecCle ? Modele.Substring(0, Modele.Length - Cle.Length) : Modele;
            int Largeur = Corps.Count(c => c == '_');
            if (Largeur == 0)
                throw new logger.UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le modèle de code barres {0} n'a pas de place (_) pour le compteur", Modele));
            Replicateur.Verrouiller("AutoCodeBarres:" + Modele);
            string Forme = StringSQL.AddSlash(Corps.Replace("%", "\\%")) + (AvecCle ? "_" : "");
            long Dernier = 0;
            Replicateur.Lire(string.Format(CultureInfo.InvariantCulture, "SELECT code FROM code WHERE code LIKE '{0}' AND type IN({1})",
                Forme, string.Join(",", Types.Select(t => ((int)t).ToString(CultureInfo.InvariantCulture)))), Ligne =>
            {
                string Code = Ligne.GetString(0);
                StringBuilder Compteur = new StringBuilder();
                for (int i = 0; i < Corps.Length && i < Code.Length; i++)
                    if (Corps[i] == '_') Compteur.Append(Code[i]);
                long Valeur;
                if (long.TryParse(Compteur.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out Valeur) && Valeur > Dernier) Dernier = Valeur;
            });
            string Chiffres = (Dernier + 1).ToString(CultureInfo.InvariantCulture);
            if (Chiffres.Length > Largeur)
                throw new logger.UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le modèle de code barres {0} n'a plus de code libre", Modele));
            Chiffres = Chiffres.PadLeft(Largeur, '0');
            StringBuilder Resultat = new StringBuilder();
            int j = 0;
            foreach (char c in Corps) Resultat.Append(c == '_' ? Chiffres[j++] : c);
            string Nouveau = Resultat.ToString();
            if (AvecCle) Nouveau += TemplateObjet.API.Ean13.CalCulKey(Nouveau).ToString(CultureInfo.InvariantCulture);
            return "'" + StringSQL.AddSlash(Nouveau) + "'";
        }
    }
}
