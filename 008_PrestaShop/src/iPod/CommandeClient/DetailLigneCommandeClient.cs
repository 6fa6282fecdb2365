/*
 * Holds one size's ordered, shipped and cancelled quantities and its prices within a customer
 * order line, and turns edits into persistence instructions. State lives in two DetailCde
 * snapshots: edits from the setters and from AddQte, FixeQte and ChangeQte go to _CurrentData,
 * while _OriginData is written only by the full constructor. Sauvegarde compares the two snapshots
 * so that only changed columns are emitted. LigneCommandeClient either creates a detail empty for
 * a new size or loads it through CreateFromDataReader, reading a query built with GetSqlFields
 * under the same alias. An empty NoDetail makes Sauvegarde build an insert, and any other value
 * makes it build an update.
 */
using System;
using System.Text;
using InfosReaders;
using RepGestionBase.Replication;
using RepCommon;
using LoadResources;
using ralrifen_Ventes;

namespace sydaZo.GestionCdes
{
    /// <summary>
    /// Détail d'une ligne de commande correspondant à une taille
    /// </summary>
    public class DetailLigneCommandeClient
    {

        #region Proprietes

        /// <summary>
        /// Replaced by the constructor; its NoLibTaille is the key under which LigneCommandeClient
        /// stores this detail, and Sauvegarde refuses to run while it is empty.
        /// </summary>
        private readonly InfosTaille _Taille = InfosTaille.Empty;

        /// <summary>
        /// Only the current snapshot is read or written; Sauvegarde notices a change by comparing
        /// with the origin, and DateTime.MinValue stands for no date.
        /// </summary>
        public DateTime Date_Pre
        {
            get { return _CurrentData.Args.Date_Pre; }
            set { _CurrentData.Args.Date_Pre = value; } 
        }
        
        /// <summary>
        /// An empty value means the detail has no stored row yet; it is filled from no_si_detcdecli
        /// when loaded and emptied again by PasseEnNewDetail.
        /// </summary>
        private string _NoDetail = "";
        /// <summary>
        /// Lien vers la commande client
        /// </summary>
        private readonly LigneCommandeClient _LigneCdeClient;

        /// <summary>
        /// One snapshot of the editable values; two instances exist so that current values can be
        /// compared with those read at load.
        /// </summary>
        private class DetailCde
        {
            public int Qte_cde;
            public int Qte_exp;
            public int Qte_annul;

            /// <summary>
            /// Each snapshot creates its own Args object, so the current and origin snapshots never
            /// share one; AddQte and FixeQte copy fields into it rather than replacing it.
            /// </summary>
            public readonly DetailCommandeClientArgs Args = new DetailCommandeClientArgs();
        }

        /// <summary>
        /// Price, tax and sale status that callers pass to AddQte and FixeQte; those methods do not
        /// copy its Date_Pre.
        /// </summary>
        public class DetailCommandeClientArgs
        {
            public decimal Pvuttc;
            public decimal Pvuttc_normal;
            public decimal Taxe1;
            public decimal Taxe2;
            public StatutVte StatutVte;
            public DateTime Date_Pre = DateTime.MinValue;

            public DetailCommandeClientArgs()
            {
            }

            public DetailCommandeClientArgs(decimal PVUTTC, decimal PVUTTC_Normal, decimal Taxe1, decimal Taxe2, DateTime Date_Pre, StatutVte StatutVte = StatutVte.Normal)
            {
                Pvuttc = PVUTTC;
                Pvuttc_normal = PVUTTC_Normal;
                this.Taxe1 = Taxe1;
                this.Taxe2 = Taxe2;
                this.Date_Pre = Date_Pre;
                this.StatutVte = StatutVte;
            }
        }
        
        private readonly DetailCde _CurrentData = new DetailCde();
        private readonly DetailCde _OriginData = new DetailCde();

