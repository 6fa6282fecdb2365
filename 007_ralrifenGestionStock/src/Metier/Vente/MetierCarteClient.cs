using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using RepCommon;
using TemplateObjet;
using RepGestionBase;
using RepMetier;

namespace torbeZo
{
    /// <summary>
    /// Metier Carte client : la carte (de fidélité) d'un client (table carte) avec son type (MetierTypeCarteClient) et la fiche de son
    /// membre (membre, famille client, adresse), comme la caisse la montre et l'attache à un débit. Un membre sans carte est porté
    /// par une carte pas encore écrite (IsCreation) : on le vend comme client, sans avantages de carte.
    /// Les compteurs (passages, articles, ventes, points) sont tenus par les tickets qui portent la carte (MetierDebit).
    /// </summary>
    public partial class MetierCarteClient : CMetier
    {
        /// <summary>Sexe du membre (membre.sexe).</summary>
        public enum SexeMembre
        {
            [Description("Non précisé")]
            Inconnu = 0,
            [Description("Homme")]
            Homme = 1,
            [Description("Femme")]
            Femme = 2,
        }

        /// <summary>Un code de la carte.</summary>
        public class CodeCarte
        {
            public readonly string Code;
            public CodeCarte(string Code) { this.Code = Code ?? ""; }
        }

        /// <summary>La carte telle que la voit le fournisseur de cartes (type de carte et fin de validité).</summary>
        public class CardInfo
        {
            public string title = "";
            /// <summary>Fin de validité (aaaa-MM-jj) ; null : sans fin.</summary>
            public string expired_at;
        }

        /// <summary>Le porteur tel que le voit le fournisseur de cartes (son identifiant chez le tiers).</summary>
        public class CustomerInfo
        {
            public string third_id = "";
        }

        /// <summary>
        /// Un cadeau de la carte à donner dans la vente : un article (code_barre, vendu à prix nul), une remise immédiate ou un bon de
        /// remise (cheque) d'un montant ou d'un pourcentage, contre Point points (négatif : sans points). Vide : annule les bons de
        /// remise du débit.
        /// </summary>
        [DataContract]
        public class InfoCadeaux
        {
            [DataMember(Name = "code_barre")] public string code_barre = "";
            [DataMember(Name = "libelle")] public string Libelle = "";
            [DataMember(Name = "montant")] public decimal? Montant;
            [DataMember(Name = "pourcentage")] public decimal? Pourcentage;
            [DataMember(Name = "cheque")] public bool cheque;
            [DataMember(Name = "point")] public int Point;

            /// <summary>Vrai pour le cadeau vide (annulation des bons de remise).</summary>
            public bool IsVide { get { return string.IsNullOrEmpty(code_barre) && Montant == null && Pourcentage == null; } }

            /// <summary>Le cadeau en JSON (lien « codecadeaux: » du panneau d'information de la caisse).</summary>
            public string ToJSON()
            {
                DataContractJsonSerializer Serialiseur = new DataContractJsonSerializer(typeof(InfoCadeaux));
                using (MemoryStream Flux = new MemoryStream())
                {
                    Serialiseur.WriteObject(Flux, this);
                    return Encoding.UTF8.GetString(Flux.ToArray());
                }
            }

            /// <summary>Le cadeau écrit par ToJSON.</summary>
            public static InfoCadeaux FromJSON(string Json)
            {
                DataContractJsonSerializer Serialiseur = new DataContractJsonSerializer(typeof(InfoCadeaux));
                using (MemoryStream Flux = new MemoryStream(Encoding.UTF8.GetBytes(Json ?? "")))
                    return (InfoCadeaux)Serialiseur.ReadObject(Flux);
            }

            public override string ToString()
            {
                return Libelle;
            }
        }

        private TClassTable _Carte;
        private TClassTable _Membre;
        private MetierTypeCarteClient _MetierTypeCarteClient = new MetierTypeCarteClient();

        public MetierCarteClient()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Carte = new TClassTable(Parent, new Ref_Carte(), ContexteCMetier);
            _Membre = new TClassTable(Parent, new Ref_Membre(), ContexteCMetier);
            return new TClassTable[] { _Carte, _Membre };
        }

