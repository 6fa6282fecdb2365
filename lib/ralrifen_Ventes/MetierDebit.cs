using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IOLicence;
using LoadResources;
using logger;
using norteRo;
using piu_ChangePrices;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using torbeZo;

namespace ralrifen_Ventes
{
    /// <summary>Statut d'une ligne de vente (detvte.statut) : une remise Permanent reste quand la quantité change.</summary>
    public enum StatutVte
    {
        [System.ComponentModel.Description("Normal")]
        Normal = 0,
        [System.ComponentModel.Description("Permanent")]
        Permanent = 1,
    }

    /// <summary>
    /// Metier Débit : un ticket de caisse (table ligvte) avec ses articles (detvte, MetierDebit.DetVte) et ses règlements (modreg,
    /// MetierDebit.ModReg), son vendeur et son caissier, le client (MetierCarteClient) et ses comptes, bons et cartes prépayées.
    ///
    /// Un débit se crée dans sa journée (MetierJourneeVente.CreateDebit), se remplit en caisse, puis :
    ///   Pause() le met en attente (ligvte.flag 1, lignes non validées, rien n'est signé) : il sera repris (RepriseDebit) ;
    ///   Sauvegarde(ctx) l'enregistre comme ticket validé : le rendu de monnaie et la part des remises du ticket sur chaque ligne
    ///   sont calculés, ses lignes validées (maj = 2 : le stock des articles suit), ses totaux par taux écrits, puis dans la même
    ///   transaction le ticket est signé NF525 (InsSignerVente, chaîné au ticket précédent du nœud), son grand total ticket écrit et
    ///   signé (InsGrandTotalNF525), les bons repris ou émis, les cartes prépayées vendues, payées ou rechargées et les compteurs de
    ///   la carte du client mis à jour.
    /// Un ticket signé ne change plus (son libellé seul) : il s'annule par un ticket d'annulation (Annuler), ou s'annule et se
    /// remplace (MetierJourneeVente.LoadCloneDebit).
    /// </summary>
    public partial class MetierDebit : CMetier
    {
        /// <summary>Erreur commune aux objets de vente.</summary>
        public static class CErrorCommon
        {
            /// <summary>Le débit n'a pas de vendeur.</summary>
            public const int AucunVendeur = 1;
        }

        /// <summary>Erreurs de contrôle d'un débit (CheckData), utilisables en case.</summary>
        public static class CErrorDebit
        {
            /// <summary>Un article vendu n'a pas de marque.</summary>
            public const int No_Marque1 = 2;
            /// <summary>Un article repris n'a pas de marque.</summary>
            public const int No_Marque2 = 3;
            /// <summary>Le client du débit n'a ni nom ni civilité.</summary>
            public const int No_Civilite = 4;
            /// <summary>Toutes les lignes ont une quantité nulle.</summary>
            public const int TotalDebitNul = 5;
            /// <summary>Des règlements sans article (hors mouvements de caisse, recharges, acomptes).</summary>
            public const int AucunArticle = 6;
            /// <summary>Un débit négatif remboursé par avoir sans client.</summary>
            public const int TotalDebitNegatif = 7;
            /// <summary>Les règlements ne soldent pas le débit (et l'excédent n'est pas rendu en espèces).</summary>
            public const int TotalNonSolde = 8;
            /// <summary>Une recharge de carte prépayée sans carte.</summary>
            public const int AchatDansReglement = 9;
            /// <summary>Un règlement qui demande un client (compte, avoir, remise de carte…) sans client.</summary>
            public const int ReglementAvecCarte = 10;
            /// <summary>Un règlement de montant nul.</summary>
            public const int AucunReglementAuto = 11;
            /// <summary>Un paiement par carte prépayée sans carte vendue, ou au-delà de sa valeur.</summary>
            public const int ReglementInterne = 12;
            /// <summary>Débit vide : ni article ni règlement.</summary>
            public const int DebitVide = 13;
            /// <summary>Un bon rendu en espèces : le rendu de monnaie dépasse les espèces reçues alors qu'un bon paie.</summary>
            public const int BonCadeauRembourseEspece = 14;
            /// <summary>Le règlement d'une commande (prépaiement) n'est pas soldé.</summary>
            public const int ReglementDeCommandeNonZerothis = 15;
            /// <summary>Aucun règlement alors que le débit n'est pas nul.</summary>
            public const int Aucun = 16;
        }

        /// <summary>Un vendeur (ou le caissier) du débit.</summary>
        public class Vendeur
        {
            public long No_Vendeur;
            public int Code_Vendeur;
            public string Nom = "";
            public string Prenom = "";

            /// <summary>Ce que montre la caisse du vendeur (ProcedureFormatage.PVendeur) : code, nom, prénom.</summary>
            public object[] GetAffichage()
            {
                return new object[] { Code_Vendeur.ToString(CultureInfo.InvariantCulture), Nom, Prenom };
            }

            public override string ToString()
            {
                return (Nom + " " + Prenom).Trim();
            }
        }

        /// <summary>Une ligne de compte du client (crédit, avoir, arrhes, acompte, chèque différé) : un règlement d'un débit passé.</summary>
        public class EnCompte
        {
            public DateTime Date_Vte;
            public decimal Rg;
            public string Type_Reg = "";
            public string Libelle = "";
            public DateTime Date_dif = DateTime.MinValue;
            public MetierJourneeVente.ApiReglement.eComportementReglement ComportementReglement;
        }

        /// <summary>Les comptes du client, avec leurs nombres et totaux par nature.</summary>
        public class EnComptes : List<EnCompte>
        {
            private readonly DateTime _DateVte;
            public int NBCredit { get; private set; }
            public int NBAvoir { get; private set; }
            public int NBArrhes { get; private set; }
            public int NBAcompte { get; private set; }
            public int NBChequeDif { get; private set; }
            public decimal TotalCredit { get; private set; }
            public decimal TotalAvoir { get; private set; }
            public decimal TotalArrhes { get; private set; }
            public decimal TotalAcompte { get; private set; }
            /// <summary>Total des chèques différés pas encore remis (date de remise après la date de vente).</summary>
            public decimal TotalCheDifRestant { get; private set; }

            public EnComptes(DateTime DateVte) { _DateVte = DateVte; }

            public new void Add(EnCompte Compte)
            {
                base.Add(Compte);
                MetierJourneeVente.ApiReglement.eComportementReglement Justif = Compte.ComportementReglement & MetierJourneeVente.ApiReglement.eComportementReglement.ExceptionJustificatif;
                if (Justif == MetierJourneeVente.ApiReglement.eComportementReglement.Avoir) { NBAvoir++; TotalAvoir += Compte.Rg; }
                else if (Justif == MetierJourneeVente.ApiReglement.eComportementReglement.Credit) { NBCredit++; TotalCredit += Compte.Rg; }
                else if (Justif == MetierJourneeVente.ApiReglement.eComportementReglement.Acompte) { NBAcompte++; TotalAcompte += Compte.Rg; }
                else if (Justif == MetierJourneeVente.ApiReglement.eComportementReglement.Arrhes) { NBArrhes++; TotalArrhes += Compte.Rg; }
                else if ((Compte.ComportementReglement & MetierJourneeVente.ApiReglement.eComportementReglement.ChequeDif) != 0)
                {
                    NBChequeDif++;
                    if (Compte.Date_dif > _DateVte) TotalCheDifRestant += Compte.Rg;
                }
            }
        }

