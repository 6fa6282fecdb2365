using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IOLicence;
using LoadResources;
using logger;
using norteRo;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using RepMetier.MsgLog;

namespace ralrifen_Ventes
{
    /// <summary>
    /// Metier Journée de vente : les ventes d'un magasin, d'une date et d'une caisse (table entvte), où la caisse crée ses débits
    /// (MetierDebit). Une journée vit ainsi : créée à la première ouverture de la caisse du jour (AutoCreateVente), elle reçoit les
    /// débits, puis la fin de journée (Cloture) l'arrête (findejournee), écrit son grand total NF525 et clôt les mois échus de la
    /// caisse (grand total de période, journées archivées : cloture). Une journée terminée ou clôturée refuse toute écriture
    /// (erreur « MetierJourneeVente : 6 / 7 »).
    /// Les modes de règlement (reglement) sont lus avec la journée : la caisse les cherche par leur code ou leur numéro.
    /// </summary>
    public partial class MetierJourneeVente : CMetier
    {
        private const int ErrAttrBdD = 16777379;

        /// <summary>Ce que le poste peut faire de la journée (IsAutoriseSaisie).</summary>
        public enum EtatVente
        {
            /// <summary>Journée clôturée avec son mois : plus rien n'y change.</summary>
            Archivé,
            /// <summary>Fin de journée faite : la journée est terminée.</summary>
            Cloturé,
            /// <summary>Journée créée par un autre poste (nœud) : seul lui peut la modifier.</summary>
            MauvaisPosteDeSaisie,
            /// <summary>Journée d'un autre magasin, d'une autre caisse ou d'un autre jour que ceux du poste : à confirmer avec droits.</summary>
            Encours,
            /// <summary>La journée du poste, du jour : on y vend.</summary>
            Ok,
        }

        /// <summary>Comportements de règlement des comptes clients (valeurs de RepCommon.ComportementReglement).</summary>
        public class ApiReglement
        {
            [Flags]
            public enum eComportementReglement
            {
                Aucun = 0,
                Avoir = ComportementReglement.Avoir,
                Credit = ComportementReglement.Credit,
                Arrhes = ComportementReglement.Arrhes,
                Acompte = ComportementReglement.Acompte,
                ChequeDif = ComportementReglement.ChequeDif,
                /// <summary>Masque de la justification (ComportementReglement.ExceptionJustificatif).</summary>
                ExceptionJustificatif = ComportementReglement.ExceptionJustificatif,
            }
        }

        /// <summary>Un mode de règlement (table reglement).</summary>
        public class Reglement
        {
            public long No_Reglement;
            public string Type_Reg = "";
            public string Libelle = "";
            public ComportementReglement ComportementReglement;
            public TypeReglement TypeReglement;
            public long? No_Monnaies;
            public decimal Taux = 1m;
            public decimal P100;

            public override string ToString()
            {
                return Libelle;
            }
        }

        /// <summary>Un article à ajouter au débit en cours (file d'ajout : AddFiledeAddDetVte).</summary>
        public class DonneeAddDetVte
        {
            public string Code = "";
            public QueVeuxTu.TAction TAction;
            public int Qte = 1;
            public decimal? Pv;
        }

        private TClassTable _EntVte;
        private readonly List<Reglement> _Reglements = new List<Reglement>();
        private readonly List<Action<object, DonneeAddDetVte>> _FilesAddDetVte = new List<Action<object, DonneeAddDetVte>>();

        // Magasin et monnaie de la journée.
        private string _CodeMagasin = "";
        private string _NomMagasin = "";
        private string _VilleMagasin = "";
        private string _OrdreCheque = "";
        private bool _MagasinExterieur;
        private long? _No_Pays;
        private long? _No_Monnaies;
        private string _Symbole = "";
        private string _NomMonnaie = "";
        private int _Decimales = 2;

        /// <summary>Les débits créés dans la journée sont des ventes extérieures (pas de ticket, d'afficheur ni de tiroir).</summary>
        internal bool Exterieur { get; private set; }
        /// <summary>La journée est ouverte hors de son poste (imports, consultation) : pas de contrôle de poste.</summary>
        internal bool HorsPoste { get; private set; }
        /// <summary>Le contexte (pool et utilisateur) où la journée a été lue : celui des écritures qui n'en reçoivent pas.</summary>
        internal ContexteMetier Contexte { get; private set; }

