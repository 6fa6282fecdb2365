using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepGestionBase.Replication;
using InfosReaders;
using RepCommon;
using LoadResources;

namespace sydaZo.GestionCdes
{
    /// <summary>
    /// Représente la ligne d'une commande client
    /// </summary>
    public class LigneCommandeClient : IEnumerable<DetailLigneCommandeClient>
    {
        #region Proprietes

        /// <summary>
        /// The three totals are cached and rebuilt together by CalculTotal when the flag is set.
        /// Only this class's quantity methods call Invalidate. Changes made directly through a
        /// detail's setters are not seen until one of them runs.
        /// </summary>
        private decimal _TotalHT;
        /// <summary>
        /// Montant total de la ligne de commande en HT
        /// </summary>
        public decimal TotalHT
        {
            get
            {
                if (_TotalInvalidated)
                    CalculTotal();
                return _TotalHT;
            }
        }
        private decimal _TotalTVA;
        /// <summary>
        /// Montant total des taxes
        /// </summary>
        public decimal TotalTVA
        {
            get
            {
                if (_TotalInvalidated)
                    CalculTotal();
                return _TotalTVA;
            }
        }
        private decimal _TotalGeneralTTC;
        /// <summary>
        /// Montant total TTC de la ligne de commande
        /// </summary>
        public decimal TotalGeneralTTC
        {
            get
            {
                if (_TotalInvalidated)
                    CalculTotal();
                return _TotalGeneralTTC;
            }
        }
        /// <summary>
        /// Référence du produit commandé
        /// </summary>
        public InfosProduit Produit
        {
            get { return _InfosProduit; }
        }


        /// <summary>
        /// Total de la quantité commandée hors annulations
        /// </summary>
        public int TotalQteEnCommande
        {
            // Shipped units stay included. Only cancellations are removed.
            get
            {
                int qte = 0;
                foreach (DetailLigneCommandeClient d in this)
                    qte += d.Qte_valide;
                return qte;
            }
        }

        /// <summary>
        /// Quantité restant à expédier sur la ligne
        /// </summary>
        public int QteRestante
        {
            get
            {
                int qte = 0;
                // Sums unclamped values, so a size shipped beyond its order lowers the result.
                // Example: details at -1 and 3 give 2 here and 3 in ResteALivrer.
                foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
                    qte += d.Qte_restante;
                return qte;
            }
        }
        /// <summary>
        /// Quantité prit par l'expedition sur la ligne
        /// </summary>
        public int QteLivree
        {
            get
            {
                int qte = 0;
                foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
                    qte += d.Qte_exp;
                return qte;
            }
        }
        /// <summary>
        /// Quantité totale commandée
        /// </summary>
        public int QteCde
        {
            get
            {
                int qte = 0;
                foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
                    qte += d.Qte_cde;
                return qte;
            }
        }

        private string _NoLigne = "";
        /// <summary>
        /// Numéro de la référence de la ligne de commande.
        /// </summary>
        public string NoLigne
        {
            get { return _NoLigne; }
        }

        /// <summary>
        /// One detail per size, keyed by NoLibTaille. Adding the same size again reuses the
        /// existing detail.
        /// </summary>
        private Dictionary<string, DetailLigneCommandeClient> _DetailsCommande = new Dictionary<string, DetailLigneCommandeClient>();
        /// <summary>
        /// Starts set so that the first read of a total computes it.
        /// </summary>
        private bool _TotalInvalidated = true;
        private string _Code_Ligne = "";
        public string Code_Ligne
        {
            get { return _Code_Ligne; }
        }
        private DateTime _Date_Pre = DateTime.MinValue;
        public DateTime Date_Pre
        {
            get { return _Date_Pre; }
        }

        internal readonly CommandeClient _CommandeClient;

        public int ResteALivrer
        {
            get
            {
                int qte = 0;
                if( _DetailsCommande!=null)
                foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
                {
                    qte += d.ResteALivrer;
                }
                return qte;
            }
        }

        private bool _HasBeenModified = false;
        /// <summary>
        /// Permet de savoir si la ligne de commande a été modifiée
        /// </summary>
        public bool HasBeenModified
        {
            get { return _HasBeenModified; }
        }

        private InfosProduit _InfosProduit = InfosProduit.Empty;
        #endregion Proprietes

        #region Constructeurs

        /// <summary>
        /// Constructeur lors de la création d'une nouvelle commande client
        /// </summary>
        /// <param name="Cde">référence de la commande client</param>
        /// <param name="Produit">Produit</param>
        internal LigneCommandeClient(CommandeClient Cde, InfosProduit Produit)
        {
            _CommandeClient = Cde;
            _InfosProduit = Produit;
        }

