using System;
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;

namespace torbeZo
{
    /// <summary>
    /// Le client en écriture (fiches créées ou modifiées par les sites internet et les imports) : les Set* notent les valeurs du membre,
    /// de sa famille et de l'adresse de la famille ; Sauvegarde les écrit. Un client créé (CreateClient, CreerAvecNumeroInterne)
    /// s'écrit adresse puis famille (qui reçoit le numéro de l'adresse) puis membre (qui reçoit celui de la famille) ; un client
    /// chargé ne met à jour que les champs changés. Un type de carte donné (SetNoTypeCarte) fait émettre au client créé une carte
    /// de ce type.
    /// </summary>
    public partial class MetierClient
    {
        bool _Nouveau;
        long? _NoMembreForce, _NoAdresseForce, _NoTypeCarte;
        long? _NoMembreEcrit;
        string _CodeCarte;
        readonly Dictionary<string, object> _ChampsMembre = new Dictionary<string, object>();
        readonly Dictionary<string, object> _ChampsFamille = new Dictionary<string, object>();
        readonly Dictionary<string, object> _ChampsAdresse = new Dictionary<string, object>();

        /// <summary>Un nouveau client (membre chef de sa famille, avec l'adresse de la famille), à écrire par Sauvegarde.</summary>
        public static MetierClient CreateClient(ContexteMetier Contexte)
        {
            return new MetierClient { _Nouveau = true };
        }

        /// <summary>Un nouveau client qui prendra ce numéro de membre (et ce numéro d'adresse) : ceux que le site lui a donnés.</summary>
        public static MetierClient CreerAvecNumeroInterne(ContexteMetier Contexte, long No_Membre)
        {
            return new MetierClient { _Nouveau = true, _NoMembreForce = No_Membre };
        }

        public static MetierClient CreerAvecNumeroInterne(ContexteMetier Contexte, long No_Membre, long No_Adresse)
        {
            return new MetierClient { _Nouveau = true, _NoMembreForce = No_Membre, _NoAdresseForce = No_Adresse };
        }

        public override bool IsCreation()
        {
            return _Nouveau || base.IsCreation();
        }

        /// <summary>Le numéro du membre (celui donné à l'écriture pour un client créé ; 0 avant).</summary>
        public long GetMembreNoMembre()
        {
            if (_NoMembreEcrit != null) return _NoMembreEcrit.Value;
            if (_Nouveau) return _NoMembreForce ?? 0;
            return _Membre["no_membre"] == null ? 0 : Convert.ToInt64(_Membre["no_membre"], CultureInfo.InvariantCulture);
        }

        public string GetMembreIdent()
        {
            object v;
            if (_ChampsMembre.TryGetValue("ident", out v)) return (string)v;
            return _Nouveau ? "" : _Membre["ident"] as string ?? "";
        }

        #region Set
        public void SetMembreChef(bool Chef) { _ChampsMembre["chef"] = Chef; }
        public void SetMembreIdent(string Ident) { _ChampsMembre["ident"] = Ident ?? ""; }
        public void SetMembreSexe(Sexe Sexe) { _ChampsMembre["sexe"] = (int)Sexe; }
        public void SetMembreNom(string Nom) { _ChampsMembre["nom"] = Nom ?? ""; }
        public void SetMembrePrenom(string Prenom) { _ChampsMembre["prenom"] = Prenom ?? ""; }
        /// <summary>Le téléphone (fixe) du membre, membre.tel.</summary>
        public void SetMembreTel1(string Tel) { _ChampsMembre["tel"] = Tel ?? ""; }
        /// <summary>Le second téléphone (mobile) du membre.</summary>
        public void SetMembreTel2(string Tel) { _ChampsMembre["tel2"] = Tel ?? ""; }
        public void SetMembreMail(string Mail) { _ChampsMembre["mail"] = (Mail ?? "").Trim().ToLowerInvariant(); }
        public void SetMembreJJ1(short Jour) { _ChampsMembre["jj1"] = (int)Jour; }
        public void SetMembreMM1(short Mois) { _ChampsMembre["mm1"] = (int)Mois; }
        public void SetMembreAA1(short Annee) { _ChampsMembre["aa1"] = (int)Annee; }
        public void SetMembreMotDePasse(string MotDePasse) { _ChampsMembre["motdepasse"] = MotDePasse ?? ""; }

        /// <summary>L'accord du client pour la lettre d'information : le bit 1 de membre.flag.</summary>
        public void SetMembreTypeMailingMembre(TypeMailingMembre Accord)
        {
            int Flag = _Nouveau || _Membre["flag"] == null ? 0 : Convert.ToInt32(_Membre["flag"], CultureInfo.InvariantCulture);
            object Note;
            if (_ChampsMembre.TryGetValue("flag", out Note)) Flag = (int)Note;
            _ChampsMembre["flag"] = Accord == TypeMailingMembre.Autorisation_OUI ? Flag | 1 : Flag & ~1;
        }

        /// <summary>Le magasin du client (celui de sa famille).</summary>
        public void SetFamilleClientNoMagasin(long No_Magasin) { _ChampsFamille["no_magasin"] = No_Magasin; }

        /// <summary>Le type de la carte de fidélité émise au client à sa création.</summary>
        public void SetNoTypeCarte(long No_TypeCarte) { _NoTypeCarte = No_TypeCarte; }