        /// <summary>
        /// Valeur totale TTC du détail
        /// </summary>
        public decimal TotalGeneralTTC
        {
            // Shipped quantity is not subtracted; for example, ordered 5, cancelled 1 and Pvuttc
            // 12 give (5 - 1) * 12 = 48.
            get { return (_CurrentData.Qte_cde - _CurrentData.Qte_annul) * _CurrentData.Args.Pvuttc; }
        }
        /// <summary>
        /// Valeur totale HT du détail
        /// </summary>
        public decimal TotalHT
        {
            // Derived from the two totals, so it follows the same Taxe1 rule as TotalTVA.
            get { return TotalGeneralTTC - TotalTVA; }
        }
        /// <summary>
        /// Montant total de la TVA
        /// </summary>
        public decimal TotalTVA
        {
            get
            {
                // Taxe1 is used as a divisor of the TTC total and Taxe2 plays no part; with TTC 48
                // and Taxe1 1.2, 48 / 1.2 = 40 and the tax is 8. A zero Taxe1 returns 0 instead of
                // dividing by zero.
                if (Taxe1 != 0)
                    return TotalGeneralTTC - TotalGeneralTTC / Taxe1;
                else
                    return 0;
            }
        }
        /// <summary>
        /// Reste de la commande à livrer
        /// </summary>
        public int ResteALivrer
        {
            get
            {
                // Clamped at zero, unlike Qte_restante; ordered 3, cancelled 1 and shipped 4 give
                // -2, which is returned as 0.
                int qte = _CurrentData.Qte_cde - _CurrentData.Qte_annul - _CurrentData.Qte_exp;
                if (qte < 0)
                    qte = 0;
                return qte;
            }
        }


        /// <summary>
        /// Référence de la ligne de commande du détail
        /// </summary>
        public LigneCommandeClient LigneCdeClient
        {
            get { return _LigneCdeClient; }
        }
        /// <summary>
        /// Taille concernée pour ce détail de commande
        /// </summary>
        public InfosTaille Taille
        {
            get { return _Taille; }
        }
        /// <summary>
        /// Numéro du détail de la commande
        /// </summary>
        public string NoDetail
        {
            get { return _NoDetail; }
        }

        /// <summary>
        /// Prix de vente TTC sur lequel a été fait la commande
        /// </summary>
        public decimal Pvuttc
        {
            // Setters write only the current snapshot and raise no flag; Sauvegarde finds changes
            // later by comparing with the origin.
            get { return _CurrentData.Args.Pvuttc; }
            set { _CurrentData.Args.Pvuttc = value; }
        }

        /// <summary>
        /// Prix du catalogue d'article comprenant les taxes.
        /// </summary>
        public decimal PvuttcNormal
        {
            get { return _CurrentData.Args.Pvuttc_normal; }
            set { _CurrentData.Args.Pvuttc_normal = value; }
        }
        /// <summary>
        /// Quantité commandée
        /// </summary>
        public int Qte_cde
        {
            get { return _CurrentData.Qte_cde; }
            set { _CurrentData.Qte_cde = value; }
        }
        /// <summary>
        /// Quantité expédiée
        /// </summary>
        public int Qte_exp
        {
            get { return _CurrentData.Qte_exp; }
            set { _CurrentData.Qte_exp= value; }
        }
        /// <summary>
        /// Quantité annulée
        /// </summary>
        public int Qte_annul
        {
            get { return _CurrentData.Qte_annul; }
            set { _CurrentData.Qte_annul = value; }
        }

        /// <summary>
        /// Quantité commandée - Annulation
        /// </summary>
        public int Qte_valide
        {
            // LigneCommandeClient.TotalQteEnCommande sums this value over every size.
            get { return _CurrentData.Qte_cde - _CurrentData.Qte_annul; }
        }
        /// <summary>
        /// Quantite commandée - Annulation - Expédition
        /// </summary>
        public int Qte_restante
        {
            // Not clamped, so it can go negative when shipping exceeds ordered minus cancelled;
            // LigneCommandeClient.QteRestante sums it as is.
            get { return _CurrentData.Qte_cde - _CurrentData.Qte_annul - _CurrentData.Qte_exp; }
        }

        /// <summary>
        /// Permet de savoir si la quantité expédiée a changé
        /// </summary>
        public bool QteExpChanged
        {
            // For a detail built with the short constructor the origin is zero, so any shipped
            // quantity counts as a change.
            get { return _OriginData.Qte_exp != _CurrentData.Qte_exp; }
        }

