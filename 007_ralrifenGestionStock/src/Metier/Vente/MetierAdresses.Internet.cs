using System;
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;

namespace torbeZo
{
    /// <summary>
    /// L'adresse en écriture (adresses de livraison des clients des sites) : les Set* notent les valeurs, Sauvegarde crée l'adresse
    /// (avec le numéro donné par CreerAvecNumeroInterne s'il y en a un) ou met à jour les champs changés d'une adresse chargée.
    /// </summary>
    public partial class MetierAdresses
    {
        long? _NoForce;
        readonly Dictionary<string, object> _Champs = new Dictionary<string, object>();

        /// <summary>Une nouvelle adresse qui prendra ce numéro (celui que le site lui a donné).</summary>
        public static MetierAdresses CreerAvecNumeroInterne(long No_Adresses)
        {
            return new MetierAdresses { _NoForce = No_Adresses };
        }

        /// <summary>Vrai pour une adresse pas encore écrite (nouvelle, ou chargée par un numéro qui n'existe pas).</summary>
        public override bool IsCreation()
        {
            return _Adresses == null || base.IsCreation();
        }

        /// <summary>Le membre de l'adresse (null pour l'adresse principale d'une famille).</summary>
        public long? GetAdressesNoMembre()
        {
            object v;
            if (_Champs.TryGetValue("no_membre", out v)) return (long?)v;
            return _Adresses == null || _Adresses["no_membre"] == null ? (long?)null : Convert.ToInt64(_Adresses["no_membre"], CultureInfo.InvariantCulture);
        }

        #region Set
        public void SetAdressesNoMembre(long No_Membre) { _Champs["no_membre"] = No_Membre; }
        public void SetAdressesTypeAdresse(TypeAdresses Type) { _Champs["typeadresse"] = (int)Type; }
        public void SetAdressesMemo(string Memo) { _Champs["memo"] = Memo ?? ""; }
        public void SetAdressesLibelle(string Libelle) { _Champs["libelle"] = (Libelle ?? "").Trim(); }
        public void SetAdressesRaisonSociale(string Valeur) { _Champs["raisonsociale"] = Valeur ?? ""; }
        public void SetAdressesAdresse1(string Valeur) { _Champs["adresse1"] = Valeur ?? ""; }
        public void SetAdressesAdresse2(string Valeur) { _Champs["adresse2"] = Valeur ?? ""; }
        public void SetAdressesAdresse3(string Valeur) { _Champs["adresse3"] = Valeur ?? ""; }
        public void SetAdressesCodePostal(string Valeur) { _Champs["code_postal"] = Valeur ?? ""; }
        public void SetAdressesVille(string Valeur) { _Champs["ville"] = Valeur ?? ""; }
        public void SetAdressesNoPays(long No_Pays) { _Champs["no_pays"] = No_Pays; }
        public void SetAdressesTel1(string Valeur) { _Champs["tel1"] = Valeur ?? ""; }
        #endregion

        /// <summary>Écrit l'adresse : création, ou mise à jour des champs changés.</summary>
        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            Fields F = new Fields();
            foreach (KeyValuePair<string, object> kv in _Champs) F.Add(new Field(kv.Key, kv.Value));
            if (IsCreation())
            {
                if (_NoForce != null) F.Add(new Field("no_adresses", _NoForce.Value));
                ContexteMetier.SendToReplicateur(new InstructionInsert("adresses", F));
            }
            else if (F.Count > 0)
                ContexteMetier.SendToReplicateur(new InstructionUpdate("adresses", F, Convert.ToString(_Adresses["no_adresses"], CultureInfo.InvariantCulture)));
            _Champs.Clear();
        }
    }
}