        public MetierJourneeVente()
        {
            TransactionClient = true;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.SaisieInteractive;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _EntVte = new TClassTable(Parent, new Ref_EntVte(), ContexteCMetier);
            return new TClassTable[] { _EntVte };
        }

        #region Get / Set
        public long GetEntVteNoEntVte() { return _EntVte["no_entvte"] == null ? 0 : (long)_EntVte["no_entvte"]; }
        public long GetEntVteNoMagasin() { return _EntVte["no_magasin"] == null ? 0 : (long)_EntVte["no_magasin"]; }
        public DateTime GetEntVteDateVte() { return _EntVte["date_vte"] == null ? DateTime.Today : ((DateTime)_EntVte["date_vte"]).Date; }
        public short GetEntVteCaisse() { return _EntVte["caisse"] == null ? (short)0 : Convert.ToInt16(_EntVte["caisse"]); }
        public string GetEntVteLibelle() { return _EntVte["libelle"] as string ?? ""; }
        public decimal GetEntVteObjectif() { return _EntVte["objectif"] == null ? 0m : (decimal)_EntVte["objectif"]; }
        public void SetEntVteLibelle(string Libelle) { _EntVte["libelle"] = Libelle ?? ""; }
        public void SetEntVteObjectif(decimal Objectif) { _EntVte["objectif"] = Objectif; }
        public string GetCodeMagasin() { return _CodeMagasin; }
        public string GetNomMagasin() { return _NomMagasin; }
        public string GetVilleMagasin() { return _VilleMagasin; }
        /// <summary>L'ordre des chèques imprimés : la société du magasin, sinon le magasin.</summary>
        public string GetOrdreCheque() { return _OrdreCheque; }
        public long? GetNoMonnaies() { return _No_Monnaies; }
        public long? GetNoPays() { return _No_Pays; }
        public string GetSymboleMonnaire() { return _Symbole; }
        public string GetNomMonnaire() { return _NomMonnaie; }
        /// <summary>Vrai si le magasin est un magasin extérieur.</summary>
        public bool IsMagasinExterieur() { return _MagasinExterieur; }

        /// <summary>Le format des montants de la journée : sa monnaie, les décimales des prix.</summary>
        public NumberFormatInfo GetNumberFormatInfo()
        {
            NumberFormatInfo Format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            if (_Symbole != "") Format.CurrencySymbol = _Symbole;
            Format.CurrencyDecimalDigits = _Decimales;
            Format.NumberDecimalDigits = _Decimales;
            return Format;
        }

        /// <summary>Le titre de la fenêtre de vente.</summary>
        public string GetTitre()
        {
            return LoadPack.StringFormat("Ventes du {0:d} - magasin {1} {2} - caisse {3}", GetEntVteDateVte(), _CodeMagasin, _NomMagasin, GetEntVteCaisse());
        }

        /// <summary>Le message de journal des droits demandés sur la journée.</summary>
        public UMsgLog GetUMsgLogEntVte()
        {
            ContexteMetier Ctx = Contexte;
            string No_Profil = Ctx != null && Ctx.UserParams != null ? Ctx.UserParams.No_Profil : "";
            return new UMsgLogCSTRights(Logs, LoadPack.StringFormat("Journée de ventes du {0:d} magasin {1} caisse {2}", GetEntVteDateVte(), _CodeMagasin, GetEntVteCaisse()), CSTRights.None, No_Profil);
        }

        /// <summary>Vrai si la journée est clôturée (archivée avec son mois).</summary>
        public bool IsCloture { get { return _EntVte["cloture"] != null && (bool)_EntVte["cloture"]; } }
        /// <summary>Vrai si la fin de journée est faite.</summary>
        public bool IsFinDeJournee { get { return _EntVte["findejournee"] != null && (bool)_EntVte["findejournee"]; } }

        /// <summary>Les modes de règlement actifs.</summary>
        public List<Reglement> GetReglements() { return new List<Reglement>(_Reglements); }

        /// <summary>Le mode de règlement de ce code (« es », « cb »…), null s'il n'existe pas.</summary>
        public Reglement GetReglement(string Type_Reg)
        {
            if (Type_Reg == null) return null;
            foreach (Reglement R in _Reglements)
                if (string.Equals(R.Type_Reg, Type_Reg.Trim(), StringComparison.OrdinalIgnoreCase)) return R;
            return null;
        }

