using System.Collections.Generic;

namespace IOLicence
{
    /// <summary>Les droits d'un utilisateur : tous (administrateur), aucun, ou une liste.</summary>
    public class Rights
    {
        /// <summary>Les bits des droits génériques combinables.</summary>
        const int DroitsGeneriques = 0x7FFF0000;

        readonly bool _Tous;
        readonly HashSet<CSTRights> _Droits = new HashSet<CSTRights>();

        /// <param name="tous">vrai : tous les droits ; faux : aucun.</param>
        public Rights(bool tous)
        {
            _Tous = tous;
        }

        public Rights(params CSTRights[] droits)
        {
            foreach (CSTRights droit in droits)
                _Droits.Add(droit);
        }

        /// <summary>Vrai si l'utilisateur a chacun des droits ; une combinaison de droits génériques les demande tous.</summary>
        public bool ContainsAll(params CSTRights[] droits)
        {
            if (_Tous) return true;
            foreach (CSTRights droit in droits)
            {
                if (droit == CSTRights.None || _Droits.Contains(droit)) continue;
                int valeur = (int)droit;
                if ((valeur & ~DroitsGeneriques) != 0 || valeur == 0) return false;
                for (int bit = 16; bit < 31; bit++)
                    if ((valeur & (1 << bit)) != 0 && !_Droits.Contains((CSTRights)(1 << bit))) return false;
            }
            return true;
        }
    }
}