        /// <summary>Un bon valable du client.</summary>
        public class OBon
        {
            public long No_Bon;
            public TType_Bon TypeBon;
            public string Code = "";
            /// <summary>Pourcentage des bons de remise en pourcentage, sinon null.</summary>
            public decimal? P100;
            public decimal Montant;
            /// <summary>DateTime.MaxValue : sans fin.</summary>
            public DateTime Date_Validite = DateTime.MaxValue;
            public DateTime Date_Emis;
        }

        private TClassTable _LigVte;
        private TClassTables _TDetVtes;
        private TClassTables _TModRegs;
        private readonly List<DetVte> _DetVtes = new List<DetVte>();
        private readonly List<ModReg> _ModRegs = new List<ModReg>();
        private readonly Dictionary<string, object> _VariablesLocales = new Dictionary<string, object>();
        private readonly List<MetierCarteClient.InfoCadeaux> _CadeauxChoisis = new List<MetierCarteClient.InfoCadeaux>();
        private readonly List<long> _CdeClis = new List<long>();
        private MetierJourneeVente _MetierJourneeVente;
        private ContexteMetier _Contexte;
        private MetierCarteClient _MetierCarteClient;
        private Vendeur _Vendeur = new Vendeur();
        private Vendeur _Caissier = new Vendeur();
        private EnComptes _Comptes;
        private List<OBon> _LBons;
        private List<MetierCPCarte> _LCPCarte;
        private bool _EnPause;
        private bool _Signe;
        /// <summary>Un débit en attente repris : sa ligne est hors de la liste des débits en attente (quarantaine) tant qu'il est en cours.</summary>
        private bool _Repris;
        /// <summary>Le ticket que ce débit remplace (annuler et modifier) et le motif de son annulation.</summary>
        private long? _No_Origine;
        private string _MotifOrigine = "";
        /// <summary>Pour un ticket d'annulation : le ticket annulé.</summary>
        private long? _No_Annule;
        /// <summary>Pour un débit qui remplace un ticket : ce que le ticket remplacé a pris aux cartes prépayées et les bons qu'il a repris (rendus par son annulation).</summary>
        internal readonly Dictionary<long, decimal> _CartesOrigine = new Dictionary<long, decimal>();
        internal readonly HashSet<long> _BonsOrigine = new HashSet<long>();

        /// <summary>Un débit lu (ligvte no_ligvte) ; le contexte reste celui de ses écritures sans contexte (Pause).</summary>
        public MetierDebit(ContexteMetier Contexte, long? No_LigVte)
        {
            _Constructeur();
            if (No_LigVte == null) return;
            object No_EntVte = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_entvte FROM ligvte WHERE no_ligvte = {0}", No_LigVte.Value));
            if (No_EntVte == null)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le débit {0} n'existe pas", No_LigVte.Value));
            _MetierJourneeVente = MetierJourneeVente._LoadEntVte(Contexte, Convert.ToInt64(No_EntVte, CultureInfo.InvariantCulture), false, true);
            Charger(Contexte, No_LigVte.Value);
        }

        internal MetierDebit(MetierJourneeVente Journee, ContexteMetier Contexte)
        {
            _Constructeur();
            _MetierJourneeVente = Journee;
            _Contexte = Contexte;
        }

        private void _Constructeur()
        {
            TransactionClient = true;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.SaisieInteractive;
            JobTypes = RepCommon.Constantes.JobTypes.Gestion;
            EvApresSauvegardeAvantCommit += _ApresEcriture;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _LigVte = new TClassTable(Parent, new Ref_LigVte(), ContexteCMetier);
            _TDetVtes = _LigVte.GetTables("detvte");
            _TModRegs = _LigVte.GetTables("modreg");
            _DetVtes.Clear();
            _ModRegs.Clear();
            return new TClassTable[] { _LigVte };
        }

        #region Lecture des champs
        internal static long? Long(TClassTable T, string Champ) { object V = T[Champ]; return V == null ? (long?)null : Convert.ToInt64(V, CultureInfo.InvariantCulture); }
        internal static int Int(TClassTable T, string Champ) { object V = T[Champ]; return V == null ? 0 : Convert.ToInt32(V, CultureInfo.InvariantCulture); }
        internal static decimal Dec(TClassTable T, string Champ) { object V = T[Champ]; return V == null ? 0m : Convert.ToDecimal(V, CultureInfo.InvariantCulture); }
        internal static string Str(TClassTable T, string Champ) { return T[Champ] as string ?? ""; }
        internal static bool Bool(TClassTable T, string Champ) { object V = T[Champ]; return V != null && (bool)V; }
        internal static DateTime? Date(TClassTable T, string Champ) { return (DateTime?)T[Champ]; }
        internal static decimal Arrondi(decimal Montant) { return decimal.Round(Montant, 2, MidpointRounding.AwayFromZero); }
        #endregion

        #region Création, lecture
        /// <summary>Un débit neuf : numéro, caissier (et vendeur), date, client aucun.</summary>
        internal void Initialiser(ContexteMetier Contexte, long N_Debit, long No_Caissier)
        {
            _Contexte = Contexte;
            _LigVte["no_entvte"] = _MetierJourneeVente.GetEntVteNoEntVte();
            _LigVte["n_debit"] = N_Debit;
            _LigVte["date"] = _MetierJourneeVente.GetEntVteDateVte();
            _LigVte["no_monnaies"] = _MetierJourneeVente.GetNoMonnaies();
            _LigVte["symbole"] = _MetierJourneeVente.GetSymboleMonnaire();
            bool Exterieur = _MetierJourneeVente.Exterieur || _MetierJourneeVente.IsMagasinExterieur() || _MetierJourneeVente.GetEntVteDateVte() != DateTime.Today;
            _LigVte["typevente"] = Exterieur ? 1 : 0;
            if (Contexte.UserParams != null && !string.IsNullOrEmpty(Contexte.UserParams.No_Profil))
                _LigVte["no_profil"] = Convert.ToInt64(Contexte.UserParams.No_Profil, CultureInfo.InvariantCulture);
            _Caissier = LireVendeur(Contexte, No_Caissier);
            _LigVte["no_caissier"] = No_Caissier;
            _AppliqueVendeur(_Caissier);
        }