        /// <summary>Le mode de règlement de ce numéro, null s'il n'existe pas.</summary>
        public Reglement GetReglement(long No_Reglement)
        {
            foreach (Reglement R in _Reglements)
                if (R.No_Reglement == No_Reglement) return R;
            return null;
        }

        /// <summary>Le premier mode de règlement qui a tous ces comportements (et ce genre), null s'il n'y en a pas.</summary>
        internal Reglement GetReglement(ComportementReglement Comportement, TypeReglement? Type = null)
        {
            foreach (Reglement R in _Reglements)
                if (AComportement(R.ComportementReglement, Comportement) && (Type == null || R.TypeReglement == Type.Value)) return R;
            return null;
        }

        /// <summary>Vrai si le comportement a celui demandé : un champ (justification, action du code) par sa valeur, sinon ses drapeaux.</summary>
        internal static bool AComportement(ComportementReglement Comportement, ComportementReglement Demande)
        {
            ComportementReglement Justif = Demande & ComportementReglement.ExceptionJustificatif;
            ComportementReglement Adresse = Demande & ComportementReglement.Adresse;
            ComportementReglement Drapeaux = Demande & ~(ComportementReglement.ExceptionJustificatif | ComportementReglement.Adresse);
            if (Justif != 0 && (Comportement & ComportementReglement.ExceptionJustificatif) != Justif) return false;
            if (Adresse != 0 && (Comportement & ComportementReglement.Adresse) != Adresse) return false;
            return (Comportement & Drapeaux) == Drapeaux;
        }

        /// <summary>Le mode de règlement en espèces (rendu de monnaie).</summary>
        internal Reglement GetReglementEspeces()
        {
            foreach (Reglement R in _Reglements)
                if (R.TypeReglement == TypeReglement.Especes && (R.ComportementReglement & ComportementReglement.Devise) == 0) return R;
            return null;
        }

        /// <summary>Les paramètres que la journée donne à la recherche des codes tapés en caisse.</summary>
        public List<QueVeuxTu.ParamPlug> ReturnParamPlug()
        {
            return new List<QueVeuxTu.ParamPlug>
            {
                new QueVeuxTu.ParamPlug("date_vte", GetEntVteDateVte()),
                new QueVeuxTu.ParamPlug("no_magasin", GetEntVteNoMagasin()),
                new QueVeuxTu.ParamPlug("caisse", GetEntVteCaisse()),
                new QueVeuxTu.ParamPlug("no_monnaies", _No_Monnaies),
            };
        }

        /// <summary>
        /// Abonne la caisse à la file d'ajout d'articles de la journée : chaque article envoyé (EnvoiAddDetVte) lui parvient avec le
        /// débit en cours.
        /// </summary>
        public void AddFiledeAddDetVte(Action<object, DonneeAddDetVte> Traitement)
        {
            if (Traitement == null) return;
            lock (_FilesAddDetVte) _FilesAddDetVte.Add(Traitement);
        }

        /// <summary>Envoie un article à ajouter au débit donné à ceux qui suivent la file d'ajout (la caisse l'ajoute au débit).</summary>
        public void EnvoiAddDetVte(MetierDebit Debit, DonneeAddDetVte Donnee)
        {
            List<Action<object, DonneeAddDetVte>> Abonnes;
            lock (_FilesAddDetVte) Abonnes = new List<Action<object, DonneeAddDetVte>>(_FilesAddDetVte);
            foreach (Action<object, DonneeAddDetVte> A in Abonnes) A(Debit, Donnee);
        }
        #endregion

        #region Chargement
        /// <summary>
        /// La journée de ventes d'aujourd'hui du magasin et de la caisse du profil (profil.no_magasin, profil.caisse ; sinon le
        /// magasin de l'utilisateur et la caisse 1), créée si elle n'existe pas (IsCreation : la fiche de la journée est à remplir).
        /// Exterieur : ses débits sont des ventes extérieures ; HorsPoste : pas de contrôle du poste.
        /// </summary>
        public static MetierJourneeVente AutoCreateVente(ContexteMetier Contexte, long No_Profil, bool Exterieur, bool HorsPoste)
        {
            long? No_Magasin = null;
            short? Caisse = null;
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_magasin, caisse FROM profil WHERE no_profil = {0}", No_Profil), Ligne =>
            {
                if (!Ligne.DataReader.IsDBNull(0)) No_Magasin = Ligne.DataReader.GetInt64(0);
                if (!Ligne.DataReader.IsDBNull(1)) Caisse = Ligne.DataReader.GetInt16(1);
            });
            if (No_Magasin == null && Contexte.UserParams != null && !string.IsNullOrEmpty(Contexte.UserParams.No_Magasin))
                No_Magasin = Convert.ToInt64(Contexte.UserParams.No_Magasin, CultureInfo.InvariantCulture);
            if (No_Magasin == null)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le profil {0} n'a pas de magasin où vendre", No_Profil));
            return _AutoCreateVente(Contexte, DateTime.Today, No_Magasin.Value, Caisse ?? 1, Exterieur, HorsPoste);
        }

