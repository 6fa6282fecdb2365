using System;
using System.Collections.Generic;
using LoadResources;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace norteRo.StockMini
{
    /// <summary>
    /// Les priorités des fournisseurs pour les commandes de réapprovisionnement (ReapproArgs.PrioritesFournisseur) : quand une
    /// marque a plusieurs fournisseurs, la commande va au fournisseur actif de plus forte priorité (1 la plus forte, 0 aucune).
    /// Les priorités et l'état actif sont gardés avec les arguments de la tâche ; le nom et le franco sont relus dans la base.
    /// </summary>
    [Serializable]
    public class ManagePrioFourn
    {
        public List<Fournisseur> Fournisseurs = new List<Fournisseur>();

        /// <summary>
        /// Recharge tous les fournisseurs actifs de la base (table fournisseur, Condition : restriction SQL facultative sur
        /// l'alias f), en gardant la priorité et l'état actif déjà enregistrés de chacun ; la liste est triée par priorité.
        /// </summary>
        public void LoadAllFourns(ProgressTraitment Traitment, IParamsValues UserParams, string Condition, ISqlConnectionsPool SqlPool)
        {
            Dictionary<string, Fournisseur> Enregistres = new Dictionary<string, Fournisseur>();
            foreach (Fournisseur f in Fournisseurs)
                if (f.No_Fournisseur != null && !Enregistres.ContainsKey(f.No_Fournisseur))
                    Enregistres.Add(f.No_Fournisseur, f);

            string Requete = "SELECT f.no_fournisseur, f.nom, f.franco FROM fournisseur AS f WHERE f.quarantaine = 0";
            if (!string.IsNullOrEmpty(Condition))
                Requete += " AND (" + Condition + ")";

            List<Fournisseur> Charges = new List<Fournisseur>();
            SQLDirectReader Reader = new SQLDirectReader(SqlPool, Requete);
            Reader.DatasTraitment += delegate (SQLDirectReader Lecteur, SQLReaderResult Data)
            {
                while (Data.DataReader.Read())
                {
                    Lecteur.CancelCheck();
                    string No = Data.DataReader.GetString(0);
                    Fournisseur Enregistre;
                    if (Enregistres.TryGetValue(No, out Enregistre))
                        Charges.Add(new Fournisseur(No, Data.DataReader.GetString(1), Enregistre.No_PrioFourn ?? "", Enregistre.Priorite, Enregistre.Actif, Data.DataReader.GetDecimal(2)));
                    else
                        Charges.Add(new Fournisseur(No, Data.DataReader.GetString(1), "", 0, true, Data.DataReader.GetDecimal(2)));
                }
            };
            Reader.Execute(Traitment);

            Charges.Sort(Fournisseur.SortByPriorite);
            Fournisseurs = Charges;
            Traitment.Logs.Debug(LoadPack.StringFormat("{0} fournisseur(s) chargé(s) pour le réapprovisionnement", Charges.Count));
        }

        /// <summary>Le fournisseur de plus forte priorité parmi ceux dont on donne les numéros (le premier d'entre eux s'il n'est pas connu).</summary>
        public Fournisseur GetHighestPrio(List<string> No_Fournisseurs)
        {
            List<Fournisseur> Candidats = Fournisseurs.FindAll(f => No_Fournisseurs.Contains(f.No_Fournisseur));
            if (Candidats.Count == 0)
                return new Fournisseur(No_Fournisseurs[0], 0m);
            Candidats.Sort(Fournisseur.SortByPriorite);
            return Candidats[0];
        }
    }
}