        /// <summary>
        /// Constructeur lors de la récupération d'une ligne de commande client de la base de donnée
        /// </summary>
        /// <param name="Cde">Reférence de la commande client</param>
        /// <param name="NoLigne">Numéro de la ligne de commande resté dans la base de donnée</param>
        /// <param name="Produit">Produit</param>
        private LigneCommandeClient(CommandeClient Cde, InfosProduit Produit, string NoLigne, string Code_Ligne, DateTime Date_Pre)
            : this(Cde, Produit)
        {
            _NoLigne = NoLigne;
            _Code_Ligne = Code_Ligne;
            _Date_Pre = Date_Pre;
        }

        #endregion Constructeurs

        #region Methodes

        /// <summary>
        /// Donne les champs nécessaires à la récupération des informations
        /// </summary>
        /// <param name="ligne_alias">alias pour l'objet ligne de commande client</param>
        /// <param name="critmod_alias">alias pour l'objet critmod article</param>
        /// <param name="modele_alias">alias pour l'objet modele</param>
        /// <param name="niv1_alias">alias pour l'objet niv1</param>
        /// <param name="niv2_alias">alias pour l'objet niv2</param>
        /// <param name="niv3_alias">alias pour l'objet niv3</param>
        /// <param name="niv4_alias">alias pour l'objet niv4</param>
        /// <param name="sicrit_alias">alias pour l'objet sicrit</param>
        /// <param name="simod_alias">alias pour l'objet simod</param>
        public static string GetSqlFields(string ligne_alias, string critmod_alias,
            string modele_alias, string niv1_alias, string niv2_alias, string niv3_alias, string niv4_alias,
            string sicrit_alias, string simod_alias)
        {
            // Columns are aliased as "<alias>_<column>" to match the names read in
            // CreateFromDataReader.
            return
                string.Format(@"{0}.no_si_ligcdecli AS {0}_no_si_ligcdecli, {0}.codeligne AS {0}_codeligne, {0}.date_pre AS {0}_date_pre", ligne_alias) +
                ", " + InfosProduit.GetSqlFields(critmod_alias, modele_alias, niv1_alias, niv2_alias, niv3_alias, niv4_alias, sicrit_alias, simod_alias);
        }

        /// <summary>
        /// Récupère la ligne de commande client
        /// </summary>
        /// <param name="CdeCli">CommandeClient ou est geré la ligne.</param>
        /// <param name="alias_critmod">alias pour le critmod du produit</param>
        /// <param name="alias_modele">alias pour le modele du produit</param>
        /// <param name="alias_niv1">alias pour le niv1 du produit</param>
        /// <param name="alias_niv2">alias pour le niv2 du produit</param>
        /// <param name="alias_niv3">alias pour le niv3 du produit</param>
        /// <param name="alias_niv4">alias pour le niv4 du produit</param>
        /// <param name="alias_ligne">alias pour la ligne de commande</param>
        /// <param name="DataReader">DataReader</param>
        public static LigneCommandeClient CreateFromDataReader(CommandeClient CdeCli, string alias_ligne, string alias_critmod,
            string alias_modele, string alias_niv1, string alias_niv2, string alias_niv3, string alias_niv4, string sicrit_alias,
            string simod_alias, System.Data.IDataReader DataReader)
        {
            System.DateTime date = System.DateTime.MinValue;
            // A NULL date_pre becomes MinValue. The other columns are read without a null check.
            if (!DataReader.IsDBNull(DataReader.GetOrdinal(alias_ligne + "_date_pre")))
                date = DataReader.GetDateTime(DataReader.GetOrdinal(alias_ligne + "_date_pre"));
            return new LigneCommandeClient(CdeCli,
                                           InfosProduit.CreateFromDataReader(alias_critmod, alias_modele, alias_niv1, alias_niv2, alias_niv3, alias_niv4, sicrit_alias, simod_alias, DataReader),
                                           DataReader.GetString(DataReader.GetOrdinal(alias_ligne + "_no_si_ligcdecli")),
                                           DataReader.GetString(DataReader.GetOrdinal(alias_ligne + "_codeligne")),
                                           date);
        }

        internal int AnnulationDiff
        {
            get
            {
                // Only increases are summed, so a reduction on one size does not offset an
                // increase on another. Example: +2 and -1 give 2.
                int qte = 0;
                foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
                {
                    int q = d.AnnulationDiff;
                    if (q > 0)
                        qte += q;
                }
                return qte;
            }
        }