        /// <summary>
        /// La journée de ventes de ce magasin, de cette date et de cette caisse (les ventes d'un site Internet sur la caisse du site),
        /// lue, ou nouvelle (IsCreation : à écrire par Sauvegarde) si elle n'existe pas.
        /// </summary>
        public static MetierJourneeVente AutoCreateVente(ContexteMetier Contexte, DateTime Date, long No_Magasin, short Caisse, bool Exterieur, bool HorsPoste)
        {
            return _AutoCreateVente(Contexte, Date, No_Magasin, Caisse, Exterieur, HorsPoste);
        }

        /// <summary>
        /// Une journée de ventes neuve (pas encore écrite) de ce magasin, de cette date et de cette caisse ; Sauvegarder : écrite aussitôt.
        /// Une journée qui existe déjà est refusée à l'écriture (erreur 4).
        /// </summary>
        public static MetierJourneeVente CreateMetierJourneeVente(ContexteMetier Contexte, DateTime Date, long No_Magasin, short Caisse, bool Exterieur, bool HorsPoste, bool Sauvegarder)
        {
            MetierJourneeVente Journee = new MetierJourneeVente();
            Journee.Exterieur = Exterieur;
            Journee.HorsPoste = HorsPoste;
            Journee._Nouvelle(Contexte, Date, No_Magasin, Caisse);
            if (Sauvegarder) Journee.Sauvegarde(Contexte, true);
            return Journee;
        }

        private void _Nouvelle(ContexteMetier Contexte, DateTime Date, long No_Magasin, short Caisse)
        {
            _EntVte["no_magasin"] = No_Magasin;
            _EntVte["date_vte"] = Date.Date;
            _EntVte["caisse"] = Caisse;
            _EntVte["date_creation"] = DateTime.Now;
            _EntVte["nur"] = Contexte.NUR;
            if (Contexte.UserParams != null && !string.IsNullOrEmpty(Contexte.UserParams.No_Profil))
                _EntVte["no_profil"] = Convert.ToInt64(Contexte.UserParams.No_Profil, CultureInfo.InvariantCulture);
            _Completer(Contexte);
        }

