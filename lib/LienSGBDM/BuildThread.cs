using System.Collections.Generic;
using System.Globalization;
using RepGestionBase;

namespace LienSGBDM
{
    /// <summary>Petites lectures faites dans le travail d'un écran.</summary>
    public static class BuildThread
    {
        /// <summary>La première colonne de chaque ligne de la requête, en texte (les NULL sont sautés), dans l'ordre des lignes.</summary>
        public static List<string> ListString(ContexteMetier Contexte, string Requete)
        {
            List<string> liste = new List<string>();
            Contexte.SQLReader(Requete, Ligne =>
            {
                if (!Ligne.DataReader.IsDBNull(0))
                    liste.Add(System.Convert.ToString(Ligne.DataReader.GetValue(0), CultureInfo.InvariantCulture));
            });
            return liste;
        }
    }
}