        /// <summary>
        /// Taux de TVA
        /// </summary>
        public decimal Taxe1
        {
            get { return _CurrentData.Args.Taxe1; }
            set { _CurrentData.Args.Taxe1 = value; }
        }
        /// <summary>
        /// Taux de TVA
        /// </summary>
        public decimal Taxe2
        {
            get { return _CurrentData.Args.Taxe2; }
            set { _CurrentData.Args.Taxe2 = value; }
        }

        /// <summary>
        /// Reset at the start of each Sauvegarde call and set only there; LigneCommandeClient ORs
        /// it into its own flag after each save.
        /// </summary>
        private bool _HasBeenModified = false;
        /// <summary>
        /// Permet de savoir si la ligne de commande a été modifiée
        /// </summary>
        public bool HasBeenModified
        {
            get { return _HasBeenModified; }
        }

        /// <summary>
        /// Récupère le statut de vente
        /// </summary>
        public StatutVte StatutVte
        {
            // Read-only here; it changes only through the Args passed to AddQte or FixeQte.
            get { return _CurrentData.Args.StatutVte; }
        }

        #endregion Proprietes

        #region Constructeurs

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="LigneCdeCli">Lien vers la commande projeté</param>
        /// <param name="Taille">Taille</param>
        internal DetailLigneCommandeClient(LigneCommandeClient LigneCdeCli, InfosTaille Taille)
        {
            // A detail built this way has an empty NoDetail and zero or default values in both
            // snapshots, so its first Sauvegarde takes the insert path.
            this._Taille = Taille;
            _LigneCdeClient = LigneCdeCli;
        }

        /// <summary>
        /// Fills both snapshots with the same values, so nothing counts as changed until an edit is
        /// made.
        /// </summary>
        internal DetailLigneCommandeClient(LigneCommandeClient LigneCdeCli, InfosTaille Taille, string NoDetail, decimal PVUTTC, decimal PVUTTCNormal, int qte_cde, int qte_exp, int qte_annul, decimal Taxe1, decimal Taxe2, DateTime Date_Pre, StatutVte StatutVte)
            : this(LigneCdeCli, Taille)
        {
            _NoDetail = NoDetail;
            _CurrentData.Qte_cde = qte_cde;
            _CurrentData.Qte_exp = qte_exp;
            _CurrentData.Qte_annul = qte_annul;
            _CurrentData.Args.Pvuttc = PVUTTC;
            _CurrentData.Args.Pvuttc_normal = PVUTTCNormal;
            _CurrentData.Args.Taxe1 = Taxe1;
            _CurrentData.Args.Taxe2 = Taxe2;
            _CurrentData.Args.Date_Pre = Date_Pre;
            _CurrentData.Args.StatutVte = StatutVte;

            // The origin copy is what Sauvegarde and AnnulationDiff compare against; without it
            // every column would look unchanged or uninitialised.
            _OriginData.Qte_cde = qte_cde;
            _OriginData.Qte_exp = qte_exp;
            _OriginData.Qte_annul = qte_annul;
            _OriginData.Args.Pvuttc = PVUTTC;
            _OriginData.Args.Pvuttc_normal = PVUTTCNormal;
            _OriginData.Args.Taxe1 = Taxe1;
            _OriginData.Args.Taxe2 = Taxe2;
            _OriginData.Args.Date_Pre = Date_Pre;
            _OriginData.Args.StatutVte = StatutVte;
        }

        #endregion Constructeurs

        #region Base de donnee

        /// <summary>
        /// Donne les champs nécessaires à la récupération des informations
        /// </summary>
        /// <param name="detail_alias">Alias pour l'objet detail commande client</param>
        /// <param name="Taille_alias">alias pour l'objet taillle</param>
        public static string GetSqlFields(string detail_alias, string Taille_alias)
        {
            // Each column is aliased as alias_column; CreateFromDataReader looks up exactly these
            // names, so both must receive the same detail_alias. The size columns are appended.
            return
                string.Format(@"{0}.no_si_detcdecli AS {0}_no_si_detcdecli, {0}.pvuttc AS {0}_pvuttc, {0}.pvuttc_normal AS {0}_pvuttc_normal, {0}.qte_cde AS {0}_qte_cde, {0}.qte_exp AS {0}_qte_exp, {0}.qte_annul AS {0}_qte_annul, {0}.taxe1 AS {0}_taxe1, {0}.taxe2 AS {0}_taxe2, {0}.date_pre AS {0}_date_pre, {0}.statutvte AS {0}_statutvte", detail_alias) +
                ", " + InfosTaille.GetSqlFields(Taille_alias);
        }