        /// <summary>
        /// Retourne les instructions necessaires à la sauvegarde.
        /// </summary>
        /// <returns>Retourne null si aucune sauvegarde n'est necessaire</returns>
        public Instructions Sauvegarde(string No_Magasin)
        {
            // The product number is needed both for the row and for each detail's article
            // instruction.
            if (_InfosProduit.NoCritmod == "")
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoCritmod");
            Instructions instructions = null;
            _HasBeenModified = false;
            // A new line is inserted with its codeligne computed by AutoMulti, and the detail
            // instructions are nested inside the insert.
            if (_NoLigne == "")
            {
                _HasBeenModified = true;
                InstructionInsert insert = new InstructionInsert("si_ligcdecli",
                    new Field[] {
                        new Field("no_si_entcdecli", _CommandeClient.NoCde),
                        new Field("no_critmod", _InfosProduit.NoCritmod) },
                    new AutoCalCul[] { new AutoMulti("codeligne") });
                // Details with nothing to save (no quantity left) return null and are left out.
                foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
                {
                    Instructions instrssarticle = d.Sauvegarde(_InfosProduit.NoCritmod, No_Magasin);
                    if (instrssarticle != null)
                    {
                        insert.Instructions.Add(instrssarticle);
                    }
                }
                // A new line whose details produced nothing is not written at all, and null is
                // returned, although HasBeenModified was set to true.
                if (insert.Instructions.Count > 0)
                {
                    instructions = new Instructions();
                    instructions.Add(insert);
                }
            }
            else
            {
                // The update carries only the order number and is sent only when at least one
                // detail has instructions nested in it.
                InstructionUpdate update = new InstructionUpdate("si_ligcdecli",
                    new Field[] { new Field("no_si_entcdecli", _CommandeClient.NoCde) }, _NoLigne);
                foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
                {
                    Instructions instrssarticle = d.Sauvegarde(_InfosProduit.NoCritmod, No_Magasin);
                    // Read after the detail's own Sauvegarde, which resets and recomputes the
                    // detail's flag.
                    _HasBeenModified |= d.HasBeenModified;
                    if (instrssarticle != null)
                    {
                        update.Instructions.Add(instrssarticle);
                    }
                }
                if (update.Instructions.Count > 0)
                {
                    instructions = new Instructions();
                    instructions.Add(update);
                }
            }
            return instructions;
        }

        /// <summary>
        /// Ajoute un détail c'est-à-dire une taille avec une quantité
        /// </summary>
        /// <param name="detail">Détail à enregistrer</param>
        internal void AddDetail(DetailLigneCommandeClient detail)
        {
            // A second detail for the same size is ignored and the first one is kept.
            if (!_DetailsCommande.ContainsKey(detail.Taille.NoLibTaille))
            {
                _DetailsCommande.Add(detail.Taille.NoLibTaille, detail);
            }
        }

        /// <summary>
        /// Ajoute une quantité au détail
        /// </summary>
        /// <param name="Taille">Taille concernée</param>
        /// <param name="qte">Quantité à ajouter</param>
        /// <param name="Args">Arguments supplémentaires</param>
        internal DetailLigneCommandeClient AddQte(InfosTaille Taille, int qte, DetailLigneCommandeClient.DetailCommandeClientArgs Args)
        {
            // The size number is the dictionary key, so an empty one is rejected before any
            // lookup.
            if (Taille == null || Taille.NoLibTaille == "")
                throw new ArgumentException(LoadPack.Translate("La taille est introuvable !"), "Taille");
            DetailLigneCommandeClient returndetail = null;
            if (_DetailsCommande.ContainsKey(Taille.NoLibTaille))
            {
                returndetail = _DetailsCommande[Taille.NoLibTaille];
            }
            else
            {
                // A missing size gets an empty detail, which the quantity call then fills.
                returndetail = new DetailLigneCommandeClient(this, Taille);
                _DetailsCommande.Add(Taille.NoLibTaille, returndetail);
            }
            returndetail.AddQte(qte, Args);
            Invalidate();
            return returndetail;
        }

        /// <summary>
        /// Fixe la quantité du détail
        /// </summary>
        /// <param name="Taille">Taille concernée</param>
        /// <param name="qte">Quantité à fixer</param>
        /// <param name="Args">Argument supplémentaire</param>
        internal DetailLigneCommandeClient FixedQte(InfosTaille Taille, int qte, DetailLigneCommandeClient.DetailCommandeClientArgs Args)
        {
            if (Taille == null || Taille.NoLibTaille == "")
                throw new ArgumentException(LoadPack.Translate("La taille est introuvable !"), "Taille");
            DetailLigneCommandeClient returndetail = null;
            if (_DetailsCommande.ContainsKey(Taille.NoLibTaille))
            {
                returndetail = _DetailsCommande[Taille.NoLibTaille];
            }
            else
            {
                returndetail = new DetailLigneCommandeClient(this, Taille);
                _DetailsCommande.Add(Taille.NoLibTaille, returndetail);
            }
            returndetail.FixeQte(qte, Args);
            Invalidate();
            return returndetail;
        }