        /// <summary>Lit le débit no_ligvte (ses lignes et règlements actifs), son client et ses vendeurs.</summary>
        internal void Charger(ContexteMetier Contexte, long No_LigVte)
        {
            _Contexte = Contexte;
            Load(Contexte,
                new ChampWhere("ligvte", string.Format(CultureInfo.InvariantCulture, "ligvte.no_ligvte = {0}", No_LigVte)),
                new ChampWhere("detvte", "detvte.quarantaine = 0", "detvte.ordre, detvte.no_detvte"),
                new ChampWhere("modreg", "modreg.quarantaine = 0", "modreg.ordre, modreg.no_modreg"));
            if (_LigVte.IsCreation)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le débit {0} n'existe pas", No_LigVte));
            _ApresLecture(Contexte);
        }

        private void _ApresLecture(ContexteMetier Contexte)
        {
            _DetVtes.Clear();
            foreach (TClassTable T in _TDetVtes)
                if (!T.A_Supprimer && Int(T, "quarantaine") == 0) _DetVtes.Add(new DetVte(this, T, Contexte));
            _ModRegs.Clear();
            foreach (TClassTable T in _TModRegs)
                if (!T.A_Supprimer && Int(T, "quarantaine") == 0) _ModRegs.Add(new ModReg(this, T, Contexte));
            _Signe = !string.IsNullOrEmpty(_LigVte["signature"] as string);
            _EnPause = (Int64Flag & 1) != 0;
            _No_Annule = Long(_LigVte, "no_ligvteann");
            _Caissier = Long(_LigVte, "no_caissier") == null ? new Vendeur() : LireVendeur(Contexte, Long(_LigVte, "no_caissier").Value);
            _Vendeur = new Vendeur
            {
                No_Vendeur = Long(_LigVte, "no_vendeur") ?? 0,
                Code_Vendeur = Int(_LigVte, "code_vendeur"),
                Nom = Str(_LigVte, "nom_vendeur"),
                Prenom = Str(_LigVte, "prenom_vendeur"),
            };
            if (Long(_LigVte, "no_carte") != null || Long(_LigVte, "no_membre") != null)
                _AttacheCarte(Contexte, MetierCarteClient.Charger(Contexte, Long(_LigVte, "no_carte"), Long(_LigVte, "no_membre")), false);
        }

        /// <summary>Le débit no_ligvte avec sa journée ; null s'il n'existe pas.</summary>
        public static MetierDebit LoadLigVte(ContexteMetier Contexte, long No_LigVte, bool Exterieur, bool HorsPoste)
        {
            MetierJourneeVente Journee = MetierJourneeVente.LoadLigVte(Contexte, No_LigVte, Exterieur, HorsPoste);
            if (Journee.IsCreation()) return null;
            return Journee.LoadDebit(Contexte, No_LigVte);
        }

        /// <summary>Les débits dont l'étiquette (ligvte.tag) ressemble au motif (LIKE), dans leurs journées.</summary>
        public static List<MetierDebit> LoadTag(ContexteMetier Contexte, string Tag, bool Exterieur, bool HorsPoste)
        {
            List<long> Nos = new List<long>();
            Contexte.SQLReader(string.Format("SELECT no_ligvte FROM ligvte WHERE tag LIKE '{0}' AND quarantaine = 0 ORDER BY no_ligvte", StringSQL.AddSlash(Tag)),
                Ligne => Nos.Add(Ligne.DataReader.GetInt64(0)));
            List<MetierDebit> Debits = new List<MetierDebit>();
            foreach (long No in Nos)
            {
                MetierDebit Debit = LoadLigVte(Contexte, No, Exterieur, HorsPoste);
                if (Debit != null) Debits.Add(Debit);
            }
            return Debits;
        }

        /// <summary>Le vendeur (table vendeur) de ce numéro.</summary>
        internal static Vendeur LireVendeur(ContexteMetier Contexte, long No_Vendeur)
        {
            Vendeur V = new Vendeur { No_Vendeur = No_Vendeur };
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT code_vendeur, nom, prenom FROM vendeur WHERE no_vendeur = {0}", No_Vendeur), Ligne =>
            {
                V.Code_Vendeur = Ligne.DataReader.GetInt32(0);
                V.Nom = Ligne.DataReader.GetString(1);
                V.Prenom = Ligne.DataReader.GetString(2);
            });
            return V;
        }

        private void _AppliqueVendeur(Vendeur V)
        {
            _Vendeur = V;
            _LigVte["no_vendeur"] = V.No_Vendeur;
            _LigVte["code_vendeur"] = V.Code_Vendeur;
            _LigVte["nom_vendeur"] = V.Nom;
            _LigVte["prenom_vendeur"] = V.Prenom;
        }

        /// <summary>Un contexte pour les écritures appelées sans contexte : le pool et l'utilisateur de celui du débit.</summary>
        internal ContexteMetier Contexte
        {
            get
            {
                ContexteMetier Origine = _Contexte ?? _MetierJourneeVente.Contexte;
                ContexteMetier Ctx = new ContexteMetier(new ProgressTraitment(Logs, GetType().Name), Origine.Pool);
                Ctx.UserParams = Origine.UserParams;
                Ctx.Rights = Origine.Rights;
                Ctx.IOLicence = Origine.IOLicence;
                return Ctx;
            }
        }

        /// <summary>Reprend le débit dans la journée : il redevient modifiable ; les comptes du client et les remises sont relus.</summary>
        internal void Reprise(ContexteMetier Contexte, MetierJourneeVente Journee)
        {
            if (_Signe)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le ticket {0} est enregistré : il ne peut être repris", GetCodeTicket()));
            _MetierJourneeVente = Journee;
            _Contexte = Contexte;
            if (_EnPause && GetLigVteNoLigVte() != null && !_Repris)
            {
                // Le débit quitte l'attente : il n'est plus proposé aux autres reprises ; remis en attente ou enregistré, sa ligne revient ;
                // abandonné (annulation de la saisie), il ne revient pas.
                Instructions Ins = new Instructions();
                Ins.Add(new InstSQL(string.Format(CultureInfo.InvariantCulture,
                    "UPDATE ligvte SET quarantaine = 1 WHERE no_ligvte = {0} AND quarantaine = 0 AND COALESCE(signature, '') = ''", GetLigVteNoLigVte().Value)));
                Contexte.SendToReplicateur(Ins, RepPriorities, JobTypes);
                _Repris = true;
            }
            if (_MetierCarteClient != null) _AttacheCarte(Contexte, _MetierCarteClient, false);
            RecalculRemisesAuto();
        }
        #endregion

        #region Propriétés du débit
        public MetierJourneeVente MetierJourneeVente { get { return _MetierJourneeVente; } }
        public MetierCarteClient MetierCarteClient { get { return _MetierCarteClient; } }
        public EnComptes Comptes { get { return _Comptes; } }
        public List<OBon> LBons { get { return _LBons; } }
        public List<MetierCPCarte> LCPCarte { get { return _LCPCarte; } }

        private long Int64Flag { get { return Long(_LigVte, "flag") ?? 0; } }