        /// <summary>
        /// Récupère la ligne de commande client
        /// </summary>
        /// <param name="LigneCdeCli">Ligne de commande client associé</param>
        /// <param name="detail_alias">alias pour le detail du produit</param>
        /// <param name="Taille_alias">alias pour la taille du produit</param>
        /// <param name="DataReader">Data Reader</param>
        public static DetailLigneCommandeClient CreateFromDataReader(LigneCommandeClient LigneCdeCli, string detail_alias, string Taille_alias, System.Data.IDataReader DataReader)
        {
            // A NULL date_pre becomes DateTime.MinValue, which the update path of Sauvegarde
            // writes back as "%nil%".
            DateTime date = DateTime.MinValue;
            if (!DataReader.IsDBNull(DataReader.GetOrdinal(detail_alias + "_date_pre")))
                date = DataReader.GetDateTime(DataReader.GetOrdinal(detail_alias + "_date_pre"));
            // Other columns are read without NULL checks; the integer statutvte is cast directly
            // to StatutVte.
            return new DetailLigneCommandeClient(LigneCdeCli,
                                              InfosTaille.CreateFromDataReader(Taille_alias, DataReader),
                                              DataReader.GetString(DataReader.GetOrdinal(detail_alias + "_no_si_detcdecli")),
                                              DataReader.GetDecimal(DataReader.GetOrdinal(detail_alias + "_pvuttc")),
                                              DataReader.GetDecimal(DataReader.GetOrdinal(detail_alias + "_pvuttc_normal")),
                                              DataReader.GetInt32(DataReader.GetOrdinal(detail_alias + "_qte_cde")),
                                              DataReader.GetInt32(DataReader.GetOrdinal(detail_alias + "_qte_exp")),
                                              DataReader.GetInt32(DataReader.GetOrdinal(detail_alias + "_qte_annul")),
                                              DataReader.GetDecimal(DataReader.GetOrdinal(detail_alias + "_taxe1")),
                                              DataReader.GetDecimal(DataReader.GetOrdinal(detail_alias + "_taxe2")),
                                              date,
                (StatutVte)DataReader.GetInt32(DataReader.GetOrdinal(detail_alias + "_statutvte")));
        }
        #endregion

        #region Methodes publiques

        /// <summary>
        /// Can be negative when cancellation was reduced; for example, origin 1 and current 3 give
        /// 2. LigneCommandeClient.AnnulationDiff adds only positive values.
        /// </summary>
        internal int AnnulationDiff
        {
            get { return _CurrentData.Qte_annul - _OriginData.Qte_annul; }
        }

