using System.Collections.Generic;
using System.ComponentModel;
using RepCommon;

namespace LienSGBDM.UIs
{
    /// <summary>
    /// La description d'une table de la base pour les contrôles d'un écran (Table) : ses champs, leur type et leur longueur, lus
    /// dans le schéma de la base ouverte (ListeTable.TableRefGeneral).
    /// </summary>
    public class FileSchema : Component
    {
        string _Table = "";

        public FileSchema() { }

        public FileSchema(IContainer Conteneur)
        {
            if (Conteneur != null) Conteneur.Add(this);
        }

        /// <summary>Le nom de la table.</summary>
        [DefaultValue("")]
        public string Table
        {
            get { return _Table; }
            set { _Table = value ?? ""; }
        }

        /// <summary>La description du champ de la table (null si la table ou le champ n'est pas dans le schéma lu).</summary>
        internal TClassChampStruct Champ(string Nom)
        {
            if (ListeTable.TableRefGeneral == null || string.IsNullOrEmpty(Nom)) return null;
            Dictionary<string, TClassChampStruct> champs = ListeTable.TableRefGeneral.CloneChamp(_Table);
            foreach (KeyValuePair<string, TClassChampStruct> champ in champs)
                if (string.Equals(champ.Key, Nom, System.StringComparison.OrdinalIgnoreCase)) return champ.Value;
            return null;
        }
    }
}