        public long? GetLigVteNoLigVte() { return Long(_LigVte, "no_ligvte"); }
        public long? GetLigVteNDebit() { return Long(_LigVte, "n_debit"); }
        public string GetLigVteLibelle() { return Str(_LigVte, "libelle"); }
        public void SetLigVteLibelle(string Libelle) { if (Libelle != GetLigVteLibelle()) _LigVte["libelle"] = Libelle ?? ""; }
        public string GetLigVteTag() { return Str(_LigVte, "tag"); }
        public void SetLigVteTag(string Tag) { _LigVte["tag"] = Tag ?? ""; }
        public string GetLigVteCodePostal() { return Str(_LigVte, "code_postal"); }
        public void SetLigVteCodePostal(string CodePostal) { _LigVte["code_postal"] = (CodePostal ?? "").Trim(); }
        public DateTime? GetLigVteHeure() { return Date(_LigVte, "heure"); }
        public decimal GetLigVtePvtTtc() { return Dec(_LigVte, "pvtttc"); }
        public string GetLigVteMontantParTaux() { return Str(_LigVte, "montantpartaux"); }
        /// <summary>La signature NF525 du ticket (sa troisième partie), vide s'il n'est pas signé.</summary>
        public string GetLigVteSignature()
        {
            string[] Parties = (Str(_LigVte, "signature")).Split('\t');
            return Parties.Length == 3 ? Parties[2] : "";
        }
        /// <summary>Le numéro NF525 du ticket (Signature.FormatNF525DocumentTicket), vide s'il n'est pas écrit.</summary>
        public string GetCodeTicket() { return GetLigVteNoLigVte() == null ? "" : Signature.FormatNF525DocumentTicket(GetLigVteNoLigVte().Value); }
        /// <summary>Le ticket annulé par ce ticket d'annulation (null sinon).</summary>
        public long? GetLigVteNoLigVteAnn() { return Long(_LigVte, "no_ligvteann"); }
        /// <summary>Le ticket que ce ticket remplace (annuler et modifier), null sinon.</summary>
        public long? GetLigVteNoLigVteModif() { return Long(_LigVte, "no_ligvtemodif"); }
        /// <summary>Vrai si le débit est en attente.</summary>
        public bool GetLigVteDebitEnAttente() { return (Int64Flag & 1) != 0; }
        /// <summary>Vente extérieure (magasin extérieur ou date différée) : pas de ticket, d'afficheur ni de tiroir.</summary>
        public bool GetLigVteExterieur() { return (Int(_LigVte, "typevente") & 1) != 0; }
        /// <summary>Débit de correction (ligvte.flag 2).</summary>
        public bool IsCorrection() { return (Int64Flag & 2) != 0; }
        /// <summary>Vente internet (ligvte.flag 4).</summary>
        public void SetVenteInternet(bool Internet) { _LigVte["flag"] = Internet ? Int64Flag | 4 : Int64Flag & ~4L; }
        /// <summary>Vrai si le ticket est annulé.</summary>
        public bool IsAnnule() { return Bool(_LigVte, "annulation"); }
        /// <summary>Vrai si le débit est un ticket enregistré et signé.</summary>
        public bool IsSigne() { return _Signe; }
        /// <summary>Le ticket est envoyé par courriel au client.</summary>
        public bool IsPostEMail { get { return _MetierCarteClient != null && _MetierCarteClient.IsPostEMail; } }

        public Vendeur GetVendeur() { return _Vendeur; }
        public Vendeur GetCaissier() { return _Caissier; }

        /// <summary>Change le vendeur principal du débit (et celui des lignes qui avaient l'ancien).</summary>
        public void SetVendeur(ContexteMetier Contexte, long No_Vendeur)
        {
            long Ancien = _Vendeur.No_Vendeur;
            _AppliqueVendeur(LireVendeur(Contexte, No_Vendeur));
            foreach (DetVte D in _DetVtes)
                if (D.No_Vendeur == null || D.No_Vendeur.Value == Ancien) D.SetNoVendeur(No_Vendeur);
        }

        public void SetVariableLocal(string Nom, object Valeur)
        {
            lock (_VariablesLocales)
            {
                if (Valeur == null) _VariablesLocales.Remove(Nom);
                else _VariablesLocales[Nom] = Valeur;
            }
        }

        public object GetVariableLocal(string Nom)
        {
            lock (_VariablesLocales)
            {
                object V;
                return _VariablesLocales.TryGetValue(Nom, out V) ? V : null;
            }
        }

        /// <summary>Les commandes clients dont le débit reprend des lignes.</summary>
        public void AddCdeClis(long No_Cde)
        {
            if (!_CdeClis.Contains(No_Cde)) _CdeClis.Add(No_Cde);
        }

        public List<long> GetCdeClis() { return new List<long>(_CdeClis); }

        /// <summary>Ce qu'est le débit, pour les journaux (audit NF525 de son annulation…).</summary>
        public StringBuilder InfoVente()
        {
            StringBuilder Info = new StringBuilder();
            Info.Append(LoadPack.StringFormat("Débit {0} du {1:d} magasin {2} caisse {3}", (GetLigVteNDebit() ?? 0) >> 14, _MetierJourneeVente.GetEntVteDateVte(),
                _MetierJourneeVente.GetCodeMagasin(), _MetierJourneeVente.GetEntVteCaisse()));
            if (GetLigVteNoLigVte() != null) Info.Append(LoadPack.StringFormat(", ticket {0}", GetCodeTicket()));
            Info.Append(LoadPack.StringFormat(", caissier {0}, {1} ligne(s), total {2}, réglé {3}", _Caissier, _DetVtes.Count,
                GetTotalDetail().ToString("0.00", CultureInfo.InvariantCulture), GetTotalReg().ToString("0.00", CultureInfo.InvariantCulture)));
            foreach (DetVte D in _DetVtes)
                Info.AppendFormat(CultureInfo.InvariantCulture, "; {0} x {1} = {2:0.00}", D.QT_Vte, D.Code != "" ? D.Code : D.Libelle, D.PVT);
            foreach (ModReg M in _ModRegs)
                Info.AppendFormat(CultureInfo.InvariantCulture, "; {0} {1:0.00}", M.Type_Reg, M.Rg);
            return Info;
        }

        /// <summary>Les droits qu'il faut pour finir le débit (l'invite de droits les demande ; superviseur possible).</summary>
        public List<QDroit> GetDroit()
        {
            List<QDroit> Droits = new List<QDroit>();
            Droits.Add(new QDroit(CSTRights.Vendre, CSTRights.Vendre, LoadPack.Translate("Vendre")));
            if (IsClone || _No_Origine != null)
                Droits.Add(new QDroit(CSTRights.VenteElectroniqueSaisie, CSTRights.VenteElectronique, LoadPack.Translate("Modifier un ticket enregistré")));
            return Droits;
        }
        #endregion

        #region Lignes
        /// <summary>Les lignes du débit.</summary>
        public List<DetVte> GetDetVtes()
        {
            return new List<DetVte>(_DetVtes);
        }