        /// <summary>
        /// Retourne les instructions nécessaires à la sauvegarde en SI
        /// </summary>
        /// <returns>Retourne null si aucune sauvegarde n'est nécessaire.</returns>
        public Instructions Sauvegarde(string No_CritMod, string No_Magasin)
        {
            // Checked before any work so that no instruction is built for a detail without a size;
            // the exception names the parameter "Taille".
            if (_Taille == null || _Taille.NoLibTaille == "")
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "Taille");
            Instructions instructions = null;
            _HasBeenModified = false;
            // Insert path for a detail with no stored row.
            if (_NoDetail == "")
            {
                // A new detail whose remaining quantity is zero or less produces no row; for
                // example, ordered 2 and cancelled 2 give 0, so null is returned and
                // HasBeenModified stays false.
                if (_CurrentData.Qte_cde - _CurrentData.Qte_exp - _CurrentData.Qte_annul > 0)//En cas de drag and drop, les détails se cumulent comme si on partait d'un panier vide pour le client d'où la correction de cette règle.
                {
                    _HasBeenModified = true;
                    // Article instruction built from the model, store and size, and linked to the
                    // insert through its id on the following lines; it is added before the insert.
                    InstArticle instarticle = new InstArticle(No_CritMod, No_Magasin, _Taille.NoLibTaille);
                    // For a retrocession the current snapshot itself is changed, so after saving
                    // Qte_exp reads as equal to Qte_cde.
                    if (_LigneCdeClient._CommandeClient.CdeClient == TypeCdeClient.Retrocession)
                        _CurrentData.Qte_exp = _CurrentData.Qte_cde;
                    // When called from LigneCommandeClient.Sauvegarde for a new line, NoLigne is
                    // still empty and these instructions end up nested inside that line's insert.
                    InstructionInsert insert = new InstructionInsert("si_detcdecli",
                        new Field("no_si_ligcdecli", _LigneCdeClient.NoLigne),
                        new Field("pvuttc", _CurrentData.Args.Pvuttc),
                        new Field("pvuttc_normal", _CurrentData.Args.Pvuttc_normal),
                        new Field("qte_cde", _CurrentData.Qte_cde),
                        new Field("qte_exp", _CurrentData.Qte_exp),
                        new Field("qte_annul", _CurrentData.Qte_annul),
                        new Field("taxe1", _CurrentData.Args.Taxe1),
                        new Field("taxe2", _CurrentData.Args.Taxe2),
                        new Field("date_pre", _CurrentData.Args.Date_Pre),
                        new Field("statutvte", (int)_CurrentData.Args.StatutVte));
                    instarticle.Liens.Add(insert.IdInsttruction);
                    instructions = new Instructions();
                    instructions.Add(instarticle);
                    instructions.Add(insert);
                }
            }
            else
            {
                // Update path: one Field is added for each column whose current value differs from
                // the origin.
                Fields fields = new Fields();
                if (_CurrentData.Args.Pvuttc != _OriginData.Args.Pvuttc)
                {
                    _HasBeenModified = true;
                    fields.Add(new Field("pvuttc", _CurrentData.Args.Pvuttc));
                }
                if (_CurrentData.Args.Pvuttc_normal != _OriginData.Args.Pvuttc_normal)
                {
                    _HasBeenModified = true;
                    fields.Add(new Field("pvuttc_normal", _CurrentData.Args.Pvuttc_normal));
                }
                if (_CurrentData.Qte_annul != _OriginData.Qte_annul)
                {
                    _HasBeenModified = true;
                    fields.Add(new Field("qte_annul", _CurrentData.Qte_annul));
                }
                if (_CurrentData.Qte_cde != _OriginData.Qte_cde)
                {
                    _HasBeenModified = true;
                    fields.Add(new Field("qte_cde", _CurrentData.Qte_cde));
                    // For a retrocession the stored qte_exp follows qte_cde, but here the
                    // in-memory Qte_exp is left unchanged, unlike on the insert path.
                    if (_LigneCdeClient._CommandeClient.CdeClient == TypeCdeClient.Retrocession)
                    {
                        fields.Add(new Field("qte_exp", _CurrentData.Qte_cde));
                    }

                }
                // Skipped for retrocessions because the block above already writes qte_exp. It
                // does not set _HasBeenModified, so a shipping-only change yields an update while
                // HasBeenModified stays false.
                if (_CurrentData.Qte_exp != _OriginData.Qte_exp && _LigneCdeClient._CommandeClient.CdeClient != TypeCdeClient.Retrocession)
                {
                    fields.Add(new Field("qte_exp", _CurrentData.Qte_exp));
                }
                if (_CurrentData.Args.Taxe1 != _OriginData.Args.Taxe1)
                {
                    _HasBeenModified = true;
                    fields.Add(new Field("taxe1", _CurrentData.Args.Taxe1));
                }
                if (_CurrentData.Args.Taxe2 != _OriginData.Args.Taxe2)
                {
                    _HasBeenModified = true;
                    fields.Add(new Field("taxe2", _CurrentData.Args.Taxe2));
                }
                if (_CurrentData.Args.Date_Pre != _OriginData.Args.Date_Pre)
                {
                    _HasBeenModified = true;
                    // A cleared date (MinValue) is written as the string "%nil%" instead of a date
                    // value.
                    if (_CurrentData.Args.Date_Pre != DateTime.MinValue)
                        fields.Add(new Field("date_pre", _CurrentData.Args.Date_Pre));
                    else
                        fields.Add(new Field("date_pre", "%nil%"));
                }
                if (_CurrentData.Args.StatutVte != _OriginData.Args.StatutVte)
                {
                    _HasBeenModified = true;
                    fields.Add(new Field("statutvte", (int)_CurrentData.Args.StatutVte));
                }
                // With no changed column, instructions stays null. Otherwise the line link is
                // always included, and the update is keyed on _NoDetail.
                if (fields.Count > 0)
                {
                    fields.Add(new Field("no_si_ligcdecli", _LigneCdeClient.NoLigne));
                    InstructionUpdate update = new InstructionUpdate("si_detcdecli", fields,_NoDetail);
                    instructions = new Instructions();
                    instructions.Add(update);
                }
            }
            // Null means nothing to save; LigneCommandeClient.Sauvegarde skips null results.
            return instructions;
        }

