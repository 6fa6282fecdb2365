using System;
using System.Globalization;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace RepCommon
{
    /// <summary>
    /// Mise en forme du texte d'une colonne de liste (BColumnHeader.FormatChamp) : casse des textes, ou format des nombres.
    /// Plusieurs noms désignent la même mise en forme (les écrans les emploient tous).
    /// </summary>
    public enum ColumnCasing
    {
        /// <summary>Le texte tel qu'il est lu.</summary>
        RIEN = 0,
        /// <summary>Tel quel ; un nombre selon ses décimales, une date courte (avec l'heure si elle en a une).</summary>
        Standard = 1,
        Normal = Standard,
        /// <summary>Tout en majuscules.</summary>
        MAJUSCULES = 2,
        UPPER = MAJUSCULES,
        Upper = MAJUSCULES,
        MAJ_All = MAJUSCULES,
        /// <summary>Chaque mot avec une majuscule (FormatString.StylePrenom).</summary>
        MAJUSCULES_et_minuscules = 3,
        /// <summary>La première lettre en majuscule, le reste tel quel.</summary>
        MAJ_First_Letter = 4,
        /// <summary>Tout en minuscules.</summary>
        ccLower = 5,
        /// <summary>La première lettre en minuscule.</summary>
        FIRST_LOWERCASE = 6,
        /// <summary>La mise en forme est faite par la procédure de la colonne (procStyle) ; sans elle, tel quel.</summary>
        Custom = 7,
        /// <summary>Nombre entier avec séparateur des milliers.</summary>
        Number = 8,
        /// <summary>Nombre avec deux décimales au plus (indices, quantités moyennes).</summary>
        Integer = 9,
        /// <summary>Pourcentage (0,25 : 25,00 %).</summary>
        Percent = 10,
        /// <summary>Montant avec le symbole de la monnaie de l'utilisateur et ses décimales (Comportement.TailleDecimal).</summary>
        Currency_WithDefaultCurrency = 11,
    }

    /// <summary>Application d'une ColumnCasing à une valeur.</summary>
    public static class ColumnCasings
    {
        /// <summary>Le texte de Valeur mis en forme selon Casing ; TailleDecimal : décimales des montants.</summary>
        public static string Appliquer(ColumnCasing Casing, object Valeur, int TailleDecimal)
        {
            if (Valeur == null || Valeur is DBNull) return "";
            CultureInfo culture = CultureInfo.CurrentCulture;
            switch (Casing)
            {
                case ColumnCasing.Number:
                    if (EstNombre(Valeur)) return Convert.ToDecimal(Valeur).ToString("N0", culture);
                    break;
                case ColumnCasing.Integer:
                    if (EstNombre(Valeur)) return Convert.ToDecimal(Valeur).ToString("#,##0.##", culture);
                    break;
                case ColumnCasing.Percent:
                    if (EstNombre(Valeur)) return Convert.ToDecimal(Valeur).ToString("P", culture);
                    break;
                case ColumnCasing.Currency_WithDefaultCurrency:
                    if (EstNombre(Valeur))
                    {
                        NumberFormatInfo nfi = (NumberFormatInfo)culture.NumberFormat.Clone();
                        nfi.CurrencyDecimalDigits = Math.Max(0, TailleDecimal);
                        return Convert.ToDecimal(Valeur).ToString("C", nfi);
                    }
                    break;
            }
            string texte;
            if (Valeur is DateTime)
            {
                DateTime d = (DateTime)Valeur;
                texte = d.TimeOfDay == TimeSpan.Zero ? d.ToString("d", culture) : d.ToString("g", culture);
            }
            else if (Valeur is decimal || Valeur is double || Valeur is float)
                texte = Convert.ToDecimal(Valeur).ToString("#,##0.########", culture);
            else if (Valeur is bool)
                texte = (bool)Valeur ? LoadResources.LoadPack.Translate("Oui") : LoadResources.LoadPack.Translate("Non");
            else
                texte = Convert.ToString(Valeur, culture);
            return Casse(Casing, texte);
        }

        /// <summary>La casse seule appliquée à un texte.</summary>
        public static string Casse(ColumnCasing Casing, string Texte)
        {
            if (string.IsNullOrEmpty(Texte)) return Texte ?? "";
            switch (Casing)
            {
                case ColumnCasing.MAJUSCULES: return Texte.ToUpper();
                case ColumnCasing.ccLower: return Texte.ToLower();
                case ColumnCasing.MAJUSCULES_et_minuscules: return FormatString.StylePrenom(Texte);
                case ColumnCasing.MAJ_First_Letter: return char.ToUpper(Texte[0]) + Texte.Substring(1);
                case ColumnCasing.FIRST_LOWERCASE: return char.ToLower(Texte[0]) + Texte.Substring(1);
                default: return Texte;
            }
        }

        static bool EstNombre(object v)
        {
            return v is decimal || v is double || v is float || v is int || v is long || v is short || v is byte || v is uint || v is ulong;
        }
    }

    public static partial class ProcedureFormatage
    {
        /// <summary>Procédure d'affichage d'une colonne : les paramètres de l'utilisateur, la transformation, les valeurs lues.</summary>
        public delegate string PTransform(IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader);

        /// <summary>
        /// Un montant avec le symbole de sa monnaie ; Reader : montant, symbole (facultatif : sans lui, le symbole de la culture).
        /// Les décimales sont celles de l'utilisateur (Comportement.TailleDecimal), davantage si le montant en a.
        /// </summary>
        public static string PPrix(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length == 0 || Reader[0] == null || Reader[0] is DBNull) return "";
            decimal montant;
            try { montant = Convert.ToDecimal(Reader[0], CultureInfo.CurrentCulture); }
            catch (FormatException) { return Texte(Reader[0]); }
            int decimales = UserParams == null || UserParams.Comportement == null ? 2 : UserParams.Comportement.TailleDecimal;
            decimal puissance = (decimal)Math.Pow(10, Math.Max(0, decimales));
            if (montant * puissance != Math.Truncate(montant * puissance)) decimales = 4;
            NumberFormatInfo nfi = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            nfi.CurrencyDecimalDigits = Math.Max(0, decimales);
            if (Reader.Length > 1 && Reader[1] != null && !(Reader[1] is DBNull))
                nfi.CurrencySymbol = Texte(Reader[1]);
            return montant.ToString("C", nfi);
        }

        /// <summary>Un rayon : Reader = code_rfs, libelle ; "code - Libellé".</summary>
        public static string PRayon(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            return CodeLibelle(Reader);
        }

        /// <summary>Une famille : Reader = code_rfs, libelle.</summary>
        public static string PFamille(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            return CodeLibelle(Reader);
        }

        /// <summary>Une sous-famille : Reader = code_rfs, libelle.</summary>
        public static string PSousFamille(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            return CodeLibelle(Reader);
        }

        /// <summary>Une marque : Reader = libelle.</summary>
        public static string PMarque(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length == 0) return "";
            return FormatString.StylePrenom(Texte(Reader[0]));
        }

        /// <summary>Un vendeur : Reader = code_vendeur, nom, prenom (NomVendeur).</summary>
        public static string PVendeur(IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length == 0) return "";
            return NomVendeur(UserParams, IDonneeTransform,
                Texte(Reader[0]), Reader.Length > 1 ? Texte(Reader[1]) : "", Reader.Length > 2 ? Texte(Reader[2]) : "");
        }

        /// <summary>Le nom d'un vendeur selon le format de l'utilisateur (Comportement.TypeVendeur) : code, Prénom NOM.</summary>
        public static string NomVendeur(IParamsValues UserParams, IDonneeTransform IDonneeTransform, string Code, string Nom, string Prenom)
        {
            string nom = FormatString.SansChaineVide(FormatString.StylePrenom(Prenom ?? ""), (Nom ?? "").Trim().ToUpper());
            return FormatString.SansChaineVide((Code ?? "").Trim(), nom);
        }

        static string CodeLibelle(object[] Reader)
        {
            if (Reader == null || Reader.Length == 0) return "";
            string code = Texte(Reader[0]);
            string libelle = Reader.Length > 1 ? FormatString.StylePrenom(Texte(Reader[1])) : "";
            if (code.Length == 0) return libelle;
            if (libelle.Length == 0) return code;
            return code + " - " + libelle;
        }
    }

    /// <summary>
    /// Le choix d'une période, d'un magasin et d'une plage de caisses pour les statistiques de vente (BlockDePassage) :
    /// les journées de vente (entvte) retenues sont celles du magasin, entre les deux dates, des caisses CaisseDeb à CaisseFin.
    /// </summary>
    public class ParameCaisse
    {
        /// <summary>Le magasin (no_magasin) ; vide : tous.</summary>
        public string No_Magasin = "";
        public DateTime DateDeb = DateTime.Today;
        public DateTime DateFin = DateTime.Today;
        /// <summary>Première et dernière caisse (numéro de caisse, sans le magasin : % 100).</summary>
        public int CaisseDeb = 0;
        public int CaisseFin = 99;
    }
}
