using System;
using System.Globalization;
using LoadResources;
using logger;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Révision d'une entité juridique : une copie, datée, de l'identité d'un magasin ou d'une société telle qu'elle est à cet
    /// instant (ce que les factures doivent garder : nom, raison sociale, SIRET, TVA intracommunautaire, code NAF/APE, adresse,
    /// pays), dont le numéro devient le no_rev_entite de l'entité. Le champ donné désigne l'entité : no_magasin (les données
    /// légales sont celles de sa société, l'adresse et le nom les siens) ou no_societe ; sa valeur peut être un champ magique
    /// (magasin créé dans le même envoi). Une entité sans numéro (NULL) n'a rien à réviser.
    /// SQL (magasin) : INSERT INTO rev_entite (no_rev_entite, nom, raisonsociale, code_naf, code_ape, tva_intra, siret, adresse1,
    /// adresse2, adresse3, code_poste, ville, pays, no_magasin, no_societe, date) SELECT (nextval('no_interne') &lt;&lt; 14) | NUR,
    /// m.nom, COALESCE(s.nom, m.nom), … FROM magasin AS m LEFT JOIN societe AS s … LEFT JOIN pays AS p … WHERE m.no_magasin = n
    /// RETURNING no_rev_entite ; UPDATE magasin SET no_rev_entite = r WHERE no_magasin = n. Même chose depuis societe.
    /// </summary>
    public class InsRevEntite : Instruction
    {
        public readonly Field Entite;

        public InsRevEntite(Field Entite) : base("rev_entite")
        {
            if (Entite == null || (Entite.Name != "no_magasin" && Entite.Name != "no_societe"))
                throw new ArgumentException(LoadPack.StringFormat("Révision d'entité inconnue : {0}", Entite == null ? "" : Entite.Name));
            this.Entite = Entite;
        }

        public override void Executer(Replicateur Replicateur)
        {
            string No = Entite.ValeurSQL(Replicateur);
            if (No == "NULL") return;
            string Select;
            if (Entite.Name == "no_magasin")
                Select = "SELECT {0}, m.nom, COALESCE(s.nom, m.nom), COALESCE(s.code_naf, ''), COALESCE(s.code_naf, ''), COALESCE(s.tva_intra, ''), COALESCE(s.siret, ''), " +
                    "m.adresse1, m.adresse2, m.adresse3, m.code_postal, m.ville, COALESCE(p.pays, ''), m.no_magasin, m.no_societe, now() " +
                    "FROM magasin AS m LEFT JOIN societe AS s ON (s.no_societe = m.no_societe) LEFT JOIN pays AS p ON (p.no_pays = m.no_pays) WHERE m.no_magasin = {1}";
            else
                Select = "SELECT {0}, s.nom, s.nom, s.code_naf, s.code_naf, s.tva_intra, s.siret, " +
                    "s.adresse1, s.adresse2, s.adresse3, s.code_postal, s.ville, COALESCE(p.pays, ''), NULL, s.no_societe, now() " +
                    "FROM societe AS s LEFT JOIN pays AS p ON (p.no_pays = s.no_pays) WHERE s.no_societe = {1}";
            object Revision = Replicateur.Scalar("INSERT INTO rev_entite (no_rev_entite, nom, raisonsociale, code_naf, code_ape, tva_intra, siret, " +
                "adresse1, adresse2, adresse3, code_poste, ville, pays, no_magasin, no_societe, date) " +
                string.Format(Select, Replicateur.ExpressionNo_Interne, No) + " RETURNING no_rev_entite");
            if (Revision == null)
            {
                if (Erreur)
                    throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Pas de révision : {0} {1} n'existe pas", Entite.Name.Substring(3), No));
                return;
            }
            string Entree = Entite.Name.Substring(3);
            Modifier(Replicateur, string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET no_rev_entite = {1} WHERE {2} = {3}", Entree, Convert.ToInt64(Revision, CultureInfo.InvariantCulture), Entite.Name, No));
        }
    }
}
