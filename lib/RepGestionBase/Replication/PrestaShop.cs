using System.Collections.Generic;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Écriture de la publication d'une déclinaison sur un site (si_critmod : publiée, libellé, résumé, nouveauté…), que l'utilisateur
    /// peut faire sans le droit de modifier l'article (TypeInsWrite.WithLimitedRigths) : seule la ligne de publication est écrite.
    /// Une ligne déjà écrite (champ no_&lt;table&gt; avec sa valeur) est mise à jour par son numéro ; une ligne nouvelle est insérée, ou
    /// met à jour la ligne qui a déjà les mêmes valeurs uniques (même site, même déclinaison) si une autre session l'a créée entre-temps.
    /// </summary>
    public class InstPublishCritmod : InstInsertToUpdateMagic
    {
        public InstPublishCritmod(string Table, IEnumerable<Field> Fields) : base(Table, Fields) { }

        public override void Executer(Replicateur Replicateur)
        {
            Field No = Fields.ReturnObject(NomNo_Interne);
            if (No != null && !(No is MagicField) && !string.IsNullOrEmpty(No.Value) && No.Value != Field.Nil)
            {
                List<Field> Valeurs = Fields.Where(f => f != null && f.Name != NomNo_Interne).ToList();
                if (Valeurs.Count > 0)
                    Modifier(Replicateur, string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", Table, Affectations(Replicateur, Valeurs), NomNo_Interne, No.ValeurSQL(Replicateur)));
                return;
            }
            base.Executer(Replicateur);
        }
    }
}