        /// <summary>
        /// ajoute une quantite 
        /// </summary>
        /// <param name="qte">Quantite à ajouter</param>
        /// <param name="Args">Arguments supplémentaires</param>
        internal void AddQte(int qte, DetailCommandeClientArgs Args)
        {
            // Null Args keeps the current prices, taxes and status; Args.Date_Pre is never copied.
            if (Args != null)
            {
                _CurrentData.Args.Pvuttc = Args.Pvuttc;
                _CurrentData.Args.Pvuttc_normal = Args.Pvuttc_normal;
                _CurrentData.Args.Taxe1 = Args.Taxe1;
                _CurrentData.Args.Taxe2 = Args.Taxe2;
                _CurrentData.Args.StatutVte = Args.StatutVte;
            }
            // Cumulative and unchecked: shipped and cancelled quantities are untouched, and a
            // negative qte lowers the ordered quantity.
            _CurrentData.Qte_cde += qte;
        }

        /// <summary>
        /// Fixe la quantite 
        /// </summary>
        /// <param name="qte">Quantite à ajouter</param>
        /// <param name="Args">Argument supplémentaire</param>
        internal void FixeQte(int qte, DetailCommandeClientArgs Args)
        {
            // Same Args handling as AddQte.
            if (Args != null)
            {
                _CurrentData.Args.Pvuttc = Args.Pvuttc;
                _CurrentData.Args.Pvuttc_normal = Args.Pvuttc_normal;
                _CurrentData.Args.Taxe1 = Args.Taxe1;
                _CurrentData.Args.Taxe2 = Args.Taxe2;
                _CurrentData.Args.StatutVte = Args.StatutVte;
            }
            // Ordered quantity is overwritten and cancellation cleared; ordered 5 and cancelled 2,
            // then FixeQte(3), give ordered 3 and cancelled 0, so Qte_valide is 3.
            _CurrentData.Qte_cde = qte;
            _CurrentData.Qte_annul = 0;
        }

        /// <summary>
        /// Change la qte du detail
        /// </summary>
        /// <param name="qte">Quantite a Changer</param>
        /// <param name="Pv">Pv concernant la fiche</param>
        internal void ChangeQte(int qte, decimal Pv)
        {
            // qte is taken as the quantity still to deliver. Ordered is rebuilt as qte plus
            // shipped plus cancelled, so Qte_restante equals qte; qte 2, shipped 3 and cancelled 1
            // give ordered 6. Only Pvuttc changes among the prices.
            _CurrentData.Args.Pvuttc = Pv;
            _CurrentData.Qte_cde = qte + Qte_exp + Qte_annul;
        }

        /// <summary>
        /// Annule la provenance du détail pour s'assurer que maintenant, il fera partie d'une nouvelle ligne;
        /// </summary>
        internal void PasseEnNewDetail()
        {
            // Called for each detail by LigneCommandeClient.PasseEnNewLigne; the next Sauvegarde
            // inserts a new row with shipping at zero. Cancellation and the origin snapshot are
            // kept.
            _NoDetail = "";
            _CurrentData.Qte_exp = 0;
        }
        #endregion Methodes publiques
    }
}
