using System;
using System.Data;
using System.Globalization;
using System.Text;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace RepCommon
{
    /// <summary>
    /// Procédures d'affichage des colonnes des listes : chacune reçoit les paramètres de l'utilisateur (ses formats
    /// d'affichage), la transformation de la colonne, et les valeurs lues pour la colonne.
    /// </summary>
    public static partial class ProcedureFormatage
    {
        /// <summary>Nombre de champs SQL qui décrivent un magasin pour PMagasin (code_magasin, nom, ville, t_nomsociete).</summary>
        public const int NbSqlField_Magasin = 4;

        static readonly string[] ChampsMagasin = { "code_magasin", "nom", "ville", "t_nomsociete" };

        /// <summary>Les champs SQL d'un magasin, pour chaque alias de la table magasin, dans l'ordre qu'attend PMagasin.</summary>
        public static string ChampSqlMagasin(string[] Alias)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string alias in Alias)
                foreach (string champ in ChampsMagasin)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    if (!string.IsNullOrEmpty(alias)) sb.Append(alias).Append('.');
                    sb.Append(champ);
                }
            return sb.ToString();
        }

        /// <summary>Les Nb valeurs de la ligne lue à partir de la colonne Debut.</summary>
        public static object[] ExtractObjects(IDataRecord Reader, int Debut, int Nb)
        {
            object[] valeurs = new object[Nb];
            for (int i = 0; i < Nb; i++)
                valeurs[i] = Reader.GetValue(Debut + i);
            return valeurs;
        }

        static string Texte(object valeur)
        {
            return valeur == null || valeur is DBNull ? "" : Convert.ToString(valeur, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Le nom d'un magasin selon le format choisi par l'utilisateur (Comportement.TypeMagasin) ; Reader : code_magasin, nom,
        /// ville, t_nomsociete (ChampSqlMagasin). Sans nom, le code et la ville.
        /// </summary>
        public static string PMagasin(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length == 0) return "";
            string code = Texte(Reader[0]);
            string nom = Reader.Length > 1 ? Texte(Reader[1]) : "";
            string ville = Reader.Length > 2 ? Texte(Reader[2]) : "";
            if (nom.Length == 0)
                return FormatString.SansChaineVide(code, FormatString.StylePrenom(ville));
            Formats.TypeMagasin format = UserParams == null || UserParams.LocalComportement == null
                ? Formats.TypeMagasin.Libelle : (Formats.TypeMagasin)UserParams.LocalComportement.TypeMagasin;
            switch (format)
            {
                case Formats.TypeMagasin.CodeLibelle:
                    return FormatString.SansChaineVide(code, FormatString.StylePrenom(nom));
                default:
                    return FormatString.StylePrenom(nom);
            }
        }

        /// <summary>
        /// Le code d'un bon (code_ent, code_ligne : compteur dans les bits 14 et plus, nœud de la base dans les bits 0 à 13)
        /// tel qu'on le montre : "NUR-000000". Reader[0] : le code.
        /// </summary>
        public static string PCode(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length == 0) return "";
            string texte = Texte(Reader[0]);
            long code;
            if (!long.TryParse(texte, NumberStyles.Integer, CultureInfo.InvariantCulture, out code)) return texte;
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:000000}", code & 16383, code >> 14);
        }
    }
}