        /// <summary>Le type de la carte.</summary>
        public MetierTypeCarteClient MetierTypeCarteClient { get { return _MetierTypeCarteClient; } }
        /// <summary>Le libellé du type de la carte ("" sans type).</summary>
        public string GetTypeCarteLibelle() { return _MetierTypeCarteClient == null ? "" : _MetierTypeCarteClient.GetTypeCarteLibelle(); }
        /// <summary>Vrai si la carte vaut dans ce magasin (son type ne restreint pas les magasins, ou les restreint à une liste qui le contient).</summary>
        public bool IsMagasin(long No_Magasin) { return _MetierTypeCarteClient == null || _MetierTypeCarteClient.IsMagasin(No_Magasin); }

        /// <summary>La carte vue par le fournisseur de cartes (null pour un client sans carte).</summary>
        public CardInfo Card { get; private set; }
        /// <summary>Le porteur vu par le fournisseur de cartes (null pour un client sans carte).</summary>
        public CustomerInfo Customer { get; private set; }

        #region Lecture
        private TClassTable Adresses { get { return _Membre.GetTable("familleclient").GetTable("adresses"); } }
        private string TexteMembre(string Champ) { return _Membre[Champ] as string ?? ""; }
        private string TexteAdresse(string Champ) { return Adresses[Champ] as string ?? ""; }
        private int EntierMembre(string Champ) { return _Membre[Champ] == null ? 0 : Convert.ToInt32(_Membre[Champ]); }
        private int EntierCarte(string Champ) { return _Carte[Champ] == null ? 0 : Convert.ToInt32(_Carte[Champ]); }
        private decimal DecimalCarte(string Champ) { return _Carte[Champ] == null ? 0m : Convert.ToDecimal(_Carte[Champ]); }
        private DateTime? DateCarte(string Champ) { return (DateTime?)_Carte[Champ]; }
        #endregion

        #region Get carte
        public long? GetCarteClientNoCarte() { return _Carte.IsCreation ? null : (long?)_Carte["no_carte"]; }
        public long? GetCarteClientNoMembre() { return (long?)_Carte["no_membre"] ?? (long?)_Membre["no_membre"]; }
        public long? GetCarteClientFamilleClient() { return (long?)_Membre["no_familleclient"]; }
        public long? GetCarteClientNoTypeCarte() { return (long?)_Carte["no_typecarte"]; }
        public string GetCarteClientCode() { return _Carte["code"] as string ?? ""; }
        public List<CodeCarte> GetCodes()
        {
            List<CodeCarte> Codes = new List<CodeCarte>();
            if (GetCarteClientCode() != "") Codes.Add(new CodeCarte(GetCarteClientCode()));
            return Codes;
        }
        public DateTime GetCarteClientDateEmit() { return DateCarte("date_emit") ?? DateTime.MinValue; }
        public DateTime? GetCarteClientDateValidite() { return DateCarte("date_validite"); }
        public DateTime? GetCarteClientDatePassage() { return DateCarte("date_passage"); }
        public int GetCarteClientPoints() { return EntierCarte("points"); }
        public int GetCarteClientNPassage() { return EntierCarte("n_passage"); }
        public int GetCarteClientTotalPassage() { return EntierCarte("total_passage"); }
        public int GetCarteClientNArticle() { return EntierCarte("n_article"); }
        public int GetCarteClientTotalArticle() { return EntierCarte("total_article"); }
        public decimal GetCarteClientVente() { return DecimalCarte("vente"); }
        public decimal GetCarteClientTotalVente() { return DecimalCarte("total_vente"); }
        public decimal GetCarteClientMontantCadeaux() { return DecimalCarte("montant_cadeaux"); }
        /// <summary>Remise (%) de la carte : la sienne, sinon celle de son type.</summary>
        public decimal GetCarteClientPRemise()
        {
            decimal Remise = DecimalCarte("premise");
            return Remise != 0m ? Remise : _MetierTypeCarteClient.GetTypeCarteP100();
        }
        /// <summary>Vrai si la carte est une vraie carte (écrite), pas un client sans carte.</summary>
        public bool IsCarteExistante() { return !_Carte.IsCreation; }
        /// <summary>Vrai si la carte n'est plus valable à cette date.</summary>
        public bool IsPerimee(DateTime Date) { return GetCarteClientDateValidite() != null && GetCarteClientDateValidite().Value < Date.Date; }
        #endregion