        /// <summary>La journée de ce magasin, de cette date et de cette caisse, lue, ou nouvelle (pas encore écrite) si elle n'existe pas.</summary>
        internal static MetierJourneeVente _AutoCreateVente(ContexteMetier Contexte, DateTime Date, long No_Magasin, short Caisse, bool Exterieur, bool HorsPoste)
        {
            object No = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT no_entvte FROM entvte WHERE no_magasin = {0} AND date_vte = '{1}' AND caisse = {2} AND quarantaine = 0",
                No_Magasin, StringSQL.FormatSQLDate(Date), Caisse));
            MetierJourneeVente Journee = new MetierJourneeVente();
            Journee.Exterieur = Exterieur;
            Journee.HorsPoste = HorsPoste;
            if (No != null)
                Journee._Charger(Contexte, Convert.ToInt64(No, CultureInfo.InvariantCulture));
            else
                Journee._Nouvelle(Contexte, Date, No_Magasin, Caisse);
            return Journee;
        }

        /// <summary>
        /// La journée de ce numéro. Exterieur : ses nouveaux débits sont des ventes extérieures ; HorsPoste : pas de contrôle du poste
        /// qui l'a créée.
        /// </summary>
        public static MetierJourneeVente LoadEntVte(ContexteMetier Contexte, long No_EntVte, bool Exterieur = false, bool HorsPoste = false)
        {
            return _LoadEntVte(Contexte, No_EntVte, Exterieur, HorsPoste);
        }

        /// <summary>La journée de ce numéro.</summary>
        internal static MetierJourneeVente _LoadEntVte(ContexteMetier Contexte, long No_EntVte, bool Exterieur, bool HorsPoste)
        {
            MetierJourneeVente Journee = new MetierJourneeVente();
            Journee.Exterieur = Exterieur;
            Journee.HorsPoste = HorsPoste;
            Journee._Charger(Contexte, No_EntVte);
            return Journee;
        }

        /// <summary>La journée du ticket (débit) no_ligvte ; une journée vide (IsCreation) si le ticket n'existe pas.</summary>
        public static MetierJourneeVente LoadLigVte(ContexteMetier Contexte, long No_LigVte, bool Exterieur, bool HorsPoste)
        {
            object No = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_entvte FROM ligvte WHERE no_ligvte = {0}", No_LigVte));
            if (No == null)
            {
                MetierJourneeVente Vide = new MetierJourneeVente();
                Vide.Contexte = Contexte;
                return Vide;
            }
            return _LoadEntVte(Contexte, Convert.ToInt64(No, CultureInfo.InvariantCulture), Exterieur, HorsPoste);
        }

        private void _Charger(ContexteMetier Contexte, long No_EntVte)
        {
            Load(Contexte, No_EntVte);
            if (IsCreation())
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("La journée de ventes {0} n'existe pas", No_EntVte));
            _Completer(Contexte);
        }

        /// <summary>Lit le magasin, sa monnaie et les modes de règlement.</summary>
        private void _Completer(ContexteMetier Contexte)
        {
            this.Contexte = Contexte;
            if (Contexte.UserParams != null) _Decimales = Contexte.UserParams.LocalComportement.TailleDecimal;
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT m.code_magasin, m.nom, m.ville, m.exterieur, m.no_pays, m.no_monnaies, COALESCE(mo.symbole, ''), COALESCE(mo.libelle, ''), " +
                "COALESCE(NULLIF(s.nom, ''), m.nom) FROM magasin AS m LEFT JOIN monnaies AS mo ON (mo.no_monnaies = m.no_monnaies) " +
                "LEFT JOIN societe AS s ON (s.no_societe = m.no_societe) WHERE m.no_magasin = {0}", GetEntVteNoMagasin()), Ligne =>
            {
                _CodeMagasin = Convert.ToString(Ligne.DataReader.GetValue(0), CultureInfo.InvariantCulture);
                _NomMagasin = Ligne.DataReader.GetString(1);
                _VilleMagasin = Ligne.DataReader.GetString(2);
                _MagasinExterieur = Ligne.DataReader.GetBoolean(3);
                _No_Pays = Ligne.DataReader.IsDBNull(4) ? (long?)null : Ligne.DataReader.GetInt64(4);
                _No_Monnaies = Ligne.DataReader.IsDBNull(5) ? (long?)null : Ligne.DataReader.GetInt64(5);
                _Symbole = Ligne.DataReader.GetString(6);
                _NomMonnaie = Ligne.DataReader.GetString(7);
                _OrdreCheque = Ligne.DataReader.GetString(8);
            });
            _Reglements.Clear();
            _DerniersReglements = _Reglements;
            Contexte.SQLReader("SELECT no_reglement, type_reg, libelle, flag, typereglement, no_monnaies, taux, p100 FROM reglement WHERE quarantaine = 0 ORDER BY ordre, no_reglement", Ligne =>
                _Reglements.Add(new Reglement
                {
                    No_Reglement = Ligne.DataReader.GetInt64(0),
                    Type_Reg = Ligne.DataReader.GetString(1).Trim(),
                    Libelle = Ligne.DataReader.GetString(2),
                    ComportementReglement = (ComportementReglement)Convert.ToInt32(Ligne.DataReader.GetValue(3), CultureInfo.InvariantCulture),
                    TypeReglement = (TypeReglement)Ligne.DataReader.GetInt32(4),
                    No_Monnaies = Ligne.DataReader.IsDBNull(5) ? (long?)null : Ligne.DataReader.GetInt64(5),
                    Taux = Ligne.DataReader.GetDecimal(6),
                    P100 = Ligne.DataReader.GetDecimal(7),
                }));
        }

        /// <summary>Relit l'état de la journée (fin de journée, clôture) dans la base.</summary>
        private void _RelireEtat(ContexteMetier Contexte)
        {
            if (_EntVte.IsCreation) return;
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT findejournee, cloture FROM entvte WHERE no_entvte = {0}", GetEntVteNoEntVte()), Ligne =>
            {
                _EntVte.SetLecture("findejournee", Ligne.DataReader.GetBoolean(0));
                _EntVte.SetLecture("cloture", Ligne.DataReader.GetBoolean(1));
            });
        }

        /// <summary>
        /// Refuse d'écrire dans une journée terminée ou clôturée (relue dans la base) : l'erreur des objets métier (16777379)
        /// « … MetierJourneeVente : 6 … » ou « … MetierJourneeVente : 7 … ».
        /// </summary>
        internal void VerifieOuverte(ContexteMetier Contexte)
        {
            _RelireEtat(Contexte);
            int Erreur = IsCloture ? 7 : IsFinDeJournee ? 6 : 0;
            if (Erreur != 0)
                throw new UEG_Exception(ErrAttrBdD, LoadPack.StringFormat("Une des données n'est pas correcte : {0} dans l'objet {1} {2}", DescriptionError(Erreur), GetType().ToString(), GetQualification()));
        }

        public override string GetQualification()
        {
            return LoadPack.StringFormat("du {0:d} magasin {1} caisse {2}", GetEntVteDateVte(), _CodeMagasin, GetEntVteCaisse());
        }
        #endregion

        #region Etat
        /// <summary>Ce que le poste (son nœud, son magasin, sa caisse, aujourd'hui) peut faire de la journée.</summary>
        public EtatVente IsAutoriseSaisie(ContexteMetier Contexte)
        {
            _RelireEtat(Contexte);
            if (IsCloture) return EtatVente.Archivé;
            if (IsFinDeJournee) return EtatVente.Cloturé;
            if (!HorsPoste && _EntVte["nur"] != null && Convert.ToInt32(_EntVte["nur"]) != Contexte.NUR) return EtatVente.MauvaisPosteDeSaisie;
            long? No_Magasin = null;
            short? Caisse = null;
            if (Contexte.UserParams != null && !string.IsNullOrEmpty(Contexte.UserParams.No_Profil))
                Contexte.SQLReader("SELECT no_magasin, caisse FROM profil WHERE no_profil = " + Convert.ToInt64(Contexte.UserParams.No_Profil, CultureInfo.InvariantCulture), Ligne =>
                {
                    if (!Ligne.DataReader.IsDBNull(0)) No_Magasin = Ligne.DataReader.GetInt64(0);
                    if (!Ligne.DataReader.IsDBNull(1)) Caisse = Ligne.DataReader.GetInt16(1);
                });
            if (No_Magasin == null && Contexte.UserParams != null && !string.IsNullOrEmpty(Contexte.UserParams.No_Magasin))
                No_Magasin = Convert.ToInt64(Contexte.UserParams.No_Magasin, CultureInfo.InvariantCulture);
            if (GetEntVteDateVte() != DateTime.Today || (No_Magasin != null && No_Magasin.Value != GetEntVteNoMagasin()) || (Caisse ?? 1) != GetEntVteCaisse())
                return EtatVente.Encours;
            return EtatVente.Ok;
        }

        [ErreurAttribut(@"1 : Magasin non défini
                         2 : Date de vente non définie
                         3 : Caisse non définie
                         4 : La journée de ventes existe déjà pour ce magasin, cette date et cette caisse
                         6 : La journée est terminée : il n'est plus possible de la modifier
                         7 : La journée est clôturée : il n'est plus possible de la modifier")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (_EntVte["no_magasin"] == null) Erreurs.Add(1);
            if (_EntVte["date_vte"] == null) Erreurs.Add(2);
            if (GetEntVteCaisse() <= 0) Erreurs.Add(3);
            if (_EntVte.IsCreation && Erreurs.Count == 0)
            {
                object Existe = ContexteMetier.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT no_entvte FROM entvte WHERE no_magasin = {0} AND date_vte = '{1}' AND caisse = {2} AND quarantaine = 0",
                    GetEntVteNoMagasin(), StringSQL.FormatSQLDate(GetEntVteDateVte()), GetEntVteCaisse()));
                if (Existe != null) Erreurs.Add(4);
            }
            if (IsCloture) Erreurs.Add(7);
            else if (IsFinDeJournee) Erreurs.Add(6);
            return Erreurs;
        }

        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            base.Sauvegarde(ContexteMetier, true);
            if (Contexte == null) _Completer(ContexteMetier);
        }
        #endregion

        #region Débits
        /// <summary>Le numéro du prochain débit de la journée : (numéro du dernier débit + 1) &lt;&lt; 14 | caisse.</summary>
        public long CalculMaxDebit(ContexteMetier Contexte)
        {
            long Dernier = 0;
            if (!_EntVte.IsCreation)
            {
                object Max = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT COALESCE(MAX(n_debit >> 14), 0) FROM ligvte WHERE no_entvte = {0}", GetEntVteNoEntVte()));
                if (Max != null) Dernier = Convert.ToInt64(Max, CultureInfo.InvariantCulture);
            }
            return ((Dernier + 1) << 14) | ((long)GetEntVteCaisse() & 16383L);
        }

        /// <summary>
        /// Un nouveau débit de la journée, avec son caissier (le vendeur du débit jusqu'à ce qu'on en change). La journée est écrite
        /// si elle ne l'est pas encore ; une journée terminée ou clôturée est refusée.
        /// </summary>
        public MetierDebit CreateDebit(ContexteMetier Contexte, long No_Caissier)
        {
            if (_EntVte.IsCreation) Sauvegarde(Contexte, true);
            VerifieOuverte(Contexte);
            MetierDebit Debit = new MetierDebit(this, Contexte);
            Debit.Initialiser(Contexte, CalculMaxDebit(Contexte), No_Caissier);
            return Debit;
        }

        /// <summary>Le débit de la journée de ce numéro (n_debit), null s'il n'existe pas.</summary>
        public MetierDebit LoadNDebit(ContexteMetier Contexte, long N_Debit)
        {
            if (_EntVte.IsCreation) return null;
            object No = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT no_ligvte FROM ligvte WHERE no_entvte = {0} AND n_debit = {1} AND quarantaine = 0 ORDER BY no_ligvte DESC LIMIT 1", GetEntVteNoEntVte(), N_Debit));
            return No == null ? null : LoadDebit(Contexte, Convert.ToInt64(No, CultureInfo.InvariantCulture));
        }

        /// <summary>Le débit (ligvte) de ce numéro, dans cette journée.</summary>
        public MetierDebit LoadDebit(ContexteMetier Contexte, long No_LigVte)
        {
            MetierDebit Debit = new MetierDebit(this, Contexte);
            Debit.Charger(Contexte, No_LigVte);
            return Debit;
        }

        /// <summary>
        /// Clone false : le ticket no_ligvte, pour le consulter. Clone true : « annuler et modifier » : un nouveau débit copié du
        /// ticket, dans sa journée (qui doit être ouverte), qui le remplacera ; à son enregistrement, le ticket est annulé (ticket
        /// d'annulation signé, motif Libelle) puis le nouveau est signé.
        /// </summary>
        public MetierDebit LoadCloneDebit(ContexteMetier Contexte, long No_LigVte, bool Clone, string Libelle)
        {
            MetierDebit Origine = LoadDebit(Contexte, No_LigVte);
            if (!Clone) return Origine;
            VerifieOuverte(Contexte);
            if (Origine.IsAnnule())
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le ticket {0} est déjà annulé", Signature.FormatNF525DocumentTicket(No_LigVte)));
            return Origine.CloneModification(Contexte, CalculMaxDebit(Contexte), Libelle);
        }

        /// <summary>Reprend un débit (mis en attente, ou choisi dans la liste) dans la journée : il redevient le débit en cours.</summary>
        public void RepriseDebit(ContexteMetier Contexte, MetierDebit MetierDebit)
        {
            VerifieOuverte(Contexte);
            MetierDebit.Reprise(Contexte, this);
        }

        /// <summary>
        /// Annule le ticket no_ligvte : un ticket d'annulation (copie en négatif, motif Libelle) est écrit et signé, et le ticket
        /// est marqué annulé. Refusé dans une journée terminée ou clôturée.
        /// </summary>
        public static void AnnuleLigVte(ContexteMetier Contexte, long No_LigVte, bool Exterieur, bool HorsPoste, string Libelle)
        {
            MetierJourneeVente Journee = LoadLigVte(Contexte, No_LigVte, Exterieur, HorsPoste);
            if (Journee.IsCreation())
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le ticket {0} n'existe pas", Signature.FormatNF525DocumentTicket(No_LigVte)));
            Journee.VerifieOuverte(Contexte);
            MetierDebit Origine = Journee.LoadDebit(Contexte, No_LigVte);
            Origine.Annuler(Contexte, Libelle);
        }

        /// <summary>La remise en banque en aveugle de la journée (montants comptés par mode de règlement).</summary>
        public MetierRBAvengle CreateMetierRBAvengle(ContexteMetier Contexte)
        {
            if (_EntVte.IsCreation) Sauvegarde(Contexte, true);
            return MetierRBAvengle.LoadFromJourneeVente(Contexte, this);
        }
        #endregion

        #region Clôture
        /// <summary>
        /// Fin de journée : les débits en attente sont abandonnés (supprimés), la journée est terminée, son grand total NF525 est
        /// écrit et signé ; les mois échus de la caisse (avant le mois de la journée) dont toutes les journées sont terminées sont
        /// clôturés : grand total de période signé, journées archivées. Rend 0, ou le code de l'erreur (6 terminée, 7 clôturée,
        /// 8 journée sans ventes écrites).
        /// </summary>
        public int Cloture(ContexteMetier Contexte)
        {
            if (_EntVte.IsCreation) return 8;
            _RelireEtat(Contexte);
            if (IsCloture) return 7;
            if (IsFinDeJournee) return 6;

            long No = GetEntVteNoEntVte();
            List<KeyValuePair<DateTime, DateTime>> Mois = new List<KeyValuePair<DateTime, DateTime>>();
            DateTime Debut = new DateTime(GetEntVteDateVte().Year, GetEntVteDateVte().Month, 1);
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT date_trunc('month', date_vte)::date AS mois, bool_and(findejournee) FROM entvte WHERE no_magasin = {0} AND caisse = {1} " +
                "AND date_vte < '{2}' AND NOT cloture AND quarantaine = 0 GROUP BY 1 ORDER BY 1",
                GetEntVteNoMagasin(), GetEntVteCaisse(), StringSQL.FormatSQLDate(Debut)), Ligne =>
            {
                if (Ligne.DataReader.GetBoolean(1))
                {
                    DateTime M = Ligne.DataReader.GetDateTime(0);
                    Mois.Add(new KeyValuePair<DateTime, DateTime>(M, M.AddMonths(1).AddDays(-1)));
                }
            });

            Instructions Ins = new Instructions();
            Ins.Add(new InstQuanrantaineWithCondition("ligvte", "no_entvte = {0} AND flag & 1 = 1 AND quarantaine = 0", TypeQuarantaine.Quarantaine, new NumField("no_entvte", No.ToString(CultureInfo.InvariantCulture))));
            Ins.Add(new InstructionUpdate("entvte", new Fields { new Field("findejournee", true), new Field("date_findejournee", DateTime.Now) }, No.ToString(CultureInfo.InvariantCulture)));
            Ins.Add(InsGrandTotalNF525.Journee(new MagicField("no_entvte", No.ToString(CultureInfo.InvariantCulture))));
            foreach (KeyValuePair<DateTime, DateTime> M in Mois)
            {
                Ins.Add(InsGrandTotalNF525.Periode(GetEntVteNoMagasin(), GetEntVteCaisse(), M.Key, M.Value));
                Ins.Add(new InstructionUpdateWithCondition("entvte", new[] { new Field("cloture", true) },
                    string.Format(CultureInfo.InvariantCulture, "no_magasin = {0} AND caisse = {1} AND date_vte >= '{2}' AND date_vte <= '{3}' AND quarantaine = 0",
                        GetEntVteNoMagasin(), GetEntVteCaisse(), StringSQL.FormatSQLDate(M.Key), StringSQL.FormatSQLDate(M.Value)), false));
            }
            Contexte.SendToReplicateur(Ins, RepCommon.Constantes.RepPriorities.SaisieInteractive, RepCommon.Constantes.JobTypes.Gestion);
            _RelireEtat(Contexte);
            Contexte.Logs.Info(LoadPack.StringFormat("Fin de journée {0} : grand total écrit ; {1} mois clôturé(s)", GetQualification(), Mois.Count));
            return 0;
        }
        #endregion

        private class Ref_EntVte : TRefTable
        {
            public Ref_EntVte() : base("entvte")
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine", "findejournee", "cloture", "date_findejournee");
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("objectif", 0m);
                    e.Parent.SetLecture("findejournee", false);
                    e.Parent.SetLecture("cloture", false);
                };
            }
        }
    }
}
