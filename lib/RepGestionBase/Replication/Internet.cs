using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Numéro d'un document numéroté par type et par année (une commande client : son code imprimable est type, année, NUR,
    /// compteur — CommandeClient.FormatNoCde). AutoNumFacture("code_ent", "typecommande", "date_cde") donne au nouvel
    /// enregistrement le compteur suivant parmi ceux de la table de même type, de la même année de date et créés sur ce nœud :
    /// (compteur &lt;&lt; 14) | NUR. SQL : SELECT pg_advisory_xact_lock(hashtext('AutoNumFacture:table.champ:type,année')), puis dans l'INSERT
    /// champ = (((COALESCE((SELECT MAX(champ &gt;&gt; 14) FROM table WHERE (champ &amp; 16383) = NUR AND type IS NOT DISTINCT FROM t
    /// AND EXTRACT(YEAR FROM date) = EXTRACT(YEAR FROM d)), 0) + 1) &lt;&lt; 14) | NUR).
    /// </summary>
    public class AutoNumFacture : AutoCalCul
    {
        public readonly string ChampType;
        public readonly string ChampDate;

        public AutoNumFacture(string ChampAutoCalcul, string ChampType, string ChampDate) : base(ChampAutoCalcul)
        {
            this.ChampType = ChampType;
            this.ChampDate = ChampDate;
        }

        public override string ExpressionSQL(Replicateur Replicateur, string Table, Fields Fields)
        {
            Field Type = Fields.ReturnObject(ChampType);
            Field Date = Fields.ReturnObject(ChampDate);
            string ValeurType = Type == null || Type is AutoCalCul ? "NULL" : Type.ValeurSQL(Replicateur);
            string ValeurDate = Date == null || Date is AutoCalCul ? "now()" : "CAST(" + Date.ValeurSQL(Replicateur) + " AS timestamp)";
            string Annee = Convert.ToString(Replicateur.Scalar("SELECT EXTRACT(YEAR FROM " + ValeurDate + ")::int"), CultureInfo.InvariantCulture);
            Replicateur.Verrouiller("AutoNumFacture:" + Table + "." + ChampAutoCalcul + ":" + ValeurType + "," + Annee);
            return Compteur(Replicateur, Table, ChampAutoCalcul,
                string.Format("{0} IS NOT DISTINCT FROM {1} AND EXTRACT(YEAR FROM {2}) = {3}", ChampType, ValeurType, ChampDate, Annee));
        }
    }

    /// <summary>
    /// L'article (variante, magasin, taille) d'une ligne de document qui s'insère : il est créé s'il n'existe pas (sans prix, comme
    /// InstArticleSansPrix), et son numéro est donné au champ no_article de chaque instruction liée (Liens) qui s'exécute après lui
    /// (le détail d'une commande client garde ainsi l'article dont il réserve le stock).
    /// </summary>
    public class InstArticle : Instruction
    {
        readonly InstArticleSansPrix _Article;
        readonly MagicField _NoArticle = new MagicField("no_article");

        /// <summary>Les instructions (InstructionInsert.IdInsttruction) qui reçoivent le numéro de l'article.</summary>
        public readonly List<Instruction> Liens = new List<Instruction>();

        public InstArticle(string No_CritMod, string No_Magasin, string No_LibTaille) : base("article")
        {
            _Article = new InstArticleSansPrix(No_CritMod, No_Magasin, No_LibTaille);
            _Article.Fields.Add(_NoArticle);
        }

        public override void Executer(Replicateur Replicateur)
        {
            _Article.Executer(Replicateur);
            string No = _NoArticle.ValeurSQL(Replicateur);
            foreach (InstructionIU Lien in Liens.OfType<InstructionIU>())
            {
                Lien.Fields.RemoveAll(f => f != null && f.Name == "no_article");
                Lien.Fields.Add(new NumField("no_article", No));
            }
        }
    }
}