        #region Get membre
        public string GetMembreIdent() { return TexteMembre("ident"); }
        public string GetMembreNom() { return TexteMembre("nom"); }
        public string GetMembrePrenom() { return TexteMembre("prenom"); }
        public string GetMembreCivilite() { return TexteMembre("civilite"); }
        public string GetMembreMail1() { return TexteMembre("mail"); }
        public string GetMembreTel1() { return TexteMembre("tel"); }
        public string GetMembreTel2() { return TexteMembre("tel2"); }
        public int GetMembreJJ1() { return EntierMembre("jj1"); }
        public int GetMembreMM1() { return EntierMembre("mm1"); }
        public int GetMembreAA1() { return EntierMembre("aa1"); }
        public int GetMembreJJ2() { return EntierMembre("jj2"); }
        public int GetMembreMM2() { return EntierMembre("mm2"); }
        public int GetMembreAA2() { return EntierMembre("aa2"); }
        public int GetMembreJJ3() { return EntierMembre("jj3"); }
        public int GetMembreMM3() { return EntierMembre("mm3"); }
        public int GetMembreAA3() { return EntierMembre("aa3"); }
        public SexeMembre GetMembreSexe() { return (SexeMembre)EntierMembre("sexe"); }
        public int GetMembreCrit1() { return EntierMembre("crit1"); }
        public int GetMembreCrit2() { return EntierMembre("crit2"); }
        public int GetMembreCrit3() { return EntierMembre("crit3"); }
        public DateTime? GetMembreDateCreation() { return (DateTime?)_Membre["date_creation"]; }
        public string GetMembreMemo() { return TexteMembre("memo"); }
        public string GetMembreAdresse1() { return TexteAdresse("adresse1"); }
        public string GetMembreAdresse2() { return TexteAdresse("adresse2"); }
        public string GetMembreAdresse3() { return TexteAdresse("adresse3"); }
        public string GetMembreCodePostal() { return TexteAdresse("code_postal"); }
        public string GetMembreVille() { return TexteAdresse("ville"); }
        public string GetMembreProvince() { return TexteAdresse("province"); }
        public string GetMembrePays() { return _Pays; }
        public string GetAdresseTel1() { return TexteAdresse("tel1"); }
        public string GetAdresseFax() { return TexteAdresse("fax"); }
        /// <summary>Le client reçoit ses tickets par courriel.</summary>
        public bool IsPostEMail { get { return _Membre["mailticket"] != null && (bool)_Membre["mailticket"] && GetMembreMail1().Contains("@"); } }
        /// <summary>Vrai si le client peut recevoir une facture : nom et adresse (adresse, code postal et ville) connus.</summary>
        public bool IsFacture()
        {
            return GetMembreNom().Trim() != "" && GetMembreAdresse1().Trim() != "" && GetMembreCodePostal().Trim() != "" && GetMembreVille().Trim() != "";
        }
        #endregion

        private string _Pays = "";

