/*
 * Edits one named group of stores: a groupe_magasins row that owns a collection of magasin_groupe
 * link rows, each carrying a store number. LoadFromGroupeMagasins builds the object and loads one
 * group by number. The store getters read the numbers from the link rows, and SetMagasin
 * reconciles those rows against a wanted final list by deleting the rows that are not in it and
 * adding the missing ones. ListCheckData requires a name and at least one linked store. The nested
 * reference classes define this table tree and leave the linked magasin row read-only except for
 * its number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RepGestionSQL;
using RepCommon;
using RepMetier;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet.API;
using logger;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Metier Groupe de Magasins
    /// </summary>
    public class MetierGroupeMagasins : CMetier
    {
        /// <summary>
        /// Root row of the group, created in NewClass. Every getter and setter reads through it, so
        /// it stays null until NewClass has run.
        /// </summary>
        private TClassTable _GroupeMagasins;

        /// <summary>
        /// New
        /// </summary>
        public MetierGroupeMagasins()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        /// <summary>
        /// Builds the single root row with Ref_GroupeMagasins as its reference. That reference's
        /// construction hook attaches the magasin_groupe collection that the store getters and
        /// setters walk.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _GroupeMagasins = new TClassTable(Parent, new Ref_GroupeMagasins(), ContexteCMetier);
            return new TClassTable[] { _GroupeMagasins };
        }

        #region Get
        /// <summary>
        /// Nom du groupe de magasins
        /// </summary>
        /// <returns></returns>
        public string GetGroupeMagasinsLibelle() { return (string)_GroupeMagasins["libelle"]; }
        /// <summary>
        /// Récupère la liste des numéros de magasins appartenant au groupe
        /// </summary>
        /// <returns></returns>
        public List<long> GetMagasin()
        {
            // Link rows whose no_magasin is null are skipped, so the list can be shorter than the
            // collection. The order follows the collection.
            List<long> ret = new List<long>();
            foreach (TClassTable MagasinsGroupe in _GroupeMagasins.GetTables("magasin_groupe"))
                if (MagasinsGroupe["no_magasin"] != null)
                    ret.Add((long)MagasinsGroupe["no_magasin"]);
            return ret;
        }

        /// <summary>
        /// Same numbers as GetMagasin, turned into text with ToString. ListCheckData relies only on
        /// its count.
        /// </summary>
        public List<string> GetMagasinS()
        {
            List<string> ret = new List<string>();
            foreach (long str in GetMagasin())
                ret.Add(str.ToString());
            return ret;
        }
        #endregion

        #region Set
        /// <summary>
        /// Nom du groupe de magasins
        /// </summary>
        /// <param name="Libelle"></param>
        public void SetGroupeMagasinsLibelle(string Libelle) { _GroupeMagasins["libelle"] = Libelle.Trim().ToLower(); }
        /// <summary>
        /// Each string goes through Convert.ToInt64, so a non-numeric entry throws a
        /// FormatException and a null entry becomes 0 before the long overload runs.
        /// </summary>
        public void SetMagasin(List<string> No_Magasins)
        {
            List<long> Ret = new List<long>();
            foreach (string str in No_Magasins)
                Ret.Add(Convert.ToInt64(str));

            SetMagasin(Ret);
        }
        /// <summary>
        /// Ajoute, supprime, garde les magasins
        /// </summary>
        /// <param name="No_Magasins">Numéros des magasins à l'état final</param>
        public void SetMagasin(List<long> No_Magasins)
        {
            // Ajout is the wanted set, and Temporaire collects the wanted numbers that are already
            // linked, so the final loop adds only the rest. Example: links {3, 5, null} and wanted
            // [5, 7]: the 3 and null rows are deleted, 5 is kept, and a row for 7 is added. An
            // empty list deletes every link.
            HashSet<long> Ajout = new HashSet<long>();
            HashSet<long> Temporaire = new HashSet<long>();

            foreach (long NoMagasin in No_Magasins)
                Ajout.Add(NoMagasin);

            TClassTables MagasinsGroupes = _GroupeMagasins.GetTables("magasin_groupe");
            foreach (TClassTable MagasinsGroupe in MagasinsGroupes)
                if (MagasinsGroupe["no_magasin"] == null || Ajout.Contains((long)MagasinsGroupe["no_magasin"]) == false)
                    MagasinsGroupe.Delete();
                else
                    Temporaire.Add((long)MagasinsGroupe["no_magasin"]);

            // Walks the caller's list rather than Ajout, so new rows are added in the caller's
            // order.
            foreach (long No_Magasin in No_Magasins)
                if (Temporaire.Contains(No_Magasin) == false)
                    MagasinsGroupes.AddNewClassTable()["no_magasin"] = No_Magasin;
        }
        #endregion

        #region Delete
        /// <summary>
        /// Supprime un magasins du groupe
        /// </summary>
        /// <param name="MagicMagasinGroupe"></param>
        public void DeleteMagasinGroupe(MagicNumber MagicMagasinGroupe)
        {
            // Removes one link row chosen by its MagicNumber, unlike SetMagasin, which works from
            // store numbers.
            _GroupeMagasins.GetTables("magasin_groupe").Delete(MagicMagasinGroupe);
        }
        #endregion

        /// <summary>
        /// Metier exploitant d'un groupe de magasin
        /// </summary>
        /// <param name="Contexte"></param>
        /// <param name="No_Groupe_Magasins"></param>
        /// <returns></returns>
        public static MetierGroupeMagasins LoadFromGroupeMagasins(ContexteMetier Contexte, string No_Groupe_Magasins)
        {
            long NoGroupe;
            // The number is parsed with the invariant culture and written back as digits. Anything
            // that is not an integer becomes the SQL literal NULL, and since "= NULL" is never
            // true in SQL, the load then matches no group. Example: "12" gives no_groupe_magasins
            // = 12, while "abc" gives = NULL.
            string SqlNoGroupe = long.TryParse(No_Groupe_Magasins, NumberStyles.Integer, CultureInfo.InvariantCulture, out NoGroupe) ? NoGroupe.ToString(CultureInfo.InvariantCulture) : "NULL";
            MetierGroupeMagasins Metier = new MetierGroupeMagasins();
            Metier.Load(Contexte, new ChampWhere("groupe_magasins", string.Format("groupe_magasins.no_groupe_magasins = {0}", SqlNoGroupe)));
            return Metier;
        }

        #region Controle des donnees
        [ErreurAttribut(
@"1 : Nom du groupe de magasin non défini
                         2 : Aucun magasin de défini")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            // Code 1 when the name is empty or null, and code 2 when no non-null store number is
            // linked. An empty list means the group passes.
            List<int> Erreurs = new List<int>();

            if (GetGroupeMagasinsLibelle() == "" || GetGroupeMagasinsLibelle() == null) Erreurs.Add(1);
            if (GetMagasinS().Count < 1) Erreurs.Add(2);

            return Erreurs;
        }
        #endregion

        #region Ref
        // --- REF CLASS
        private class Ref_GroupeMagasins : TRefTable
        {
            public Ref_GroupeMagasins() : base("groupe_magasins")
            {
                // Each groupe_magasins row gets a magasin_groupe child collection, and its
                // quarantaine column is forced read-only.
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_MagasinGroupe());
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                };
            }
        }

        // --- MAGASIN_GROUPE
        private class Ref_MagasinGroupe : TRefTable
        {
            public Ref_MagasinGroupe() : base("magasin_groupe")
            {
                TypeInsWrite = TypeInsWrite.CASCADE_2;
                // Each magasin_groupe row gets one related magasin row through this construction
                // hook.
                EvConstruction += (sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Magasin());
                };
            }
        }

        private class Ref_Magasin : TRefTable
        {
            public Ref_Magasin() : base("magasin")
            {
                TypeRW = TypeRW.ECRITURE;
                EvConstruction += (sender, e) =>
                {
                    // Every column of the linked store is forced read-only except no_magasin, so
                    // editing a group writes only the link number on that row.
                    e.Parent.Comportement.ForceAll(TypeRW.LECTURE);
                    e.Parent.Comportement.Force(TypeRW.ECRITURE, "no_magasin");
                };
            }
        }
        #endregion
    }
}
