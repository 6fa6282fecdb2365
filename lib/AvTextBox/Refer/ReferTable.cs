/*
 * ReferTable describes how a search box picks a record from one table: the FROM table, the id
 * field, the SQL expression shown as the label, the fields the typed text is matched against, the
 * condition for valid records, the window title, and the (title, field) columns of the choice
 * window. Pour switches on an AvRechFile.table value and builds a new description on each call, or
 * returns null for kinds it does not list. The constructor replaces a null condition or null
 * search list with empty values and turns its trailing strings into column pairs.
 */
using System.Collections.Generic;

namespace AvTextBox.Refer
{
    /// <summary>
    /// La description d'une table où une zone de recherche choisit un enregistrement : la clause FROM, le champ numéro, le
    /// libellé montré (une expression SQL), les champs où le texte tapé est cherché, la condition des enregistrements
    /// valables, et les colonnes (titre, champ) de la fenêtre de choix.
    /// </summary>
    public class ReferTable
    {
        public string Table = "";
        public string Id = "";
        public string Libelle = "";
        public string[] Recherche = new string[0];
        public string Condition = "";
        public string Titre = "";
        /// <summary>
        /// Filled only by the constructor, in the order the pairs are given; the field is readonly,
        /// but its contents can still change.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Colonnes = new List<KeyValuePair<string, string>>();

        public ReferTable(string Table, string Id, string Libelle, string Condition, string Titre, string[] Recherche, params string[] Colonnes)
        {
            this.Table = Table;
            this.Id = Id;
            this.Libelle = Libelle;
            // A null condition becomes "", and a null Recherche becomes an empty array, so readers
            // never get null from these two fields.
            this.Condition = Condition ?? "";
            this.Titre = Titre;
            this.Recherche = Recherche ?? new string[0];
            // Strings are read in (title, field) pairs, and an odd last string is dropped: with 5
            // strings, indexes 0–1 and 2–3 become columns and index 4 is ignored.
            for (int i = 0; i + 1 < Colonnes.Length; i += 2)
                this.Colonnes.Add(new KeyValuePair<string, string>(Colonnes[i], Colonnes[i + 1]));
        }

        /// <summary>Les tables de AvRechFile.TableToUse.</summary>
        public static ReferTable Pour(AvRechFile.table Table)
        {
            // Each call builds a fresh instance, so changing one description does not affect later
            // calls.
            switch (Table)
            {
                case AvRechFile.table.pays:
                    return new ReferTable("pays", "no_pays", "pays", "quarantaine = 0", "Pays", new[] { "pays", "codeiso" },
                        "Pays", "pays", "Province", "province", "Code ISO", "codeiso");
                case AvRechFile.table.membre:
                    // The label trims the upper-cased surname followed by the first name.
                    return new ReferTable("membre", "no_membre", "TRIM(UPPER(nom) || ' ' || prenom)", "quarantaine = 0", "Clients",
                        new[] { "nom", "prenom", "mail", "tel" },
                        "Nom", "nom", "Prénom", "prenom", "Courriel", "mail", "Téléphone", "tel");
                // Both enum values get the same store description.
                case AvRechFile.table.magasin:
                case AvRechFile.table.Stock_Magasin:
                    return new ReferTable("magasin", "no_magasin", "TRIM(code_magasin || ' ' || nom)", "quarantaine = 0", "Magasins",
                        new[] { "nom", "ville", "CAST(code_magasin AS TEXT)" },
                        "Code", "code_magasin", "Nom", "nom", "Ville", "ville");
                case AvRechFile.table.vendeur:
                case AvRechFile.table.Vendeur:
                    return new ReferTable("vendeur", "no_vendeur", "TRIM(code_vendeur || ' ' || prenom || ' ' || UPPER(nom))", "quarantaine = 0", "Vendeurs",
                        new[] { "CAST(code_vendeur AS TEXT)", "nom", "prenom" },
                        "Code", "code_vendeur", "Nom", "nom", "Prénom", "prenom");
                case AvRechFile.table.sous_famille:
                    return new ReferTable("sous_famille", "no_sous_famille", "TRIM(code_rfs || ' ' || libelle)", "quarantaine = 0", "Sous-familles",
                        new[] { "code_rfs", "libelle" },
                        "Code", "code_rfs", "Libellé", "libelle");
                case AvRechFile.table.website:
                    return new ReferTable("si_site", "no_si_site", "libelle", "quarantaine = 0", "Sites Internet",
                        new[] { "libelle", "main_domain_name" },
                        "Nom du site", "libelle", "Nom de domaine", "main_domain_name");
                // Same table and columns as website, with the condition narrowed by site_type.
                case AvRechFile.table.WebsitePrestashop:
                    return new ReferTable("si_site", "no_si_site", "libelle", "quarantaine = 0 AND site_type = 2", "Sites PrestaShop",
                        new[] { "libelle", "main_domain_name" },
                        "Nom du site", "libelle", "Nom de domaine", "main_domain_name");
                case AvRechFile.table.Website_Model:
                    return new ReferTable("si_template", "no_si_template", "libelle", "quarantaine = 0", "Canevas",
                        new[] { "libelle" }, "Canevas", "libelle");
                case AvRechFile.table.type_carte:
                case AvRechFile.table.Type_Carte_Fidelite:
                    return new ReferTable("typecarte", "no_typecarte", "libelle", "quarantaine = 0", "Types de carte",
                        new[] { "libelle" }, "Type de carte", "libelle");
                case AvRechFile.table.Profil_Client:
                    return new ReferTable("profil", "no_profil", "nom", "quarantaine = 0", "Profils",
                        new[] { "nom" }, "Profil", "nom");
            }
            // Any kind not listed above returns null, so callers must check the result.
            return null;
        }
    }
}
