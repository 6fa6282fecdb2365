using System;

using RepCommon;
using RepGestionBase.Replication;
using InfosReaders;
using LoadResources;
using sydaZo.Parametrage;

namespace sydaZo.GestionCdes
{
    /// <summary>
    /// Un détail de livraison pour un client
    /// </summary>
    public class DetailColis
    {
        /// <summary>
        /// Données du détail de colis
        /// </summary>
        private class DetailColisData
        {
            /// <summary>
            /// The same data is held twice: _OriginData is the state as loaded and _CurrentData the
            /// edited state. Sauvegarde compares the two to decide which columns to update.
            /// </summary>
            public int QteLiv = 0;
            public InfosProfil Preparateur = null;
            public DateTime DateBeep = new DateTime(2001, 1, 1);
        }

        /// <summary>
        /// N° du colis de préparation
        /// </summary>
        public string NoDetailColis => _NoSiColisDet;

        /// <summary>
        /// Le détail de la commande à livrer
        /// </summary>
        public DetailLigneCommandeClient DetailCdeClient => _DetailCdeClient;

        /// <summary>
        /// Le colis associé
        /// </summary>
        public Colis Colis => _ParentColis;

        /// <summary>
        /// Le vendeur qui prépare
        /// </summary>
        public InfosProfil Preparateur
        {
            get { return _CurrentData.Preparateur; }
            set { _CurrentData.Preparateur = value; }
        }

        /// <summary>
        /// Quantité livrée
        /// </summary>
        public int QteLiv => _CurrentData.QteLiv;

        /// <summary>
        /// Dernière date de beep
        /// </summary>
        public DateTime DateBeep => _CurrentData.DateBeep;

        /// <summary>
        /// N° identifiant ce détail de colis
        /// </summary>
        private string _NoSiColisDet = "";

        /// <summary>
        /// Données d'origine
        /// </summary>
        // ReSharper disable once InconsistentNaming
        private readonly DetailColisData _OriginData = new DetailColisData();

        /// <summary>
        /// Données actuelles
        /// </summary>
        private readonly DetailColisData _CurrentData = new DetailColisData();

        /// <summary>
        /// N'autorise pas la modification du colis
        /// </summary>
        private bool _DoNotPermitModifyColis = false;

        /// <summary>
        /// Le colis associé
        /// </summary>
        private Colis _ParentColis;

        /// <summary>
        /// Détail de la commande associé
        /// </summary>
        private DetailLigneCommandeClient _DetailCdeClient;

        /// <summary>
        /// Le détail d'un colis
        /// </summary>
        /// <param name="Colis">Colis auquel associé ce détail de colis</param>
        /// <param name="DetailCdeClient">Détail de commande client livré</param>
        public DetailColis(Colis Colis, DetailLigneCommandeClient DetailCdeClient)
        {
            // This public constructor leaves _NoSiColisDet empty, so Sauvegarde will build an
            // insert. _OriginData is never read on that path.
            _ParentColis = Colis;
            _DetailCdeClient = DetailCdeClient;
        }

        /// <summary>
        /// Le détail d'un colis
        /// </summary>
        /// <param name="Colis">Colis auquel associé ce détail de colis</param>
        /// <param name="NoDetailColis">Numéro du colis</param>
        /// <param name="DetailCdeClient">Détail de commande client livré</param>
        /// <param name="ProfilPreparateur">Préparateur</param>
        /// <param name="QteLiv">Quantité livrée</param>
        internal DetailColis(Colis Colis, string NoDetailColis, DetailLigneCommandeClient DetailCdeClient, InfosProfil ProfilPreparateur, int QteLiv)
            : this(Colis, DetailCdeClient)
        {
            // Origin and current start out equal, so a detail just loaded produces no update until
            // QteLiv or Preparateur changes.
            _NoSiColisDet = NoDetailColis;
            _CurrentData.QteLiv = QteLiv;
            _OriginData.QteLiv = QteLiv;
            _CurrentData.Preparateur = ProfilPreparateur;
            _OriginData.Preparateur = ProfilPreparateur;
        }

        /// <summary>
        /// Sauvegarde le détail
        /// </summary>
        public Instruction Sauvegarde()
        {
            if (_DetailCdeClient == null)
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "DetailCdeClient");
            if (_CurrentData.Preparateur == null)
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "ProfilPreparateur");
            // An empty number means the row is not yet in si_colisdet, so all columns are sent in
            // an insert.
            if (_NoSiColisDet == "")
                return new RepGestionBase.Replication.InstructionInsert("si_colisdet", new Field[] {
          new Field("no_si_colis", _ParentColis.NoColis),
          new Field("no_si_detcdecli",  _DetailCdeClient.NoDetail),
          new Field("no_profil",  _CurrentData.Preparateur.NoProfil),
          new Field("qte_liv",  _CurrentData.QteLiv)
        });
            Fields fields = new Fields();
            // Only columns that differ from the loaded values are sent. When nothing differs, the
            // method returns null and the caller gets no instruction.
            if (_CurrentData.Preparateur.NoProfil != _OriginData.Preparateur.NoProfil)
                fields.Add(new Field("no_profil", _CurrentData.Preparateur.NoProfil));
            if (_CurrentData.QteLiv != _OriginData.QteLiv)
                fields.Add(new Field("qte_liv", _CurrentData.QteLiv));
            if (fields.Count > 0)
                return new RepGestionBase.Replication.InstructionUpdate("si_colisdet", fields, _NoSiColisDet);
            return null;
        }

        /// <summary>
        /// Non définitif
        /// </summary>
        public void UnBug(int Qte)
        {
            // Adds Qte with none of ChangeQty's checks and locks the detail: every later ChangeQty
            // call throws.
            _CurrentData.QteLiv += Qte;
            _DoNotPermitModifyColis = true;
        }

        /// <summary>
        /// Change la quantité de livraisons
        /// </summary>
        public void ChangeQty(int Qte)
        {
            if (_DoNotPermitModifyColis)
                throw new Exception(LoadPack.Translate("Vous ne pouvez pas modifier ce colis !"));

            if (_DetailCdeClient == null)
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire au changement du colis n'a pas été renseignée"), "DetailCdeClient");
            // The preparer is switched to the order's current profile before the quantity checks,
            // so a change that is then rejected still changes Preparateur.
            Preparateur = _ParentColis.Commande.CurrentProfil;

            // The parcel cannot go below zero: with QteLiv 3, Qte -4 is rejected, while Qte -3
            // brings it to 0.
            if (_CurrentData.QteLiv + Qte < 0)
                throw new ArgumentException(LoadPack.Translate("Vous ne pouvez pas retirer plus d'articles du colis qu'il n'y en a déjà !"), "Qte");
            // Only additions are limited by what remains to ship (Qte_restante 2 rejects Qte 3). A
            // negative Qte always passes this test.
            if (Qte > _DetailCdeClient.Qte_restante)
                throw new ArgumentException(LoadPack.Translate("Vous ne pouvez pas livrer plus d'articles que le client n'en a commandé !"), "Qte");

            _CurrentData.QteLiv += Qte;
            // The order line's shipped quantity moves by the same amount, keeping it in step with
            // this parcel.
            _DetailCdeClient.Qte_exp += Qte;

            _CurrentData.DateBeep = DateTime.Now;
        }
    }
}