        internal void _Retire(DetVte D)
        {
            _DetVtes.Remove(D);
            RecalculRemisesAuto();
        }

        internal DetVte _NouvelleLigne(ContexteMetier Contexte)
        {
            TClassTable T = _TDetVtes.AddNewClassTable();
            T["ordre"] = _DetVtes.Count == 0 ? 1 : _DetVtes.Max(D => D.Ordre) + 1;
            T["no_vendeur"] = _Vendeur.No_Vendeur;
            T["date_vte"] = _MetierJourneeVente.GetEntVteDateVte();
            DetVte Ligne = new DetVte(this, T, null);
            _DetVtes.Add(Ligne);
            return Ligne;
        }

        /// <summary>Ajoute l'article de ce code (code barre, code interne ou référence) ; un code inconnu est vendu sans article.</summary>
        public DetVte AddDetail(ContexteMetier Contexte, string Code, QueVeuxTu.TAction Action, int Qte, decimal? Pv)
        {
            return AddDetail(Contexte, null, null, Code, Action, Qte, Pv);
        }

        /// <summary>
        /// Ajoute un article (déclinaison et taille ; sinon cherché par son code) : prix du magasin (ou Pv), démarque en cours si
        /// les promotions sont actives, taxe du modèle. Sans article trouvé, la ligne est une vente sans article au prix Pv.
        /// Action : Avoirs reprend l'article (quantité négative), Offerts l'offre (prix nul).
        /// </summary>
        public DetVte AddDetail(ContexteMetier Contexte, long? No_Critmod, long? No_LibTaille, string Code, QueVeuxTu.TAction Action, int Qte, decimal? Pv)
        {
            _Contexte = _Contexte ?? Contexte;
            Code = (Code ?? "").Trim();
            if (No_Critmod == null && Code != "")
                Contexte.SQLReader(string.Format("SELECT cc.no_critmod, cc.no_libtaille FROM code AS c JOIN critcode AS cc ON (cc.no_code = c.no_code AND cc.quarantaine = 0) " +
                    "WHERE c.code = '{0}' AND c.quarantaine = 0 AND c.type <> 2 ORDER BY cc.no_critmod, cc.no_libtaille LIMIT 1", StringSQL.AddSlash(Code)), L =>
                {
                    No_Critmod = L.DataReader.GetInt64(0);
                    No_LibTaille = L.DataReader.GetInt64(1);
                });
            DetVte Ligne = _NouvelleLigne(Contexte);
            Ligne.InitialiserArticle(Contexte, No_Critmod, No_LibTaille, Code, Action, Qte == 0 ? 1 : Qte, Pv);
            RecalculRemisesAuto();
            return Ligne;
        }

        /// <summary>Vente sans article dans une sous-famille : libellé et taxe de la sous-famille, prix Pv (à saisir s'il est nul).</summary>
        public DetVte AddDetail(ContexteMetier Contexte, long? No_Sous_Famille, int Qte, decimal? Pv)
        {
            _Contexte = _Contexte ?? Contexte;
            DetVte Ligne = _NouvelleLigne(Contexte);
            Ligne.InitialiserSousFamille(Contexte, No_Sous_Famille, Qte == 0 ? 1 : Qte, Pv);
            RecalculRemisesAuto();
            return Ligne;
        }

        /// <summary>Le groupe de taxe des ventes sans article (option de vente TaxeVenteDefaut).</summary>
        internal static long? GroupeTaxeDefaut()
        {
            long No;
            return long.TryParse(ParamVente.OptionVente.TaxeVenteDefaut, NumberStyles.Integer, CultureInfo.InvariantCulture, out No) ? No : (long?)null;
        }

