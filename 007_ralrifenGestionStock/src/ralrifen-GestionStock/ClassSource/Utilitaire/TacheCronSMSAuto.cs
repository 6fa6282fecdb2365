/*
 * Cron task that runs automatic SMS sending from its SMSAutoOptions configuration. It checks the
 * options and the message text, recomputes the client selection, saves bons and mailing, sends
 * automatically, and builds a summary of sent SMS, bons and per-number errors. UEG_Exceptions of
 * type UserBAD found in the exception chain become the task message with IsError set; any other
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoadResources;
using norteRo.Metier.Client;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace norteRo.Utilitaire
{
    public class TacheCronSMSAuto : CronTacheWithArgs<SMSAutoOptions>
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            // The flag is set again on every run.
            this.Flags |= CronTabOptions.ForceTaskAccounting; // force de nouveau l'accountingtache avec le CronTache

            OutArgs.IsError = false;

            try
            {
                List<int> Erreurs;
                if (!_Configuration.CheckData(ctx, out Erreurs))
                {
                    List<string> Causes = new List<string>();
                    // Codes 3, 4 and 5 get their own sentence; any other code is shown as "Erreur
                    // n".
                    foreach (int Erreur in Erreurs)
                        Causes.Add(Erreur == 3 ? LoadPack.Translate("La monnaie du bon n'est pas définie")
                            : Erreur == 4 ? LoadPack.Translate("Le montant du bon est incorrect")
                            : Erreur == 5 ? LoadPack.Translate("Aucun client n'est sélectionné (ni tous les clients, ni filtre)")
                            : LoadPack.StringFormat("Erreur {0}", Erreur));
                    throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD, LoadPack.StringFormat("Les options de l'envoi automatique sont incorrectes : {0}", string.Join(" ; ", Causes)));
                }
                string Texte = _Configuration.GetMailingParams().Message;
                if (string.IsNullOrWhiteSpace(Texte))
                    throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD, LoadPack.Translate("Le texte du SMS automatique est vide"));

                // The selection is always recomputed, which resets the saved mailing id, so each
                // run records a new mailing.
                List<MetierMailing.InfoMailing> Clients = _Configuration.GetInfoMailing(ctx, true);
                if (Clients.Count == 0)
                {
                    OutArgs.Message = LoadPack.Translate("Aucun client ne correspond à la sélection.");
                    return;
                }
                _Configuration.InitSMS(ctx);
                // Saving before sending gives each recipient a mailingmembre id, which the
                // automatic send needs to mark it as sent.
                _Configuration.Sauvegarde(ctx);
                SendSMS.Travail Travail = _Configuration.SetEnvoiPublicPostage(ctx, Texte, true);

                // Counts clients that hold a bon after saving, including bons they already had.
                int NbBons = Clients.Count(c => c.NoBon != null);
                OutArgs.Message = LoadPack.StringFormat("{0} SMS envoyé(s) sur {1} client(s) choisi(s)", Travail.Envoyes.Count, Clients.Count);
                if (NbBons > 0)
                    OutArgs.Message += LoadPack.StringFormat(", {0} bon(s) de {1} généré(s)", NbBons, _Configuration.GetMailingParams().Bons.Montant);
                OutArgs.Message += ".";
                foreach (KeyValuePair<string, string> Erreur in Travail.Erreurs)
                    OutArgs.Message += "\n" + LoadPack.StringFormat("SMS non envoyé au {0} : {1}", Erreur.Key, Erreur.Value);
                // The run is an error as soon as one SMS failed, even if others were sent.
                OutArgs.IsError = Travail.Erreurs.Count > 0;
            }
            catch (Exception ex)
            {
                // Looks through the exception chain for a UserBAD error to show its title, cause
                // and solution.
                logger.UEG_Exception fcEx = logger.UEG_Exception.SearchFirstMatchingException(ex, (int)logger.ErrorType.UserBAD);

                if (fcEx != null)
                {
                    OutArgs.Message = fcEx.UError.Titre + "\n\n" + fcEx.UError.Cause + "\n\n" + fcEx.UError.Solution;
                    OutArgs.IsError = true;
                }
                else
                    throw;
            }
        }
    }
}