        /// <summary>
        /// Change la quantité.
        /// </summary>
        /// <param name="Taille">Taille concernée</param>
        /// <param name="qte">Quantité à changer</param>
        /// <param name="Pv">Prix de vente de l'article</param>
        internal void ChangeQte(InfosTaille Taille, int qte, decimal Pv)
        {
            if (Taille == null || Taille.NoLibTaille == "")
                throw new ArgumentException(LoadPack.Translate("La taille est introuvable !"), "Taille");
            DetailLigneCommandeClient returndetail = null;
            if (_DetailsCommande.ContainsKey(Taille.NoLibTaille))
            {
                returndetail = _DetailsCommande[Taille.NoLibTaille];
            }
            else
            {
                returndetail = new DetailLigneCommandeClient(this, Taille);
                _DetailsCommande.Add(Taille.NoLibTaille, returndetail);
            }
            returndetail.ChangeQte(qte, Pv);
            Invalidate();
        }

        /// <summary>
        /// Effectue un annulation sur la quantité commandée du detail
        /// </summary>
        internal void Annulation(string NoLibTaille, int qte_annulation)
        {
            // Throws KeyNotFoundException if the size has no detail.
            DetailLigneCommandeClient detail = _DetailsCommande[NoLibTaille];
            // Total cancellations may not exceed what is ordered and not yet shipped. Example: 5
            // ordered, 2 shipped, 1 already cancelled allows at most 2 more. The sign of
            // qte_annulation is not checked.
            if (detail.Qte_annul + qte_annulation > detail.Qte_cde - detail.Qte_exp)
                throw new Exception(LoadPack.Translate("Il est impossible d'annuler plus que ce qui a été commandé, ni les quantités déjà livrées !"));
            detail.Qte_annul += qte_annulation;
            Invalidate();
        }
        /// <summary>
        /// Annule complètement le reste à livrer correspondant à la ligne
        /// </summary>
        internal void Annulation()
        {
            foreach(DetailLigneCommandeClient detail in _DetailsCommande.Values)
            {
                // Replaces earlier cancellations with everything not shipped. Max keeps the value
                // at zero when more was shipped than ordered.
                detail.Qte_annul = Math.Max(0, detail.Qte_cde - detail.Qte_exp);
            }            
            Invalidate();
        }

        /// <summary>
        /// Vérifie si le détail existe pour cet article
        /// </summary>
        /// <param name="No_Article">No article</param>
        public bool ContainsDetail(string No_Article)
        {
            // The key is the size number (NoLibTaille), whatever the parameter name says.
            return _DetailsCommande.ContainsKey(No_Article);
        }

        /// <summary>
        /// Trouver dans la collection de détail le bon suivant la taille
        /// </summary>
        /// <param name="No_Article">No de l'article</param>
        public DetailLigneCommandeClient FindDetailByNoLibTaille(string No_Article)
        {
            if (_DetailsCommande.ContainsKey(No_Article))
                return _DetailsCommande[No_Article];
            else
                return null;
        }
        #endregion Methodes
        #region MethodesPrivees
        private void Invalidate()
        {
            _TotalInvalidated = true;
        }
        private void CalculTotal()
        {
            // Reset before summing, because the cached values are accumulated.
            _TotalGeneralTTC = 0;
            _TotalTVA = 0;
            foreach (DetailLigneCommandeClient detail in _DetailsCommande.Values)
            {
                _TotalGeneralTTC += detail.TotalGeneralTTC;
                _TotalTVA += detail.TotalTVA;
            }
            // Derived rather than summed from the details' TotalHT. The result is the same, since
            // each detail's HT is its TTC minus its tax.
            _TotalHT = _TotalGeneralTTC - _TotalTVA;
            // Cleared only here. Reads stay cached until the next Invalidate.
            _TotalInvalidated = false;
        }

        #endregion MethodesPrivees
        #region IEnumerable<DetailLigneCommandeClient> Membres

        public IEnumerator<DetailLigneCommandeClient> GetEnumerator()
        {
            // The enumeration follows dictionary order, which is not a guaranteed size order.
            return _DetailsCommande.Values.GetEnumerator();
        }

        #endregion

        #region IEnumerable Membres

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _DetailsCommande.Values.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Annule la provenance de la ligne pour s'assurer que maintenant, elle fera partie d'une nouvelle commande;
        /// </summary>
        internal void PasseEnNewLigne()
        {
            // Without line and detail numbers, the next Sauvegarde takes the insert path for the
            // line and for every detail. Date_Pre is kept.
            _NoLigne = "";
            _Code_Ligne = "";

            foreach (DetailLigneCommandeClient d in _DetailsCommande.Values)
            {
                d.PasseEnNewDetail();
            }
        }
    }
}
