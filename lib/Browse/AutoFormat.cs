using System.Drawing;
using Listes;
using RepCommon;

namespace Browse
{
    /// <summary>
    /// Les formats prêts à poser sur une colonne (AutoFormat.ForceFormat) : chacun fixe les champs lus et la procédure
    /// d'affichage. Deux jeux de noms existent (Magasin… et fMagasin…), selon l'âge des écrans.
    /// </summary>
    public enum FormatHeaderType
    {
        /// <summary>Le magasin (alias de magasin) : code_magasin, nom, ville, t_nomsociete ; ProcedureFormatage.PMagasin.</summary>
        Magasin,
        /// <summary>Le code du débit (alias de ligvte) : n_debit, montré « caisse-numéro » ; ProcedureFormatage.PCode.</summary>
        Caisse,
        /// <summary>Un montant dans la monnaie du magasin (alias de magasin) : le champ de la colonne puis t_symbole ; PPrix.</summary>
        Reglement,
        /// <summary>Un montant dont la case porte la monnaie (montant, symbole ; alias de monnaies : symbole) ; PPrix.</summary>
        CURRENCYDANSCELL,
        /// <summary>Comme Reglement.</summary>
        fMagasin,
        /// <summary>La famille (alias de famille) : code_rfs, libelle ; PFamille.</summary>
        fFamille,
        /// <summary>Le rayon (alias de rayon) : code_rfs, libelle ; PRayon.</summary>
        fRayon,
        /// <summary>La sous-famille (alias de sous_famille) : code_rfs, libelle ; PSousFamille.</summary>
        fSousFamille,
        /// <summary>Le vendeur (alias de vendeur) : code_vendeur, nom, prenom ; PVendeur.</summary>
        fVendeur,
        /// <summary>La marque (alias de marque) : libelle ; PMarque.</summary>
        fMarque,
    }

    /// <summary>Pose un format prêt sur une colonne.</summary>
    public static class AutoFormat
    {
        /// <summary>Fixe les champs SQL (avec les alias de tables donnés) et la procédure d'affichage de la colonne.</summary>
        public static void ForceFormat(BColumnHeader Colonne, FormatHeaderType Type, params string[] Alias)
        {
            string a = Alias != null && Alias.Length > 0 && !string.IsNullOrEmpty(Alias[0]) ? Alias[0] + "." : "";
            BrowseColumnHeader bc = Colonne as BrowseColumnHeader;
            switch (Type)
            {
                case FormatHeaderType.Magasin:
                    Champs(bc, ProcedureFormatage.ChampSqlMagasin(Alias != null && Alias.Length > 0 ? Alias : new[] { "" }));
                    Colonne.procStyle = (p, t, r) => ProcedureFormatage.PMagasin(p, t, r);
                    break;
                case FormatHeaderType.Caisse:
                    Champs(bc, a + "n_debit");
                    Colonne.procStyle = (p, t, r) => ProcedureFormatage.PCode(p, t, r);
                    break;
                case FormatHeaderType.Reglement:
                case FormatHeaderType.fMagasin:
                    if (bc != null) bc.ChampSQL = PremierChamp(bc.ChampSQL) + ", " + a + "t_symbole";
                    Montant(Colonne);
                    break;
                case FormatHeaderType.CURRENCYDANSCELL:
                    if (bc != null && !string.IsNullOrEmpty(bc.ChampSQL)) bc.ChampSQL = PremierChamp(bc.ChampSQL) + ", " + a + "symbole";
                    Montant(Colonne);
                    break;
                case FormatHeaderType.fFamille:
                    Champs(bc, a + "code_rfs, " + a + "libelle");
                    Colonne.procStyle = (p, t, r) => ProcedureFormatage.PFamille(p, t, r);
                    break;
                case FormatHeaderType.fRayon:
                    Champs(bc, a + "code_rfs, " + a + "libelle");
                    Colonne.procStyle = (p, t, r) => ProcedureFormatage.PRayon(p, t, r);
                    break;
                case FormatHeaderType.fSousFamille:
                    Champs(bc, a + "code_rfs, " + a + "libelle");
                    Colonne.procStyle = (p, t, r) => ProcedureFormatage.PSousFamille(p, t, r);
                    break;
                case FormatHeaderType.fVendeur:
                    Champs(bc, a + "code_vendeur, " + a + "nom, " + a + "prenom");
                    Colonne.procStyle = (p, t, r) => ProcedureFormatage.PVendeur(p, t, r);
                    break;
                case FormatHeaderType.fMarque:
                    Champs(bc, a + "libelle");
                    Colonne.procStyle = (p, t, r) => ProcedureFormatage.PMarque(p, t, r);
                    break;
            }
            Colonne.FormatChamp = ColumnCasing.Custom;
        }

        static void Champs(BrowseColumnHeader bc, string champs)
        {
            if (bc != null) bc.ChampSQL = champs;
        }

        static void Montant(BColumnHeader Colonne)
        {
            Colonne.procStyle = (p, t, r) => ProcedureFormatage.PPrix(p, t, r);
            Colonne.ColAlign = ContentAlignment.MiddleRight;
        }

        static string PremierChamp(string champs)
        {
            var l = SqlTexte.Decouper(champs);
            return l.Count == 0 ? "NULL" : l[0];
        }
    }
}
