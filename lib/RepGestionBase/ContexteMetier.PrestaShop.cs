using System.Collections.Generic;
using System.IO;
using RepCommon.Constantes;
using RepGestionBase.Replication;

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>La première colonne de chaque ligne de la requête, en texte (null pour NULL).</summary>
        public List<string> SqlQueryListString(string Query)
        {
            List<string> Resultat = new List<string>();
            SQLReader(Query, Ligne => Resultat.Add(Ligne.DataReader.IsDBNull(0) ? null : System.Convert.ToString(Ligne.DataReader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)));
            return Resultat;
        }

        /// <summary>Le chemin d'un fichier temporaire nouveau (vide), que l'appelant remplit et efface.</summary>
        public string GetTempFilename()
        {
            return Path.GetTempFileName();
        }

        public NoReturns SendToReplicateur(Instruction Instruction, RepPriorities RepPriorities, JobTypes JobTypes, string[] No_Magasins, bool Differee)
        {
            return SendToReplicateur(new Instructions { Instruction }, RepPriorities, JobTypes, No_Magasins, Differee);
        }
    }
}
