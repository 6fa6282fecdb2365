using GestionBase;
using norteRo;
using norteRo.Metier.Client;
using static norteRo.Metier.Client.MetierMailing;
using norteRo.Utilitaire;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace norteRo.Utilitaire
{
    public class SMSAutoOptions : TemplateObjet.SerializableXml<SMSAutoOptions>, IMetierFiltreMailing
    {
        public bool GenererMailing;
        public int TypeFiltre = 1;
        public MailingParams MailingParams = new MailingParams();

        private ralrifen_Systeme.Utilitaire.SendSMS _SendSMS;

        public void AddFilters(bool Add, Filters.FilterComponent FilterComponent, IParamsValues ParamsValues)
        {
            MailingFilter Filter = MailingFilter.CreateMailingFilter(Add, FilterComponent, ParamsValues);

            this.GetMailingParams().Filters.Add(Filter);
        }

        [ErreurAttribut(@"3 La Monnais du bon n'est pas définie
                         4 Le montant du bon est incorrecte 
                         5 aucune client de sélectionné")]

        public bool CheckData(RepGestionBase.ContexteMetier ContexteMetier, EventHandler<CMetier.CheckDataEventArgs> EvCheckData)
        {
            this.EvCheckData += EvCheckData;
            try
            {
                List<int> ListErreur = null;

                return this.CheckData(ContexteMetier, out ListErreur);
            }
            finally
            {
                this.EvCheckData -= EvCheckData;
            }
        }

        public bool CheckData(RepGestionBase.ContexteMetier ContexteMetier, out List<int> ListErreur)
        {
            List<int> _ListErreur = new List<int>();
            ListErreur = _ListErreur;
            try
            {
                _ListErreur.AddRange(this.ListCheckData(ContexteMetier));
            }
            catch (Exception ex)
            {
                throw new logger.UEG_Exception(ex, (int)logger.ErrorType.DEVMessage, new object[] { LoadResources.LoadPack.Translate("Donnée incompatible avec l'objet") });
            }

            if (this.EvCheckData != null)
            {
                bool ValidationOK = true;

                foreach (int numErreur in _ListErreur)
                {
                    CMetier.CheckDataEventArgs eventArgs = new CMetier.CheckDataEventArgs(numErreur);

                    this.EvCheckData(this, eventArgs);

                    ValidationOK &= eventArgs.ForceValidation;
                }

                if (ValidationOK)
                    return true;
            }

            return _ListErreur.Count == 0;
        }

        public List<int> ListCheckData(RepGestionBase.ContexteMetier ContexteMetier)
        {
            List<int> listErreurs = new List<int>();

            if (GetMailingParams() != null)
            {
                if (GetMailingParams().Bons != null && GetMailingParams().Bons.GenerationBon)
                {
                    if (!GetMailingParams().Bons.NoMonnaies.HasValue)
                        listErreurs.Add(3);

                    if (GetMailingParams().Bons.Montant == 0) // Invalider le montant du bon pour 0,00 €
                        listErreurs.Add(4);
                }

                if (!GetMailingParams().AllClient && GetMailingParams().Filters.Count == 0)
                    listErreurs.Add(5);
            }

            return listErreurs;
        }

        public List<InfoMailing> GetInfoMailing(RepGestionBase.ContexteMetier ContexteMetier, bool ReCalculSelection = false, DateTime? DateCloture = default(DateTime?))
        {
            return new List<InfoMailing>();
        }

        public List<MailingFilter> GetMailingFilters()
        {
            return this.GetMailingParams().Filters;
        }

        public MailingParams GetMailingParams()
        {
            return this.MailingParams;
        }

        public void RemoveFilters(MailingFilter MailingFilter)
        {
            this.GetMailingParams().Filters.Remove(MailingFilter);
        }

        public event EventHandler<CMetier.CheckDataEventArgs> EvCheckData;

        public bool SupportEnvoie
        {
            get { return false; }
        }

        public void InitSMS(ContexteMetier ContexteMetier)
        {
            _SendSMS = new ralrifen_Systeme.Utilitaire.SendSMS(ContexteMetier);
        }

        public ralrifen_Systeme.Utilitaire.SendSMS SendSMS { get { return _SendSMS; } }

        public void Sauvegarde(ContexteMetier ContexteMetier, bool reload = false)
        {

        }

        public ralrifen_Systeme.Utilitaire.SendSMS.Travail SetEnvoiPublicPostage(ContexteMetier ContexteMetier, string Corps, bool EnvoiAuto = false)
        {
            return null;
        }
    }
}
