using System;
using System.Collections;

namespace TemplateObjet
{
    /// <summary>Vide ou pas d'un objet quelconque (choix d'une liste, liste de numéros…).</summary>
    public static class ObjetVide
    {
        /// <summary>Vrai si l'objet est null, DBNull, une chaîne vide ou une collection (tableau, liste…) sans élément.</summary>
        public static bool IsNullOrEmpty(this object Objet)
        {
            if (Objet == null || Objet is DBNull) return true;
            string s = Objet as string;
            if (s != null) return s.Length == 0;
            ICollection c = Objet as ICollection;
            if (c != null) return c.Count == 0;
            IEnumerable e = Objet as IEnumerable;
            return e != null && !e.GetEnumerator().MoveNext();
        }
    }
}