        /// <summary>
        /// Les cartes actives d'une carte, d'un membre ou de tous les membres d'une famille ; un membre sans carte active est rendu
        /// sous une carte pas encore écrite.
        /// </summary>
        public static List<MetierCarteClient> LoadFromCarteClient(ContexteMetier Contexte, long? No_Carte = null, long? No_Membre = null, long? No_FamilleClient = null)
        {
            string Condition;
            if (No_Carte != null)
                Condition = string.Format(CultureInfo.InvariantCulture, "SELECT c.no_carte, c.no_membre FROM carte AS c WHERE c.no_carte = {0}", No_Carte.Value);
            else if (No_Membre != null)
                Condition = string.Format(CultureInfo.InvariantCulture,
                    "SELECT c.no_carte, m.no_membre FROM membre AS m LEFT JOIN carte AS c ON (c.no_membre = m.no_membre AND c.quarantaine = 0) WHERE m.no_membre = {0} AND m.quarantaine = 0", No_Membre.Value);
            else if (No_FamilleClient != null)
                Condition = string.Format(CultureInfo.InvariantCulture,
                    "SELECT c.no_carte, m.no_membre FROM membre AS m LEFT JOIN carte AS c ON (c.no_membre = m.no_membre AND c.quarantaine = 0) WHERE m.no_familleclient = {0} AND m.quarantaine = 0", No_FamilleClient.Value);
            else
                return new List<MetierCarteClient>();

            List<KeyValuePair<long?, long?>> Trouves = new List<KeyValuePair<long?, long?>>();
            Contexte.SQLReader(Condition + " ORDER BY 2, 1", Ligne => Trouves.Add(new KeyValuePair<long?, long?>(
                Ligne.DataReader.IsDBNull(0) ? (long?)null : Ligne.DataReader.GetInt64(0),
                Ligne.DataReader.IsDBNull(1) ? (long?)null : Ligne.DataReader.GetInt64(1))));

            List<MetierCarteClient> Cartes = new List<MetierCarteClient>();
            foreach (KeyValuePair<long?, long?> Trouve in Trouves)
                Cartes.Add(Charger(Contexte, Trouve.Key, Trouve.Value));
            return Cartes;
        }

        /// <summary>La carte de ce numéro (ou, sans numéro, une carte pas encore écrite du membre), avec son type et son membre.</summary>
        public static MetierCarteClient Charger(ContexteMetier Contexte, long? No_Carte, long? No_Membre)
        {
            MetierCarteClient Carte = new MetierCarteClient();
            if (No_Carte != null)
            {
                Carte.Load(Contexte, Carte._Carte, new ChampWhere("carte", string.Format(CultureInfo.InvariantCulture, "carte.no_carte = {0}", No_Carte.Value)));
                No_Membre = (long?)Carte._Carte["no_membre"];
            }
            else
                Carte._Carte["no_membre"] = No_Membre;
            if (No_Membre != null)
            {
                Carte.Load(Contexte, Carte._Membre, new ChampWhere("membre", string.Format(CultureInfo.InvariantCulture, "membre.no_membre = {0}", No_Membre.Value)));
                long? No_Pays = (long?)Carte.Adresses["no_pays"];
                if (No_Pays != null)
                    Carte._Pays = Convert.ToString(Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT pays FROM pays WHERE no_pays = {0}", No_Pays.Value))) ?? "";
            }
            if (Carte.GetCarteClientNoTypeCarte() != null)
                Carte._MetierTypeCarteClient = MetierTypeCarteClient.LoadFromTypeCarte(Contexte, Carte.GetCarteClientNoTypeCarte().Value);
            if (Carte.IsCarteExistante())
            {
                Carte.Card = new CardInfo
                {
                    title = Carte._MetierTypeCarteClient.GetTypeCarteLibelle(),
                    expired_at = Carte.GetCarteClientDateValidite() == null ? null : Carte.GetCarteClientDateValidite().Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                };
                Carte.Customer = new CustomerInfo { third_id = Carte.GetMembreIdent() };
            }
            return Carte;
        }

        [ErreurAttribut(@"1 : Carte sans code
                         2 : Carte sans membre")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (GetCarteClientCode().Trim() == "") Erreurs.Add(1);
            if (_Carte["no_membre"] == null) Erreurs.Add(2);
            return Erreurs;
        }

        #region Ref
        private class Ref_Carte : TRefTable
        {
            public Ref_Carte() : base("carte")
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                    e.Parent.SetLecture("points", 0);
                };
            }
        }

        private class Ref_Membre : TRefTable
        {
            public Ref_Membre() : base("membre", TypeRW.LECTURE)
            {
                EvConstruction += (sender, e) => new TClassTable(e.Parent, new Ref_FamilleClient());
            }
        }