        /// <summary>Coefficient (1 + taux) et code de la TVA du groupe de taxe dans le pays du magasin à la date de vente ; 1 sans taxe.</summary>
        internal static void LireTaxe(ContexteMetier Contexte, long? No_Groupe_Taxe, long? No_Pays, DateTime Date, out decimal Taxe1, out int Code_Tva)
        {
            decimal T = 1m;
            int C = 0;
            if (No_Groupe_Taxe != null)
                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT 1 + COALESCE(tt.taux, 0), g.code_tva FROM groupe_taxe AS g LEFT JOIN taxe AS t ON (t.no_groupe_taxe = g.no_groupe_taxe AND t.ordre = 1 AND t.quarantaine = 0{1}) " +
                    "LEFT JOIN tauxtaxe AS tt ON (tt.no_taxe = t.no_taxe AND tt.quarantaine = 0 AND '{2}' BETWEEN tt.date_debut AND tt.date_fin) " +
                    "WHERE g.no_groupe_taxe = {0} ORDER BY tt.date_debut DESC NULLS LAST LIMIT 1",
                    No_Groupe_Taxe.Value, No_Pays == null ? "" : " AND t.no_pays = " + No_Pays.Value.ToString(CultureInfo.InvariantCulture), StringSQL.FormatSQLDate(Date)), L =>
                {
                    T = L.DataReader.GetDecimal(0);
                    C = L.DataReader.GetInt32(1);
                });
            Taxe1 = T;
            Code_Tva = C;
        }

        public decimal GetTotalDetail()
        {
            return _DetVtes.Sum(D => D.PVT);
        }

        /// <summary>Nombre d'articles (somme des quantités).</summary>
        public int GetTotalQte()
        {
            return _DetVtes.Sum(D => D.QT_Vte);
        }

        /// <summary>Ajoute les lignes du groupe : édite ensemble les lignes de même article (une par déclinaison, taille et prix).</summary>
        public void AddGroupeEdit()
        {
            List<DetVte> Vues = new List<DetVte>();
            foreach (DetVte D in new List<DetVte>(_DetVtes))
            {
                DetVte Meme = Vues.FirstOrDefault(V => V.IsCritMod && V.No_CritMod == D.No_CritMod && V.No_LibTaille == D.No_LibTaille && V.PVS == D.PVS
                    && V.Statut == D.Statut && !V.IsDonneeCarteInterne && !D.IsDonneeCarteInterne && V.Defectueux == D.Defectueux && Math.Sign(V.QT_Vte) == Math.Sign(D.QT_Vte));
                if (Meme == null) { Vues.Add(D); continue; }
                Meme.QT_Vte = Meme.QT_Vte + D.QT_Vte;
                D.Remove();
            }
        }
        #endregion

        #region Règlements
        /// <summary>Les règlements du débit ; Tous : avec le rendu de monnaie ; Filtre : ceux qui ont ce comportement.</summary>
        public List<ModReg> GetModRegs(bool Tous = false, ComportementReglement? Filtre = null)
        {
            return _ModRegs.Where(M => (Tous || !M.IsRendu) && (Filtre == null || MetierJourneeVente.AComportement(M.ComportementReglement, Filtre.Value))).ToList();
        }

        /// <summary>Total des règlements (hors rendu) ; Filtre : de ceux qui ont ce comportement.</summary>
        public decimal GetTotalReg(ComportementReglement? Filtre = null)
        {
            return GetModRegs(false, Filtre).Sum(M => M.Rg);
        }

        /// <summary>Le premier règlement qui a ce comportement (et ce genre), null s'il n'y en a pas.</summary>
        public ModReg RechercherReg(ComportementReglement Comportement, TypeReglement? Type = null)
        {
            return GetModRegs().FirstOrDefault(M => MetierJourneeVente.AComportement(M.ComportementReglement, Comportement) && (Type == null || M.TypeReglement == Type.Value));
        }

        /// <summary>La remise (règlement de remise) qui a ce comportement, null s'il n'y en a pas.</summary>
        public ModReg RechercherRemise(ComportementReglement Comportement)
        {
            return GetModRegs().FirstOrDefault(M => M.IsRemise && MetierJourneeVente.AComportement(M.ComportementReglement, Comportement));
        }

        /// <summary>Tous les règlements de ce mode de règlement (le numéro, ou le code de l'énumération donnée).</summary>
        public List<ModReg> GetAllPayements(Enum Type)
        {
            MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(Type.ToString());
            return R == null ? new List<ModReg>() : GetModRegs(true).Where(M => M.No_Reglement == R.No_Reglement).ToList();
        }

        internal ModReg _NouveauReglement(MetierJourneeVente.Reglement Reglement)
        {
            TClassTable T = _TModRegs.AddNewClassTable();
            T["no_reglement"] = Reglement.No_Reglement;
            T["ordre"] = _ModRegs.Count == 0 ? 1 : _ModRegs.Max(M => M.Ordre) + 1;
            T["taux"] = Reglement.Taux;
            ModReg M2 = new ModReg(this, T, null);
            _ModRegs.Add(M2);
            return M2;
        }

        internal void _Retire(ModReg M)
        {
            _ModRegs.Remove(M);
        }

        /// <summary>Le reste à payer (total des lignes moins les règlements).</summary>
        public decimal GetResteAPayer()
        {
            return GetTotalDetail() - GetTotalReg();
        }

        /// <summary>
        /// Ajoute un règlement de ce mode : Montant, sinon Pourcentage (fraction : 0,10 pour 10 %) du débit (des lignes pour une remise,
        /// du reste à payer sinon), sinon le reste à payer. Un mode inconnu rend null.
        /// </summary>
        public ModReg AddModReg(long No_Reglement, decimal? Montant = null, decimal? Pourcentage = null)
        {
            MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(No_Reglement);
            return R == null ? null : _AddModReg(R, Montant, Pourcentage);
        }

        /// <summary>Ajoute un règlement du mode de ce code (« es », « cb »…) ; voir AddModReg(long…).</summary>
        public ModReg AddModReg(string Type_Reg, decimal? Montant = null, decimal? Pourcentage = null)
        {
            MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(Type_Reg);
            return R == null ? null : _AddModReg(R, Montant, Pourcentage);
        }

        private ModReg _AddModReg(MetierJourneeVente.Reglement R, decimal? Montant, decimal? Pourcentage)
        {
            ModReg M = _NouveauReglement(R);
            if ((R.ComportementReglement & ComportementReglement.PourcentageRemise) != 0 && Montant == null)
            {
                decimal P = Pourcentage ?? R.P100 / 100m;
                if (P != 0m) M.SetP100Remise(P);
                else M.SetMontant(0m);
            }
            else if (Montant != null)
                M.SetMontant(Montant.Value);
            else if (Pourcentage != null)
                M.SetMontant(Arrondi(GetResteAPayer() * Pourcentage.Value));
            else
                M.SetMontant(Math.Max(GetResteAPayer(), (R.ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Avoir ? GetResteAPayer() : 0m));
            return M;
        }

        /// <summary>
        /// Le change à rendre, en négatif comme le règlement de rendu (la caisse en montre l'opposé) : moins l'excédent des règlements
        /// s'il ne dépasse pas les espèces reçues ; 0 sinon.
        /// </summary>
        public decimal GetRenduMonnaies()
        {
            decimal Exces = GetTotalReg() - GetTotalDetail();
            if (Exces <= 0m) return 0m;
            decimal Especes = GetModRegs().Where(M => M.TypeReglement == TypeReglement.Especes).Sum(M => M.Rg);
            return Exces <= Especes ? -Exces : 0m;
        }

        /// <summary>Vrai si le débit est soldé (règlements = total, ou excédent rendu en espèces) et n'est pas vide.</summary>
        public bool IsEquilibrer()
        {
            if (IsVide()) return false;
            decimal Ecart = GetTotalReg() - GetTotalDetail();
            return Math.Abs(Ecart) < 0.005m || (Ecart > 0m && GetRenduMonnaies() == -Ecart);
        }

        /// <summary>Vrai si le débit n'a ni ligne ni règlement.</summary>
        public bool IsVide()
        {
            return _DetVtes.Count == 0 && GetModRegs().Count == 0;
        }

        /// <summary>Vrai si un règlement a été validé par le TPE.</summary>
        public bool IsVerrouTPE()
        {
            return _ModRegs.Any(M => M.IsVerrouTPE);
        }

        /// <summary>Vrai si le tiroir s'ouvre à la fin du débit : un règlement en espèces ou par chèque, ou du change rendu.</summary>
        public bool IsOpenTiroir()
        {
            return !GetLigVteExterieur() && GetModRegs(true).Any(M => M.TypeReglement == TypeReglement.Especes || M.TypeReglement == TypeReglement.Cheque);
        }

        /// <summary>Le mode de règlement en espèces de la dernière journée de vente lue (null si aucune ne l'a été).</summary>
        public static MetierJourneeVente.Reglement GetEspece()
        {
            return MetierJourneeVente.DerniereReglementEspeces();
        }
        #endregion

        #region Impressions
        /// <summary>
        /// Compte une impression du ticket enregistré : la première (0) est le ticket, les suivantes (1, 2…) des duplicatas. Chaque
        /// impression est écrite (duplicataticket : rang, sans prix, heure, profil) et signée dans sa chaîne NF525. Rend le rang.
        /// </summary>
        public int CompteTicket(ContexteMetier Contexte, bool SansPrix = false)
        {
            if (GetLigVteNoLigVte() == null || !_Signe)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.Translate("Seul un ticket enregistré s'imprime"));
            string No = GetLigVteNoLigVte().Value.ToString(CultureInfo.InvariantCulture);
            MagicField NoDuplicata = new MagicField("no_duplicataticket");
            Fields F = new Fields
            {
                NoDuplicata, new NumField("no_ligvte", No), new NumField("ticket", "(SELECT COUNT(*) FROM duplicataticket WHERE no_ligvte = " + No + ")"),
                new Field("sansprix", SansPrix), new NumField("heure", "date_trunc('second', localtimestamp)"),
            };
            if (Contexte.UserParams != null && !string.IsNullOrEmpty(Contexte.UserParams.No_Profil))
                F.Add(new NumField("no_profil", Convert.ToInt64(Contexte.UserParams.No_Profil, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
            Instructions Ins = new Instructions();
            Ins.Add(new InstSQL("SELECT pg_advisory_xact_lock(hashtext('duplicataticket:" + No + "'))"));
            Ins.Add(new InsInsertMagic("duplicataticket", F));
            Ins.Add(new InsSignerVente("duplicataticket", NoDuplicata));
            NoReturns Retours = Contexte.SendToReplicateur(Ins, RepPriorities, JobTypes);
            return Convert.ToInt32(Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT ticket FROM duplicataticket WHERE no_duplicataticket = {0}", Retours.ReturnNo_Interne("duplicataticket"))), CultureInfo.InvariantCulture);
        }
        #endregion

        #region Contrôle
        [ErreurAttribut(@"1 : Le débit n'a pas de vendeur
                         2 : Un article vendu n'a pas de marque
                         3 : Un article repris n'a pas de marque
                         4 : Le client du débit n'a pas de nom
                         5 : Toutes les lignes ont une quantité nulle
                         6 : Des règlements sans article
                         7 : Un débit négatif remboursé par avoir doit avoir un client
                         8 : Les règlements ne soldent pas le débit
                         9 : Une recharge de carte prépayée sans carte
                         10 : Ce règlement demande un client
                         11 : Un règlement a un montant nul
                         12 : Paiement par carte prépayée impossible (carte non vendue ou valeur insuffisante)
                         13 : Le débit est vide
                         14 : Un bon ne peut pas être rendu en espèces
                         15 : Le règlement de la commande n'est pas soldé
                         16 : Aucun règlement")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            // Un ticket signé ne change plus ; un ticket d'annulation reprend en négatif un ticket qui a été contrôlé.
            if (_Signe || _No_Annule != null) return Erreurs;
            if (IsVide())
            {
                Erreurs.Add(CErrorDebit.DebitVide);
                return Erreurs;
            }
            if (_LigVte["no_vendeur"] == null || Long(_LigVte, "no_vendeur") == 0) Erreurs.Add(CErrorCommon.AucunVendeur);
            if (_EnPause) return Erreurs;

            List<ModReg> Regs = GetModRegs();
            decimal Total = GetTotalDetail();
            if (_DetVtes.Count > 0 && _DetVtes.All(D => D.QT_Vte == 0)) Erreurs.Add(CErrorDebit.TotalDebitNul);
            if (_DetVtes.Count == 0 && Regs.Count > 0 && !Regs.Any(M => M.IsMouvementSansArticle)) Erreurs.Add(CErrorDebit.AucunArticle);
            if (_MetierCarteClient != null && _MetierCarteClient.GetCarteClientNoMembre() != null && _MetierCarteClient.GetMembreNom().Trim() == "")
                Erreurs.Add(CErrorDebit.No_Civilite);
            if (Regs.Count == 0 && Math.Abs(Total) >= 0.005m) Erreurs.Add(CErrorDebit.Aucun);
            else if (!IsEquilibrer()) Erreurs.Add(CErrorDebit.TotalNonSolde);
            if (Regs.Any(M => M.Rg == 0m && !M.IsRemise)) Erreurs.Add(CErrorDebit.AucunReglementAuto);
            bool Client = IsMembre();
            if (!Client && Regs.Any(M => M.DemandeClient)) Erreurs.Add(CErrorDebit.ReglementAvecCarte);
            if (Total < 0m && !Client && Regs.Any(M => M.IsEmissionAvoir)) Erreurs.Add(CErrorDebit.TotalDebitNegatif);
            if (Regs.Any(M => M.IsRecharge && M.No_CPCarte == null)) Erreurs.Add(CErrorDebit.AchatDansReglement);
            if (Regs.Any(M => M.IsPaiementCarteInterne && (M.MetierCPCarte == null || !M.MetierCPCarte.GetCPCarteVendue() || M.Rg > M.ValeurDisponible)))
                Erreurs.Add(CErrorDebit.ReglementInterne);
            // Un bon ne se rend pas : les bons repris ne dépassent pas le total du débit, plus les acomptes qu'il reçoit (un bon peut
            // payer l'acompte d'une commande : règlement d'acompte négatif, porté au compte du client).
            decimal AcomptesRecus = -Regs.Where(M => M.Rg < 0m && (M.ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Acompte).Sum(M => M.Rg);
            if (Regs.Any(M => M.IsBonRetour) && Regs.Where(M => M.IsBonRetour).Sum(M => M.Rg) > Total + AcomptesRecus + 0.005m)
                Erreurs.Add(CErrorDebit.BonCadeauRembourseEspece);
            return Erreurs;
        }
        #endregion

        #region Enregistrement
        /// <summary>
        /// Enregistre le débit comme ticket validé (voir la classe) ; un ticket déjà signé n'écrit que son libellé, sa signature
        /// étant vérifiée. Refusé dans une journée terminée ou clôturée.
        /// </summary>
        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            _Enregistrer(ContexteMetier, false);
        }

        /// <summary>Met le débit en attente : écrit sans être validé ni signé.</summary>
        public void Pause()
        {
            if (_Signe)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le ticket {0} est enregistré : il ne peut être mis en attente", GetCodeTicket()));
            if (IsVide()) return;
            _Enregistrer(Contexte, true);
        }

        private void _Enregistrer(ContexteMetier Contexte, bool Pause)
        {
            _MetierJourneeVente.VerifieOuverte(Contexte);
            bool EtaitEnPause = _EnPause;
            _EnPause = Pause;
            try
            {
                if (!_Signe) _Preparer(Pause);
                if (!Pause && !_Signe && _No_Origine != null)
                {
                    // Annuler et modifier : le ticket d'origine est annulé dans la même transaction, avant la signature du nouveau.
                    Contexte.Transaction(true);
                    MetierDebit Origine;
                    try
                    {
                        Origine = _MetierJourneeVente.LoadDebit(Contexte, _No_Origine.Value);
                        Origine._Annuler(Contexte, _MotifOrigine, Long(_LigVte, "n_debit") ?? 0);
                        base.Sauvegarde(Contexte, true);
                        Contexte.Commit();
                    }
                    catch
                    {
                        Contexte.RollBack();
                        throw;
                    }
                    Origine._JournaliserAnnulation(Contexte, _MotifOrigine);
                }
                else
                    base.Sauvegarde(Contexte, true);
            }
            catch
            {
                _EnPause = EtaitEnPause;
                throw;
            }
            _Repris = false;
            // Relit ce que la transaction a écrit hors de l'objet (signature).
            object Signee = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT signature FROM ligvte WHERE no_ligvte = {0}", GetLigVteNoLigVte() ?? 0));
            _LigVte.SetLecture("signature", Signee);
            _Signe = !string.IsNullOrEmpty(Signee as string);
            Contexte.Logs.Info(LoadPack.StringFormat(Pause ? "Débit mis en attente : {0}" : "Ticket enregistré : {0}", InfoVente()));
        }

        /// <summary>Calcule ce qui s'écrit du débit : rendu, parts des remises, totaux des lignes et du ticket, validation.</summary>
        private void _Preparer(bool Pause)
        {
            DateTime Maintenant = DateTime.Now;
            bool Annulation = _No_Annule != null;
            if (!Annulation) RecalculRemisesAuto();
            // Rendu de monnaie (en espèces).
            if (!Annulation)
                foreach (ModReg R in _ModRegs.Where(M => M.IsRendu).ToList()) R.Remove();
            if (!Pause && !Annulation)
            {
                decimal Rendu = GetRenduMonnaies();
                MetierJourneeVente.Reglement Especes = _MetierJourneeVente.GetReglementEspeces();
                if (Rendu < 0m && Especes != null)
                {
                    ModReg R = _NouveauReglement(Especes);
                    R.SetMontant(Rendu);
                    R.SetRendu();
                }
            }

            // Part des remises du ticket sur chaque ligne, au prorata des lignes positives (un ticket d'annulation garde celles du ticket annulé).
            decimal Remises = GetModRegs().Where(M => M.IsRemise).Sum(M => M.Rg);
            List<DetVte> Positives = Annulation ? new List<DetVte>() : _DetVtes.Where(D => D.PVT > 0m).ToList();
            decimal Base = Positives.Sum(D => D.PVT);
            decimal Reparti = 0m;
            if (!Annulation) foreach (DetVte D in _DetVtes) D.SetRemise(0m);
            for (int i = 0; i < Positives.Count && Base != 0m; i++)
            {
                decimal Part = i == Positives.Count - 1 ? Remises - Reparti : Arrondi(Remises * Positives[i].PVT / Base);
                Positives[i].SetRemise(Part);
                Reparti += Part;
            }

            SortedDictionary<decimal, decimal> ParTaux = new SortedDictionary<decimal, decimal>();
            decimal TotalTtc = 0m, TotalHt = 0m;
            foreach (DetVte D in _DetVtes)
            {
                D.CalculTotaux(Pause ? 0 : 2, Maintenant);
                TotalTtc += D.PVTTTC;
                TotalHt += D.PVTHT;
                decimal Montant;
                ParTaux.TryGetValue(D.Taxe1, out Montant);
                ParTaux[D.Taxe1] = Montant + D.PVTTTC;
            }
            _LigVte["pvtttc"] = TotalTtc;
            _LigVte["pvtht"] = TotalHt;
            _LigVte["n_ligne"] = _DetVtes.Count;
            _LigVte["montantpartaux"] = string.Join("|", ParTaux.Select(P => Signature.FormatNF525DocumentTaxe(P.Key) + ":" + Signature.FormatNF525DocumentDecimal(P.Value)));
            _LigVte["heure"] = Maintenant;
            _LigVte["date"] = _MetierJourneeVente.GetEntVteDateVte();
            _LigVte["flag"] = Pause ? Int64Flag | 1 : Int64Flag & ~1L;
            _LigVte["passage"] = Pause ? 0 : _No_Annule != null ? -1 : _DetVtes.Any(D => D.QT_Vte > 0) ? 1 : 0;
            if (_MetierCarteClient != null)
            {
                _LigVte["no_carte"] = _MetierCarteClient.GetCarteClientNoCarte();
                _LigVte["no_membre"] = _MetierCarteClient.GetCarteClientNoMembre();
                _LigVte["mailticket"] = _MetierCarteClient.IsPostEMail;
            }
            else
            {
                if (_LigVte["no_carte"] != null) _LigVte["no_carte"] = null;
                if (_LigVte["no_membre"] != null) _LigVte["no_membre"] = null;
            }
            if (_No_Origine != null) _LigVte["no_ligvtemodif"] = _No_Origine.Value;
            foreach (ModReg M in _ModRegs) M.Preparer();
        }

        /// <summary>Dans la transaction de l'enregistrement d'un ticket validé : signature NF525, grand total et effets du ticket.</summary>
        private void _ApresEcriture(object Sender, ContexteMetierNoReturnsEnTransactionEventArgs e)
        {
            if (_Repris)
            {
                Instructions Retour = new Instructions();
                Retour.Add(new InstSQL(string.Format(CultureInfo.InvariantCulture, "UPDATE ligvte SET quarantaine = 0 WHERE no_ligvte = {0}", GetLigVteNoLigVte().Value)));
                e.ContexteMetier.SendToReplicateur(Retour, RepPriorities, JobTypes, new string[0], false);
            }
            if (_EnPause) return;
            MagicField No = _LigVte.GetMagicField("no_ligvte");
            Instructions Ins = new Instructions();
            Ins.Add(new InsSignerVente("ligvte", No));
            if (!_Signe)
            {
                Ins.Add(InsGrandTotalNF525.Ticket(No));
                _Effets(Ins, No);
            }
            e.ContexteMetier.SendToReplicateur(Ins, RepPriorities, JobTypes, new string[0], false);
        }
        #endregion

        private class Ref_LigVte : TRefTable
        {
            public Ref_LigVte() : base("ligvte")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_DetVte());
                    new TClassTables(e.Parent, new Ref_ModReg());
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine", "signature", "annulation");
                    e.Parent.SetLecture("flag", 0L);
                    e.Parent.SetLecture("typevente", 0);
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("tag", "");
                    e.Parent.SetLecture("code_postal", "");
                    e.Parent.SetLecture("rfactive", true);
                    e.Parent.SetLecture("annulation", false);
                };
            }
        }

        private class Ref_DetVte : TRefTable
        {
            public Ref_DetVte() : base("detvte")
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                    foreach (string C in new[] { "pv", "pvs", "pvt", "remise", "remiseauto", "pvtht", "pvtttc", "tva", "remiseht", "remiseartttc", "remiseartht", "ecotaxeht", "ecotaxettc", "pamp" })
                        e.Parent.SetLecture(C, 0m);
                    e.Parent.SetLecture("taxe1", 1m);
                    e.Parent.SetLecture("qt_vte", 0);
                    e.Parent.SetLecture("statut", 0);
                    e.Parent.SetLecture("action", 0L);
                    e.Parent.SetLecture("maj", 0);
                    e.Parent.SetLecture("code", "");
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("message_defectueux", "");
                    e.Parent.SetLecture("defectueux", false);
                    e.Parent.SetLecture("gdefectueux", false);
                };
            }
        }

        private class Ref_ModReg : TRefTable
        {
            public Ref_ModReg() : base("modreg")
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                    e.Parent.SetLecture("rg", 0m);
                    e.Parent.SetLecture("devise", 0m);
                    e.Parent.SetLecture("taux", 1m);
                    e.Parent.SetLecture("donnee", "");
                    e.Parent.SetLecture("tpe", false);
                };
            }
        }
    }
}
