using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepMetier;
using TemplateObjet.ParamsControl;

namespace norteRo.Metier.Client
{
    /// <summary>
    /// Ce qui choisit les destinataires d'un mailing ou d'un envoi de SMS : des paramètres (MailingParams : tous les clients ou
    /// des filtres de clients, bons à générer). Réalisé par les options des envois automatiques (SMSAutoOptions).
    /// </summary>
    public interface IMetierFiltreMailing
    {
    }

    /// <summary>
    /// Metier Mailing : un envoi (mailing) et ses destinataires (mailingmembre : membre, envoyé ou non, bon généré).
    /// </summary>
    public class MetierMailing : CMetier
    {
        /// <summary>Les bons (chèques) qu'un mailing génère pour chaque destinataire.</summary>
        [Serializable]
        public class BonsMailing
        {
            public bool GenerationBon;
            public long? NoMonnaies;
            public decimal Montant;
        }

        /// <summary>
        /// Les paramètres d'un mailing : tous les clients, ou ceux des filtres (inclus ou exclus) ; les bons à leur générer ; le texte
        /// qui leur est envoyé (mailing.message).
        /// </summary>
        [Serializable]
        public class MailingParams
        {
            public bool AllClient;
            public BonsMailing Bons = new BonsMailing();
            public List<MailingFilter> Filters = new List<MailingFilter>();
            public string Message = "";
        }

        /// <summary>Un filtre de clients du mailing : le filtre (XML du composant de filtre) et s'il ajoute ou retire ses clients.</summary>
        [Serializable]
        public class MailingFilter
        {
            public bool Add;
            public string XMLFilter = "";

            public static MailingFilter CreateMailingFilter(bool Add, Filters.FilterComponent FilterComponent, IParamsValues ParamsValues)
            {
                return new MailingFilter { Add = Add, XMLFilter = FilterComponent.XMLFilter ?? "" };
            }
        }

        /// <summary>Une ligne du bilan d'un mailing : un client choisi, son bon s'il en a reçu un, et si le message lui est parti.</summary>
        public class InfoMailing
        {
            public long NoMembre;
            public string Telephone = "";
            public long? NoMagasin;
            /// <summary>La ligne du client dans le mailing enregistré (mailingmembre), null tant qu'il n'est pas enregistré.</summary>
            public long? NoMailingMembre;
            public long? NoBon;
            public string CodeBon = "";
            public DateTime? ValiditeBon;
            public bool Envoye;
        }

        private TClassTable _Mailing;

        public MetierMailing()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Mailing = new TClassTable(Parent, new Ref_Mailing(), ContexteCMetier);
            return new TClassTable[] { _Mailing };
        }

        /// <summary>Supprime définitivement un mailing en quarantaine et ses destinataires (purge de la base).</summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long no)
        {
            if (!IsDeleteMasseSQL(ContexteMetier, "mailing", no))
                return;
            ContexteMetier.Transaction(true);
            try
            {
                DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_mailingmembre FROM mailingmembre WHERE no_mailing = {0}", no), "mailingmembre");
                DeleteMasseSQL(ContexteMetier, "mailing", no);
                ContexteMetier.Commit();
            }
            catch
            {
                ContexteMetier.RollBack();
                throw;
            }
        }

        [ErreurAttribut(@"1 : Libellé du mailing non défini")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (string.IsNullOrEmpty(_Mailing["libelle"] as string)) Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_Mailing : TRefTable
        {
            public Ref_Mailing() : base("mailing")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_MailingMembre());
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                };
            }
        }

        private class Ref_MailingMembre : TRefTable
        {
            public Ref_MailingMembre() : base("mailingmembre")
            {
            }
        }
    }
}