        private class Ref_FamilleClient : TRefTable
        {
            public Ref_FamilleClient() : base("familleclient", TypeRW.LECTURE)
            {
                EvConstruction += (sender, e) => new TClassTable(e.Parent, new Ref_Adresses());
            }
        }

        private class Ref_Adresses : TRefTable
        {
            public Ref_Adresses() : base("adresses", TypeRW.LECTURE)
            {
            }
        }
        #endregion
    }

    /// <summary>Metier Type de carte client (table typecarte) : ce que fait la carte et où elle vaut.</summary>
    public class MetierTypeCarteClient : CMetier
    {
        /// <summary>L'action de la carte.</summary>
        public class OptionCarte
        {
            public TypeCarte ActionCarte;
            /// <summary>Remise (%) des cartes de remise.</summary>
            public decimal P100;
        }

        /// <summary>Les points d'une carte à points : gain par unité de monnaie, seuil et valeur du cadeau.</summary>
        public class OptionPoint
        {
            public decimal PointParEuro;
            public int MinPoint;
            public decimal MontantCadeau;
        }

        private TClassTable _TypeCarte;

        public MetierTypeCarteClient()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _TypeCarte = new TClassTable(Parent, new Ref_TypeCarte(), ContexteCMetier);
            return new TClassTable[] { _TypeCarte };
        }

        public static MetierTypeCarteClient LoadFromTypeCarte(ContexteMetier Contexte, long No_TypeCarte)
        {
            MetierTypeCarteClient Type = new MetierTypeCarteClient();
            Type.Load(Contexte, No_TypeCarte);
            return Type;
        }

        private int Entier(string Champ) { return _TypeCarte[Champ] == null ? 0 : Convert.ToInt32(_TypeCarte[Champ]); }
        private decimal Decimal(string Champ) { return _TypeCarte[Champ] == null ? 0m : Convert.ToDecimal(_TypeCarte[Champ]); }

        public string GetTypeCarteLibelle() { return _TypeCarte["libelle"] as string ?? ""; }
        public decimal GetTypeCarteP100() { return Decimal("p100"); }
        public int GetTypeCarteDureeValidite() { return Entier("duree_validite"); }

        public OptionCarte GetOptionCarte()
        {
            return new OptionCarte { ActionCarte = (TypeCarte)Entier("actioncarte"), P100 = Decimal("p100") };
        }

        /// <summary>Les déclencheurs des avantages (bits de RepCommon.TDeclancheur).</summary>
        public TDeclancheur GetOptionFidelite()
        {
            return (TDeclancheur)Entier("optionfidelite");
        }

        /// <summary>Les points de la carte ; null si ce type de carte ne compte pas de points (ni fidélité, ni affiliée).</summary>
        public OptionPoint GetOptionPoint()
        {
            TypeCarte Action = GetOptionCarte().ActionCarte;
            if (_TypeCarte.IsCreation || (Action != TypeCarte.Fidelite && Action != TypeCarte.Affiliee)) return null;
            return new OptionPoint { PointParEuro = Decimal("point_par_euro"), MinPoint = MinPoint, MontantCadeau = Decimal("montant_cadeau") };
        }

        /// <summary>Seuil de points d'un cadeau.</summary>
        public int MinPoint { get { return Entier("min_point"); } }

        /// <summary>Vrai si la carte vaut dans ce magasin (son type ne nomme pas de magasins, ou le nomme).</summary>
        public bool IsMagasin(long No_Magasin)
        {
            List<string> Magasins = GetMagasins();
            return Magasins.Count == 0 || Magasins.Contains(No_Magasin.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Les magasins que nomme le type (aucun : tous).</summary>
        public List<string> GetMagasins()
        {
            List<string> Magasins = new List<string>();
            foreach (string M in (_TypeCarte["magasins"] as string ?? "").Split(','))
                if (M.Trim() != "") Magasins.Add(M.Trim());
            return Magasins;
        }

        [ErreurAttribut(@"1 : Type de carte sans libellé")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (GetTypeCarteLibelle().Trim() == "") Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_TypeCarte : TRefTable
        {
            public Ref_TypeCarte() : base("typecarte")
            {
                EvConstruction += (sender, e) => e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
            }
        }
    }
}
