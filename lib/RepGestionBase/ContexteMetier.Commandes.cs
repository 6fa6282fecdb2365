namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>
        /// La valeur coupée à la longueur de la colonne (table.champ) du schéma de la base : un texte trop long finit par
        /// Glyph (« … ») dans la longueur permise ; une colonne sans limite ou inconnue garde le texte entier.
        /// </summary>
        public string TruncField(string Value, string Table, string Champ, char Glyph)
        {
            if (Value == null) return null;
            int Taille = Pool.BaseSchema.TailleTextField(Table, Champ);
            if (Value.Length <= Taille) return Value;
            if (Taille <= 1) return Value.Substring(0, Taille);
            return Value.Substring(0, Taille - 1) + Glyph;
        }
    }
}