        /// <summary>Le code de la carte émise au client à sa création (une carte est émise dès qu'un code ou un type est donné).</summary>
        public void SetCodeBarre(string Code) { _CodeCarte = string.IsNullOrWhiteSpace(Code) ? null : Code.Trim(); }

        /// <summary>La date de création de la famille du client (familleclient.date_creation).</summary>
        public void SetFamilleClientDateCreate(DateTime Date) { _ChampsFamille["date_creation"] = Date.Date; }

        public void SetAdressesNoPays(long No_Pays) { _ChampsAdresse["no_pays"] = No_Pays; }
        public void SetAdressesRaisonSociale(string Valeur) { _ChampsAdresse["raisonsociale"] = Valeur ?? ""; }
        public void SetAdressesAdresse1(string Valeur) { _ChampsAdresse["adresse1"] = Valeur ?? ""; }
        public void SetAdressesAdresse2(string Valeur) { _ChampsAdresse["adresse2"] = Valeur ?? ""; }
        public void SetAdressesAdresse3(string Valeur) { _ChampsAdresse["adresse3"] = Valeur ?? ""; }
        public void SetAdressesCodePostal(string Valeur) { _ChampsAdresse["code_postal"] = Valeur ?? ""; }
        public void SetAdressesVille(string Valeur) { _ChampsAdresse["ville"] = Valeur ?? ""; }
        public void SetAdressesTel1(string Valeur) { _ChampsAdresse["tel1"] = Valeur ?? ""; }
        #endregion

        static Fields Champs(Dictionary<string, object> Valeurs)
        {
            Fields F = new Fields();
            foreach (KeyValuePair<string, object> kv in Valeurs) F.Add(new Field(kv.Key, kv.Value));
            return F;
        }

        /// <summary>Écrit le client : création (adresse, famille, membre, carte) ou mise à jour des champs changés.</summary>
        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            if (_Nouveau)
            {
                Fields Adresse = Champs(_ChampsAdresse);
                if (_NoAdresseForce != null) Adresse.Add(new Field("no_adresses", _NoAdresseForce.Value));
                Adresse.Add(new Field("typeadresse", (int)TypeAdresses.Propriétaire));
                InstructionInsert Insertion = new InstructionInsert("adresses", Adresse);
                InstructionInsert Famille = new InstructionInsert("familleclient", Champs(_ChampsFamille));
                Fields Membre = Champs(_ChampsMembre);
                if (_NoMembreForce != null) Membre.Add(new Field("no_membre", _NoMembreForce.Value));
                if (!_ChampsMembre.ContainsKey("chef")) Membre.Add(new Field("chef", true));
                Membre.Add(new Field("date_creation", DateTime.Today));
                if (_ChampsFamille.ContainsKey("no_magasin")) Membre.Add(new Field("no_magasin", _ChampsFamille["no_magasin"]));
                InstructionInsert InsMembre = new InstructionInsert("membre", Membre);
                Famille.Instructions.Add(InsMembre);
                Insertion.Instructions.Add(Famille);
                NoReturns Retours = ContexteMetier.SendToReplicateur(Insertion);
                _NoMembreEcrit = _NoMembreForce ?? Convert.ToInt64(Retours.ReturnNo_Interne("membre"), CultureInfo.InvariantCulture);
                long NoAdresse = _NoAdresseForce ?? Convert.ToInt64(Retours.ReturnNo_Interne("adresses"), CultureInfo.InvariantCulture);
                ContexteMetier.SendToReplicateur(new InstructionUpdate("adresses", new Field("no_membre", _NoMembreEcrit.Value), NoAdresse.ToString(CultureInfo.InvariantCulture)));
                if (_NoTypeCarte != null || _CodeCarte != null)
                {
                    MetierCarteClient Carte = new MetierCarteClient(_CodeCarte);
                    Carte.SetCarteClientDateEmit(DateTime.Now);
                    if (_NoTypeCarte != null) Carte.SetCarteClientNoTypeCarte(ContexteMetier, _NoTypeCarte.Value);
                    Carte.SetCarteClientNoMembre(_NoMembreEcrit.Value);
                    Carte.Sauvegarde(ContexteMetier);
                }
                _Nouveau = false;
            }
            else
            {
                if (base.IsCreation())
                    throw new InvalidOperationException(LoadResources.LoadPack.Translate("Le client à modifier n'existe pas"));
                Instructions Ins = new Instructions();
                if (_ChampsMembre.Count > 0)
                    Ins.Add(new InstructionUpdate("membre", Champs(_ChampsMembre), Convert.ToString(_Membre["no_membre"], CultureInfo.InvariantCulture)));
                TClassTable Famille = _Membre.GetTable("familleclient");
                if (_ChampsFamille.Count > 0 && Famille["no_familleclient"] != null)
                    Ins.Add(new InstructionUpdate("familleclient", Champs(_ChampsFamille), Convert.ToString(Famille["no_familleclient"], CultureInfo.InvariantCulture)));
                if (_ChampsAdresse.Count > 0 && Famille["no_adresses"] != null)
                    Ins.Add(new InstructionUpdate("adresses", Champs(_ChampsAdresse), Convert.ToString(Famille["no_adresses"], CultureInfo.InvariantCulture)));
                if (Ins.Count > 0) ContexteMetier.SendToReplicateur(Ins);
            }
            _ChampsMembre.Clear();
            _ChampsFamille.Clear();
            _ChampsAdresse.Clear();
        }
    }
}
