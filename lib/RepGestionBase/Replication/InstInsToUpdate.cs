using System.Collections.Generic;
using System.Linq;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Insertion, ou mise à jour de l'enregistrement qui existe déjà : l'enregistrement existant est celui qui a les mêmes valeurs
    /// dans les colonnes d'une clé de la table (clé primaire, contrainte ou index UNIQUE) dont les champs donnent toutes les colonnes.
    /// SQL : SELECT 1 FROM table WHERE clé = valeurs LIMIT 1 ; trouvé : UPDATE table SET autres champs WHERE clé = valeurs ;
    /// sinon INSERT (comme InsInsertMagic). Exemples : params_base (clé params_key : un compteur écrit à chaque fois),
    /// filecontrol (md5, size, type : un fichier contrôlé n'est enregistré qu'une fois).
    /// </summary>
    public class InstInsToUpdate : InsInsertMagic
    {
        public InstInsToUpdate(string Table, params Field[] Fields) : base(Table, (IEnumerable<Field>)Fields) { }

        public InstInsToUpdate(string Table, IEnumerable<Field> Fields) : base(Table, Fields) { }

        public override void Executer(Replicateur Replicateur)
        {
            List<Field> Cles = Cle(Replicateur);
            if (Cles != null)
            {
                string Where = string.Join(" AND ", Cles.Select(f => f.Name + " = " + f.ValeurSQL(Replicateur)));
                if (Replicateur.Scalar(string.Format("SELECT 1 FROM {0} WHERE {1} LIMIT 1", Table, Where)) != null)
                {
                    List<Field> Valeurs = Fields.Where(f => f != null && f.Name != NomNo_Interne && !Cles.Contains(f)).ToList();
                    if (Valeurs.Count > 0) Modifier(Replicateur, string.Format("UPDATE {0} SET {1} WHERE {2}", Table, Affectations(Replicateur, Valeurs), Where));
                    return;
                }
            }
            base.Executer(Replicateur);
        }

        /// <summary>Les champs de la première clé (primaire d'abord, puis les index uniques sans condition ni expression) dont tous les champs ont une valeur fixe ; null s'il n'y en a pas.</summary>
        List<Field> Cle(Replicateur Replicateur)
        {
            Dictionary<string, List<string>> Contraintes = new Dictionary<string, List<string>>();
            List<string> Ordre = new List<string>();
            Replicateur.Lire(string.Format("SELECT i.indexrelid::regclass::text, a.attname FROM pg_index i JOIN pg_class t ON t.oid = i.indrelid " +
                "JOIN pg_namespace n ON n.oid = t.relnamespace CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, ordre) " +
                "JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = k.attnum WHERE i.indisunique AND i.indpred IS NULL " +
                "AND NOT (0 = ANY (i.indkey::int2[])) AND t.relname = '{0}' AND n.nspname = current_schema() ORDER BY NOT i.indisprimary, 1, k.ordre",
                StringSQL.AddSlash(Table)), Ligne =>
            {
                string Nom = Ligne.GetString(0);
                if (!Contraintes.ContainsKey(Nom)) { Contraintes[Nom] = new List<string>(); Ordre.Add(Nom); }
                Contraintes[Nom].Add(Ligne.GetString(1));
            });
            foreach (string Nom in Ordre)
            {
                List<Field> Champs = new List<Field>();
                foreach (string Colonne in Contraintes[Nom])
                {
                    Field F = Fields.LastOrDefault(f => f != null && f.Name == Colonne && !(f is UField) && !(f is MagicField) && !(f is AutoCalCul));
                    if (F == null) { Champs = null; break; }
                    Champs.Add(F);
                }
                if (Champs != null && Champs.Count > 0) return Champs;
            }
            return null;
        }
    }
}
