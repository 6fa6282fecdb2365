using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace RepCommon
{
    /// <summary>
    /// Le verrou de quarantaine d'une ligne (colonne quarantaine), sous le nom des requêtes des comptes et des bons clients :
    /// Deverrouiller (1) est une ligne retirée (mêmes valeurs que TypeQuarantaine : Verrouiller = Actif, Deverrouiller = Quarantaine).
    /// </summary>
    public enum Quarantaine
    {
        Verrouiller = TypeQuarantaine.Actif,
        Deverrouiller = TypeQuarantaine.Quarantaine,
    }

    public static partial class ProcedureFormatage
    {
        /// <summary>Le nom d'un membre (client) : NOM Prénom (Reader : nom, prénom).</summary>
        public static string PMembre(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length == 0) return "";
            string nom = Reader[0] == null ? "" : System.Convert.ToString(Reader[0], System.Globalization.CultureInfo.CurrentCulture);
            string prenom = Reader.Length > 1 && Reader[1] != null ? System.Convert.ToString(Reader[1], System.Globalization.CultureInfo.CurrentCulture) : "";
            if (Reader[0] is System.DBNull) nom = "";
            if (Reader.Length > 1 && Reader[1] is System.DBNull) prenom = "";
            return FormatString.SansChaineVide((nom ?? "").Trim().ToUpper(), FormatString.StylePrenom(prenom ?? ""));
        }
    }
}

namespace RepCommon
{
    public static partial class FormatDate
    {
        /// <summary>
        /// La date saisie par un caissier : jj/mm/aaaa, jj/mm/aa, jj/mm (année en cours), jjmmaaaa ou jjmmaa, séparateurs / . - ou espace ;
        /// FormatException si le texte n'est pas une date.
        /// </summary>
        public static System.DateTime GetDate(string Texte)
        {
            string t = (Texte ?? "").Trim();
            if (t.Length == 0) throw new System.FormatException("Date vide");
            string[] parties = t.Split(new[] { '/', '.', '-', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            int jour, mois, annee = System.DateTime.Today.Year;
            if (parties.Length == 1)
            {
                string c = parties[0];
                if (!TemplateObjet.API.Ean13.Numeric(c) || (c.Length != 4 && c.Length != 6 && c.Length != 8)) throw new System.FormatException("Date invalide : " + t);
                jour = int.Parse(c.Substring(0, 2), System.Globalization.CultureInfo.InvariantCulture);
                mois = int.Parse(c.Substring(2, 2), System.Globalization.CultureInfo.InvariantCulture);
                if (c.Length > 4) annee = int.Parse(c.Substring(4), System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (parties.Length == 2 || parties.Length == 3)
            {
                foreach (string p in parties)
                    if (!TemplateObjet.API.Ean13.Numeric(p) || p[0] == '-' || p[0] == '+') throw new System.FormatException("Date invalide : " + t);
                jour = int.Parse(parties[0], System.Globalization.CultureInfo.InvariantCulture);
                mois = int.Parse(parties[1], System.Globalization.CultureInfo.InvariantCulture);
                if (parties.Length == 3) annee = int.Parse(parties[2], System.Globalization.CultureInfo.InvariantCulture);
            }
            else throw new System.FormatException("Date invalide : " + t);
            if (annee < 100) annee += 2000;
            if (annee < 1 || annee > 9999 || mois < 1 || mois > 12 || jour < 1 || jour > System.DateTime.DaysInMonth(annee, mois))
                throw new System.FormatException("Date invalide : " + t);
            return new System.DateTime(annee, mois, jour);
        }

        /// <summary>L'âge en années révolues à aujourd'hui d'une personne née le jour/mois/année donnés ; 0 si la date est inconnue ou invalide.</summary>
        public static int CalculAge(int Jour, int Mois, int Annee)
        {
            return CalculAge(Jour, Mois, Annee, System.DateTime.Today);
        }

        /// <summary>L'âge en années révolues à la date A ; 0 si la date de naissance est inconnue, invalide ou à venir.</summary>
        public static int CalculAge(int Jour, int Mois, int Annee, System.DateTime A)
        {
            if (Annee <= 0 || Annee > 9999 || Mois < 1 || Mois > 12 || Jour < 1 || Jour > System.DateTime.DaysInMonth(Annee, Mois)) return 0;
            System.DateTime naissance = new System.DateTime(Annee, Mois, Jour);
            if (naissance > A) return 0;
            int age = A.Year - naissance.Year;
            if (A.Month < naissance.Month || (A.Month == naissance.Month && A.Day < naissance.Day)) age--;
            return age;
        }
    }
}

namespace RepCommon
{
    public static partial class StringSQL
    {
        /// <summary>
        /// Le nom du jour de la semaine (culture courante, majuscule au début) d'un numéro de jour PostgreSQL date_part('dow') :
        /// 0 = dimanche … 6 = samedi (7 est aussi dimanche).
        /// </summary>
        public static string Jour(int dow)
        {
            int j = ((dow % 7) + 7) % 7;
            return FormatString.UcFirst(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((System.DayOfWeek)j));
        }
    }
}
