namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        /// <summary>Le texte coupé à Longueur caractères au plus (null donne "").</summary>
        public static string Trunc(this string texte, int Longueur)
        {
            if (texte == null) return "";
            return texte.Length <= Longueur ? texte : texte.Substring(0, Longueur < 0 ? 0 : Longueur);
        }

        /// <summary>Le texte coupé à Longueur caractères au plus, le dernier remplacé par Glyphe (« … ») quand il est coupé.</summary>
        public static string Trunc(this string texte, int Longueur, char Glyphe)
        {
            if (texte == null) return "";
            if (texte.Length <= Longueur) return texte;
            if (Longueur <= 0) return "";
            return texte.Substring(0, Longueur - 1) + Glyphe;
        }
    }
}
