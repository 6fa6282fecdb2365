using System;

namespace TemplateObjet.API
{
    /// <summary>
    /// Codes EAN 13 (et EAN 8) : chiffres et clé de contrôle. (Écrit pour 011 dans RepCommon, déplacé ici : les appelants de la
    /// première version — 011 OVentesNF525, 009 TemplateObjet.API.Ean13.CalculEan — le voient par TemplateObjet.API.)
    /// </summary>
    public static class Ean13
    {
        /// <summary>Vrai si le texte n'a que des chiffres (et au moins un).</summary>
        public static bool Numeric(string Code)
        {
            if (string.IsNullOrEmpty(Code)) return false;
            foreach (char c in Code)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>La clé (dernier chiffre) d'un code sans sa clé : pondération 3 / 1 depuis la droite.</summary>
        public static int CalCulKey(string CodeSansCle)
        {
            if (!Numeric(CodeSansCle)) throw new ArgumentException(LoadResources.LoadPack.StringFormat("Le code {0} n'est pas numérique", CodeSansCle));
            int Somme = 0;
            for (int i = 0; i < CodeSansCle.Length; i++)
            {
                int Chiffre = CodeSansCle[CodeSansCle.Length - 1 - i] - '0';
                Somme += i % 2 == 0 ? Chiffre * 3 : Chiffre;
            }
            return (10 - Somme % 10) % 10;
        }

        /// <summary>Vrai si le code numérique (8 ou 13 chiffres, ou tout code d'au moins 2 chiffres) porte la bonne clé.</summary>
        public static bool VerificationKey(string Code)
        {
            if (!Numeric(Code) || Code.Length < 2) return false;
            return CalCulKey(Code.Substring(0, Code.Length - 1)) == Code[Code.Length - 1] - '0';
        }

        /// <summary>
        /// Le code suivi de sa clé (les étiquettes de bons lues par douchette portent la clé : 009 compare le tag d'un bon, saisi sans
        /// clé dans le fichier, à celui lu sur l'étiquette). Un code vide ou non numérique est rendu tel quel.
        /// </summary>
        public static string CalculEan(string CodeSansCle)
        {
            if (!Numeric(CodeSansCle)) return CodeSansCle ?? "";
            return CodeSansCle + CalCulKey(CodeSansCle).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
