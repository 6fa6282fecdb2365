/*
 * A cash-register dialog that loads one sale debit and then, depending on the action chosen in
 * avAction, reprints its ticket, prints a facturette or a full invoice, prints the
 * BON_RECEPTION_CLIENT report, or opens the drawer. On load, a starting debit code is computed and
 * validated. vCode_Validated and vRechercheDebit_Click then load the debit and any invoice tied to
 * its sale line inside SGBDM.Action, store them in _MetierDebit and _MetierFacture, and call
 * ModifDebit to refill and lock or unlock the customer fields. The customer comes either from the
 * member search with its address picker, or from fields typed by hand. Before vOk_Click creates or
 * changes an invoice, ForceMembreOk checks the required fields and CheckForFactModifs compares the
 * form with the saved invoice. _ModifFact and _MembreOk are shared between these handlers and
 * decide which controls are enabled.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text.RegularExpressions;

// VegaControl
using VegaControl;
using VegaControl.Templates;
using VReport.Formaters;

// AvControl
using AvControl;
using AvForm;
using AvForm.HotSpot;

// RepGestion
using Parametre;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;

// RepMetier
using RepMetier;
using RepMetier.MsgLog;
using IOLicence;
using LienSGBDM;
using LienSGBDM.Impressions;
using LienSGBDM.UIs;
using DesignProgress;
using TemplateObjet;
using logger;

// MetierGestCom
using norteRo.Metier.Mouvement;

// SmartText
using AvTextBox;
using AvTextBox.Refer;
using ImpressionDirect;

using System.Collections.Generic;
using system = System;

namespace Ventes.GestionVente
{
  /// <summary>
  /// Description résumée de UtilitaireCaisse.
  /// </summary>
  public class UtilitaireCaisseNF525 : AvForm.VForm
  {
    /// <summary>
    /// Lists the ActionF8 values; the selected one picks the branch taken in vOk_Click and the
    /// enabling rules in actionAffichage and ModifDebit.
    /// </summary>
    private AvTextBox.AvListEnum avAction;
    private VegaControl.VLabel vLabel1;
    private VegaControl.VLabel vLabel2;
    private VegaControl.Templates.VButtonTemplate vAnnule;
    private VegaControl.Templates.VButtonTemplate vOk;
    private VegaControl.VGroupBox vGroupBox1;
    private AvControl.ControlCode vCode;
    private LienSGBDM.UIs.FileSchema vFamilleClient;
    private LienSGBDM.UIs.FileSchema vMembre;
    private LienSGBDM.UIs.FileSchema fAdresses;
    private VegaControl.VButton vRechercheDebit;
    private System.Windows.Forms.Label avRechMembreLabel;
    private AvTextBox.AvRechFile avRechMembre;
    private VegaControl.VTextBox vTextBoxAddr3;
    private VegaControl.VTextBox vTextBoxAddr2;
    private VegaControl.VTextBox vTextBoxAddr1;
    private AvTextBox.AvRechFile avRechFilePays;
    private VegaControl.VTextBox vTextBoxNomClient;
    private System.Windows.Forms.Label labelPays;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label labelCli;
    private System.Windows.Forms.Label labelAddrCli;
    private AvTextBox.AvRecherche avRechercheAddrCli;
    private System.Windows.Forms.Label labelVille;
    private System.Windows.Forms.Label labelCodePostal;
    private VegaControl.VTextBox vTextBoxVille;
    private VegaControl.VTextBox vTextBoxCodePostal;
    private Browse.BrowseColumnHeader browseColumnHeaderLibAddr;
    private Browse.BrowseColumnHeader browseColumnHeaderAddr1;
    private Browse.BrowseColumnHeader browseColumnHeaderAddr2;
    private Browse.BrowseColumnHeader browseColumnHeaderAddr3;
    private Browse.BrowseColumnHeader browseColumnHeaderCodePostal;
    private Browse.BrowseColumnHeader browseColumnHeaderVille;
    private Browse.BrowseColumnHeader browseColumnHeaderPays;
    private VegaControl.Templates.VButtonTemplate vButtonTemplateModifyFact;
    private VegaControl.VButton vButtonCancelFact;
    private System.Windows.Forms.Label label1;
    private VegaControl.VTextBox vRaisonSociale;
    /// <summary>
    /// Sale context used to load debits and compute the starting code; UtilitaireCaisse_Load
    /// dereferences it, so it must be set before the form loads.
    /// </summary>
    public ralrifen_Ventes.MetierJourneeVente _MetierJourneeVente = null;
    /// <summary>
    /// Debit currently shown; null when no debit matches the code, in which case vOk_Click refuses
    /// every action except Tiroir.
    /// </summary>
    public ralrifen_Ventes.MetierDebit _MetierDebit = null;
    /// <summary>
    /// Invoice found for the loaded debit's sale line, or null when there is none; set again by
    /// every debit load and cleared by the cancel button.
    /// </summary>
    private norteRo.Metier.Mouvement.MetierFacture _MetierFacture = null;
    /// <summary>
    /// True once the modify button is pressed; every debit load resets it to false, and while true
    /// the OK path rewrites the existing invoice when CheckForFactModifs finds a difference.
    /// </summary>
    private bool _ModifFact = false;
    /// <summary>
    /// True when the loaded debit carries a member card; ClearMembre resets it, and it keeps the
    /// member search disabled in Facture mode.
    /// </summary>
    private bool _MembreOk;
    private readonly object _Mutex = new object();
    /// <summary>
    /// Name taken from the member search when a member is validated, written back into the name box
    /// when an address is picked so the address load does not lose it.
    /// </summary>
    private string _NomClient = "";  

    /// <summary>
    /// Variable nécessaire au concepteur.
    /// </summary>
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Designer constructor; it leaves _MetierJourneeVente null, so callers use the overload below.
    /// </summary>
    public UtilitaireCaisseNF525()
      : base()
    {
      //
      // Requis pour la prise en charge du concepteur Windows Forms
      //
      InitializeComponent();
      // Binds the list to the ActionF8 enum so SelectedItem can be cast to ActionF8 throughout the
      // form.
      avAction.Enumeration = "Ventes.GestionVente.ActionF8, Ventes";
      // Adds these columns to the member lookup's SELECT clause.
      avRechMembre.SetSqlAddColSelect("no_familleclient, ident, nom, prenom");
    }

    /// <summary>
    /// Chains to the designer constructor first, so the controls exist before the sale context is
    /// stored.
    /// </summary>
    public UtilitaireCaisseNF525(ralrifen_Ventes.MetierJourneeVente MetierJourneeVente)
      : this()
    {
      _MetierJourneeVente = MetierJourneeVente;
    }

    private void vAnnule_Click(object sender, System.EventArgs e)
    {
      this.Close();
    }

    /// <summary>
    /// All form values are copied into locals at click time, and the SGBDM and VReporter delegates
    /// below read those copies instead of the controls.
    /// </summary>
    private void vOk_Click(object sender, System.EventArgs e)
    {
      // Capture des variables de la fenêtre
      //
      string choixNoMembre = avRechMembre.Choix,
             nomMembre     = vTextBoxNomClient.Text,
             addr1         = vTextBoxAddr1.Text,
             addr2         = vTextBoxAddr2.Text,
             addr3         = vTextBoxAddr3.Text,
             codePostal    = vTextBoxCodePostal.Text,
             ville         = vTextBoxVille.Text,
             pays          = avRechFilePays.Text,
             raisonsociale = vRaisonSociale.Text;
      // On teste le type d'action
      switch ((ActionF8)avAction.SelectedItem)
      {
        // These three actions share one flow: only Facturette touches the invoice, while Ticket
        // and SansPVTicket just set printticket for the success delegate.
        case ActionF8.Facturette:
        case ActionF8.Ticket:
        case ActionF8.SansPVTicket:
          // Variables
          ActionF8 action = (ActionF8)avAction.SelectedItem;
          // Stays false unless modify mode is on and CheckForFactModifs reports a difference; when
          // false, the create branch below calls CreateOrFacture with the sale line number.
          bool haveToChangeFact = false;
          // Set inside the work delegate and read in the success delegate, which decides whether
          // the ticket print is started.
          bool printticket = false;
          // Filled inside the work delegate, either by reloading or by reusing _MetierDebit, and
          // copied back into _MetierDebit on success.
          ralrifen_Ventes.MetierDebit metierdebit = null;
          // La methode est en asynchrone
          if (_MetierDebit == null || _MetierDebit.GetLigVteNoLigVte() == null)
          {
            // No debit or no sale line loaded: a message is attached to the code field and the
            // click ends with nothing printed.
            new AvForm.VCtrlHotSpot(vCode, 150994948); return;
          }
          // Verification si il faut créer ou modifier une facture
          if (action == ActionF8.Facturette)
          {
            if (_MetierFacture == null || _ModifFact)
            {
              // Customer data is validated only when an invoice will be created (none yet) or
              // changed (modify mode); an unchanged existing invoice is reprinted as it is.
              if (!ForceMembreOk()) return;
            }
            if (_ModifFact)
              haveToChangeFact = CheckForFactModifs();
          }
          // On appel la fonction SGBD asynchrone pour imprimer le debit
          if (action == ActionF8.Facturette)
          {
            // Choosing Cancel in this prompt breaks out of the switch, so nothing is printed and
            // the dialog stays open.
            if (DialogResult.OK != MessageBox.Show(this.FindForm(), LoadResources.LoadPack.Translate("Placer la facturette dans l'imprimante et appuyer sur Ok."), LoadResources.LoadPack.Translate("En attente !"), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk))
              break;
          }
          // If the code typed differs from the loaded debit's number, the work delegate reloads
          // the debit for this code, so the debit printed matches the field.
          long code = vCode.Value;
          // The three delegates are the work, run with a front-end context, the success step, and
          // an error handler that returns true when it has dealt with the error itself.
          SGBDM.Action(this.Owner, delegate(ContexteFrontEnd c)
          {
            // Chargement du bon debit
            if (code != _MetierDebit.GetLigVteNDebit())
              metierdebit = _MetierJourneeVente.LoadNDebit(c, code);
            else
              metierdebit = _MetierDebit;
            // ON teste si il existe bien un debit avant de continuer
            if (metierdebit != null)
            {
              if (action == ActionF8.Facturette)
              {
                // A member counts as chosen only when Choix is non-empty and not "0"; ModifDebit
                // sets "0" for an invoice without a member.
                if (choixNoMembre != null && choixNoMembre != "" && choixNoMembre != "0")
                {
                  if (haveToChangeFact)
                  {
                    // MODIF
                    _MetierFacture = MetierFacture.ModifyFromNoFacture(c, _MetierFacture.GetFactureNoFacture().ToString());
                    // Choix is parsed as a long; only the member number is written in this branch
                    // before the invoice is saved.
                    _MetierFacture.SetFactureNoMembre(long.Parse(choixNoMembre));
                    _MetierFacture.Sauvegarde(c, true);
                  }
                  else
                  {
                    // CREATION
                    _MetierFacture = MetierFacture.CreateOrFacture(c, _MetierDebit.GetLigVteNoLigVte().ToString(), true, choixNoMembre, nomMembre, addr1, addr2, addr3, ville, codePostal, pays, raisonsociale);
                  }
                }
                else
                {
                  // No member: the name, address, country and raison sociale typed in the form are
                  // written onto the invoice.
                  if (haveToChangeFact)
                  {
                    // MODIF
                    _MetierFacture = MetierFacture.ModifyFromNoFacture(c, _MetierFacture.GetFactureNoFacture().ToString());
                    _MetierFacture.SetFactureAcNom(nomMembre);
                    _MetierFacture.SetFactureAcAddr1(addr1);
                    _MetierFacture.SetFactureAcAddr2(addr2);
                    _MetierFacture.SetFactureAcAddr3(addr3);
                    _MetierFacture.SetFactureAcVille(ville);
                    _MetierFacture.SetFactureAcCodePoste(codePostal);
                    _MetierFacture.SetFactureAcPays(pays);
                    _MetierFacture.SetFactureAcRaisonSociale(raisonsociale);
                    _MetierFacture.Sauvegarde(c, true);
                  }
                  else
                  {
                    // CREATION
                    _MetierFacture = MetierFacture.CreateOrFacture(c, _MetierDebit.GetLigVteNoLigVte().ToString(), nomMembre, addr1, addr2, addr3, ville, codePostal, pays, raisonsociale, true);
                  }
                }
                // Impression de la facturette
                if (_MetierFacture != null)
                  ParamIDirect.OptionIDirect.PortFacturette.PrintFacturette(c, metierdebit, _MetierFacture);
              }
              else
                printticket = true;
            }
          }, delegate(Traitment t)
          {
            // Maj
            this._MetierDebit = metierdebit;
            // Impression du membre du débit
            if (printticket)
            {
              // Set to true only when the ticket port is virtual, the debit is flagged
              // IsPostEMail, and the user answers Yes.
              bool force = false;
              if (ParamIDirect.OptionIDirect.PortTicket.IsVirtuel && metierdebit.IsPostEMail)
              {
                force = MessageBox.Show(this.FindForm(), LoadResources.LoadPack.Translate("Voulez-vous imprimer physiquement le ticket?"), LoadResources.LoadPack.Translate("Demande de ré-impression !"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes;
              }
              // Ticket printing runs in its own SGBDM.Action; the third argument is true only for
              // SansPVTicket.
              SGBDM.Action(this.Owner, delegate(ContexteFrontEnd c2)
              {
                ParamIDirect.OptionIDirect.PortTicket.PrintTicket(c2, metierdebit, action == ActionF8.SansPVTicket, force);
              });
            }
            // On détruit
            this.Close();
          }, delegate(Traitment t, system::Exception error)
          {
            // Erreur, pas facture pas de ligne de vente
            if (error is UEG_Exception && ((UEG_Exception)error).UError.IdErr == 16777378)
            {
              // The same error id is thrown by the Facture branch when no invoice object is
              // produced; here the message is shown and the error is marked as handled.
              MessageBox.Show(this, LoadResources.LoadPack.Translate("Impossible de générer une facture pour une vente sans article !"), LoadResources.LoadPack.Translate("Erreur"));
              return true;
            }

            // Any other error is left unhandled and goes back to SGBDM.Action.
            return false;
          });
          break;

        // Uses the same guard, validation and change check as Facturette, but prints through
        // VReporter, whose first delegate returns the formatter to print.
        case ActionF8.Facture:
          // Verification si il faut créer ou modifier une facture
          // La methode est en asynchrone
          if (_MetierDebit == null || _MetierDebit.GetLigVteNoLigVte() == null)
          {
            new AvForm.VCtrlHotSpot(vCode, 150994948); return;
          }
          if (_MetierFacture == null || _ModifFact)
          {
            if (!ForceMembreOk()) return;
          }
          bool haveToChangeFact2 = false;
          if (_ModifFact)
            haveToChangeFact2 = CheckForFactModifs();

          // Appel de custom report
          LienSGBDM.Impressions.VReporter.LoadPrintEnvAndLaunch(this, delegate(ContexteMetier ctx) 
          {
            if (choixNoMembre != null && choixNoMembre != "" && choixNoMembre != "0")
            {
              if (haveToChangeFact2)
              {
                // MODIF
                _MetierFacture = MetierFacture.ModifyFromNoFacture(ctx, _MetierFacture.GetFactureNoFacture().ToString());
                // Unlike the Facturette member branch, this one also rewrites every address field
                // along with the member number.
                _MetierFacture.SetFactureNoMembre(long.Parse(choixNoMembre));
                _MetierFacture.SetFactureAcNom(nomMembre);
                _MetierFacture.SetFactureAcAddr1(addr1);
                _MetierFacture.SetFactureAcAddr2(addr2);
                _MetierFacture.SetFactureAcAddr3(addr3);
                _MetierFacture.SetFactureAcVille(ville);
                _MetierFacture.SetFactureAcCodePoste(codePostal);
                _MetierFacture.SetFactureAcPays(pays);
                _MetierFacture.SetFactureAcRaisonSociale(raisonsociale);
                _MetierFacture.Sauvegarde(ctx, true);
              }
              else
              {
                // CREATION
                _MetierFacture = MetierFacture.CreateOrFacture(ctx, _MetierDebit.GetLigVteNoLigVte().ToString(), true, choixNoMembre, nomMembre, addr1, addr2, addr3, ville, codePostal, pays, raisonsociale);
              }
            }
            else
            {
              // No member: the invoice is modified or created from the typed customer fields only.
              if (haveToChangeFact2)
              {
                // MODIF
                _MetierFacture = MetierFacture.ModifyFromNoFacture(ctx, _MetierFacture.GetFactureNoFacture().ToString());
                _MetierFacture.SetFactureAcNom(nomMembre);
                _MetierFacture.SetFactureAcAddr1(addr1);
                _MetierFacture.SetFactureAcAddr2(addr2);
                _MetierFacture.SetFactureAcAddr3(addr3);
                _MetierFacture.SetFactureAcVille(ville);
                _MetierFacture.SetFactureAcCodePoste(codePostal);
                _MetierFacture.SetFactureAcPays(pays);
                _MetierFacture.SetFactureAcRaisonSociale(raisonsociale);
                _MetierFacture.Sauvegarde(ctx, true);
              }
              else
              {
                // CREATION
                _MetierFacture = MetierFacture.CreateOrFacture(ctx, _MetierDebit.GetLigVteNoLigVte().ToString(), nomMembre, addr1, addr2, addr3, ville, codePostal, pays, raisonsociale, true);
              }
            }

            // Impression de la facture
            if (_MetierFacture != null)
            {
              // On cherche l'etat lié
              CustomReports.CustomReport[] etats = MetierFacture.GetFacturesReports(ctx, new string[] { _MetierFacture.GetFactureNoFacture().ToString() });
              // Every report linked to the invoice is rendered into a single formatter that is
              // returned for printing; with no linked report the delegate reaches the final return
              // null.
              if (etats != null && etats.Length > 0)
              {
                // On affecte l'etat aux objets du métier
                CustomReports.CustomReportFormater frmt = new CustomReports.CustomReportFormater(ctx.IsolatedMode);
                foreach (CustomReports.CustomReport etat in etats)
                {
                  etat.RenderInto(ctx, frmt);
                }
                return frmt;
              }
            }
            else
              throw new UEG_Exception(16777378);

            // Reached when the invoice exists but has no linked report.
            return null;
          }, delegate
          {
            // On detruit
            this.Close();
          }, delegate(system::Exception e2) 
          {
            // Erreur, pas facture pas de ligne de vente
            if (e2 is UEG_Exception && ((UEG_Exception)e2).UError.IdErr == 16777378)
            {
              // Handles the error id thrown above when no invoice could be produced; returning
              // true marks it as handled.
              MessageBox.Show(this, LoadResources.LoadPack.Translate("Impossible de générer une facture pour une vente sans article, ou annulée !"), LoadResources.LoadPack.Translate("Erreur"));
              return true;
            }

            return false;
          });
          break;

        // Needs only a loaded sale line; no customer check is done and no error handler is passed.
        case ActionF8.BonReception:
          // La methode est en asynchrone
          if (_MetierDebit == null || _MetierDebit.GetLigVteNoLigVte() == null)
          {
            new AvForm.VCtrlHotSpot(vCode, 150994948); return;
          }
          // Appel de custom report
          LienSGBDM.Impressions.VReporter.LoadPrintEnvAndLaunch(this, delegate(ContexteMetier ctx)
          {
            // The report is built with the sale line number as its only string parameter.
            return new CustomReports.CustomReport(ctx, "BON_RECEPTION_CLIENT").
              BuildAndRender(ctx, null, null, null, new string[] { _MetierDebit.GetLigVteNoLigVte().ToString() });
          }, delegate
          {
            // On detruit
            this.Close();
          }, null);
          break;

        case ActionF8.Tiroir:
          // The drawer-opening delegate is passed to Autorisation together with the two rights
          // constants and the sale's message log, so it depends on that rights check.
          AvControl.VBVerrouNext.Autorisation(
            new ContexteFrontEnd(new Traitment()),
            CSTRights.CSTRights_Gestion_Insert_NF525_Tiroir_custom,
            CSTRights.CSTRights_Gestion_Insert_NF525_Tiroir,
            this.FindForm(), _MetierJourneeVente.GetUMsgLogEntVte(),
            delegate
            {
              // The drawer opens in SGBDM.Action, and the dialog closes in its success delegate.
              SGBDM.Action(
                this.Owner,
                delegate(ContexteFrontEnd c)
                {
                  // Ouverture du tiroir
                  ParamIDirect.OptionIDirect.PortTiroir.OpenTiroir(c);
                },
                delegate(Traitment t)
                {
                  this.Close();
                });
            });
          break;
      }
    }

    /// <summary>
    /// Returns true as soon as postal code, city, country (ChoixNo &gt; 0) and name are all filled.
    /// Otherwise, when a member is chosen, one message is shown on the member search. With no
    /// member, the first missing field is pointed out in order: name or raison sociale, then postal
    /// code, then city, then country.
    /// </summary>
    private bool ForceMembreOk()
    {
      if (avRechMembre.Choix != null && avRechMembre.Choix != "")
      {
        // On vérifie les champs obligatoires
        if (vTextBoxCodePostal.Text != "" &&
            vTextBoxVille.Text != "" &&
            avRechFilePays.ChoixNo > 0 &&
            vTextBoxNomClient.Text != "")
        {
          // Ok pour creation, modification
          return true;
        }
        else
        {
          new AvForm.VCtrlHotSpot(avRechMembre, LoadResources.LoadPack.Translate("Informations manquantes"), LoadResources.LoadPack.Translate("Adresse du client incomplète, veuillez compléter l'adresse du client avant de continuer !"), VCtrlHotSpotMode.Manual);
          return false;
        }
      }
      else
      {
        // On vérifie les champs obligatoires
        if (vTextBoxCodePostal.Text != "" &&
            vTextBoxVille.Text != "" &&
            avRechFilePays.ChoixNo > 0 &&
            vTextBoxNomClient.Text != "")
        {
          // Ok pour creation, modification
          return true;
        }
        else
        {
          if (avRechMembre.Choix != null && avRechMembre.Choix != "")
          {
            new AvForm.VCtrlHotSpot(avRechMembre, LoadResources.LoadPack.Translate("Informations manquantes"), LoadResources.LoadPack.Translate("Adresse du client incomplète, veuillez compléter l'adresse du client avant de continuer !"), VCtrlHotSpotMode.Manual);
            return false;
          }
          // On verifie le nom du client (ou raison sociale)
          if (vTextBoxNomClient.Text.Trim() == "" && vRaisonSociale.Text.Trim() == "")
          {
            // This test passes if either the name or the raison sociale is non-blank. Example:
            // name empty, raison sociale filled, postal code, city and country set; the first
            // check above failed on the name, but this branch lets the form through to return
            // true.
            new AvForm.VCtrlHotSpot(vTextBoxNomClient, 150994945);
            return false;
          }
          else
          {
            // Champs obligatoires
            if (vTextBoxCodePostal.Text == "")
            {
              new AvForm.VCtrlHotSpot(vTextBoxCodePostal, 150994945);
              return false;
            }
            else
            {
              if (vTextBoxVille.Text == "")
              {
                new AvForm.VCtrlHotSpot(vTextBoxVille, 150994945);
                return false;
              }
              else
              {
                if (avRechFilePays.ChoixNo <= 0)
                {
                  new AvForm.VCtrlHotSpot(avRechFilePays, 150994945);
                  return false;
                }
              }
            }
          }
          // Ok pour modification
          return true;
        }
      }
    }

    /// <summary>
    /// Needs a non-null _MetierFacture. It returns true on the first difference between the form
    /// and the saved invoice: first the member (if one is chosen in the search), then each address
    /// field, country, name and raison sociale.
    /// </summary>
    private bool CheckForFactModifs()
    {
      if (avRechMembre.Choix != null && avRechMembre.Choix != "")
      {
        if (_MetierFacture.GetFactureNoMembre() == null)
        {
          // The invoice has no member but a real member (ChoixNo > 0) is now chosen.
          if (avRechMembre.ChoixNo > 0)
            return true;
        }
        else
        {
          // The invoice has a member but the search now holds none (ChoixNo <= 0), for example the
          // "0" set by ModifDebit.
          if (avRechMembre.ChoixNo <= 0)
            return true;
          // The member numbers are compared as text; for example a stored 42 against Choix "42" is
          // no change, while "43" is a change.
          if (avRechMembre.Choix != _MetierFacture.GetFactureNoMembre().ToString())
            return true;
        }  
      }
      // Vérif pour le tiers payant
      if (vTextBoxAddr1.Text != _MetierFacture.GetFactureAcAddr1())
        return true;
      if (vTextBoxAddr2.Text != _MetierFacture.GetFactureAcAddr2())
        return true;
      if (vTextBoxAddr3.Text != _MetierFacture.GetFactureAcAddr3())
        return true;
      if (vTextBoxCodePostal.Text != _MetierFacture.GetFactureAcCodePoste())
        return true;
      if (vTextBoxVille.Text != _MetierFacture.GetFactureAcVille())
        return true;
      // The country is compared through the search's Choix key, not its displayed text.
      if (avRechFilePays.Choix != _MetierFacture.GetFactureAcPays())
        return true;
      if (vTextBoxNomClient.Text != _MetierFacture.GetFactureAcNom())
        return true;
      if (vRaisonSociale.Text != _MetierFacture.GetFactureAcRaisonSociale())
        return true;
      // Every field equals the saved value, so vOk_Click leaves the invoice as it is.
      return false;
    }

    /// <summary>
    /// Returns the customer area to its empty state, with no member, no address, empty fields and
    /// the user's default country.
    /// </summary>
    private void ClearMembre()
    {
      _MembreOk = false;
      avRechMembre.ResetObject();
      avRechercheAddrCli.ResetObject();
      // Filters the address picker on member 0.
      FixedAdresse(0);
      vTextBoxNomClient.Text = "";
      vTextBoxAddr1.Text = "";
      vTextBoxAddr2.Text = "";
      vTextBoxAddr3.Text = "";
      vTextBoxCodePostal.Text = "";
      vTextBoxVille.Text = "";
      vRaisonSociale.Text = "";
      // The country goes back to the current user's default, matching what Load sets first.
      avRechFilePays.Choix = Parametre.CurrentUser.Params.Comportement.PaysDefaut;
    }

    /// <summary>
    /// Sets the default country, applies the action rules, then computes a starting code in
    /// SGBDM.Action and loads the debit for it.
    /// </summary>
    private void UtilitaireCaisse_Load(object sender, EventArgs e)
    {
      // Affectation des pays
      avRechFilePays.Choix = Parametre.CurrentUser.Params.Comportement.PaysDefaut;
      // On récupere le dernier numéro de debit
      actionAffichage();
      // On charge la variable descendant du caisse
      long code = 0;
      LienSGBDM.SGBDM.Action(this.FindForm(), (c) =>
      {
        // For example, if CalculMaxDebit returns 20000, the starting code is 20000 - 16384 = 3616.
        code = _MetierJourneeVente.CalculMaxDebit(c) - (1<<14);
      }, (t) =>
      {
        vCode.Value = code;
        // The Validated handler is called directly because setting Value from code does not run
        // it; this is what loads the debit for the starting code.
        vCode_Validated(vCode, System.EventArgs.Empty);
      });
    }

    private void avAction_SelectedIndexChanged(object sender, EventArgs e)
    {
      actionAffichage();
    }

    /// <summary>
    /// Hides the modify and cancel buttons, then re-enables controls for the selected action; only
    /// Facture can enable the member search, and Facturette falls into the default case.
    /// </summary>
    private void actionAffichage()
    {
      vButtonTemplateModifyFact.Visible = false;
      vButtonCancelFact.Visible = false;
      switch ((ActionF8)avAction.SelectedItem)
      {
        case ActionF8.Ticket:
          avRechMembre.Enabled = false;
          break;
        case ActionF8.Facture:
          if(_MetierFacture == null || _ModifFact)
          {
            // Creating or modifying a Facture: the member search stays off when the debit already
            // carries a member card.
            if (_MembreOk == false)
              avRechMembre.Enabled = true;
            else
              avRechMembre.Enabled = false;
          }
          else
          {
            // An existing invoice shown without modify mode: the search is locked, and the modify
            // and cancel buttons appear only for users holding the invoice-update right.
            avRechMembre.Enabled = false;
            if (LienSGBDM.SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.CSTRights_Gestion_Update_NF525_Facture))
            {
              vButtonTemplateModifyFact.Visible = true;
              vButtonCancelFact.Visible = true;
            }
          }
          break;
        case ActionF8.BonReception:
          avRechMembre.Enabled = false;
          break;
        default:
          avRechMembre.Enabled = false;
          break;
      }

      // The label's enabled state always follows the member search, whatever branch ran above.
      avRechMembreLabel.Enabled = avRechMembre.Enabled;
    }

    /// <summary>
    /// Reloads only when no debit is held or the code changed; for example, with debit 120 loaded
    /// and 120 still in the field, nothing is reloaded.
    /// </summary>
    private void vCode_Validated(object sender, System.EventArgs e)
    {
      // Si il n'y a pas de debit ou que le debit a changé
      if (_MetierDebit == null || _MetierDebit.GetLigVteNDebit() != vCode.Value)
      {
        long code = vCode.Value;
        ralrifen_Ventes.MetierDebit metierdebit = null;
        norteRo.Metier.Mouvement.MetierFacture metierfacture = null;
        LienSGBDM.SGBDM.Action(this.FindForm(), (c) =>
        {
          // On charge le debit
          metierdebit = _MetierJourneeVente.LoadNDebit(c, code);
          // S'il y a bien un nouveau debit, on cherche une facture eventuelle
          if (metierdebit != null)
          {
            // An empty string means the sale line has no invoice, and metierfacture stays null.
            string nofact = norteRo.Metier.Mouvement.MetierFacture.GetNoFactureFromLigVte(c, metierdebit.GetLigVteNoLigVte().ToString(), true);
            if (nofact != "")
              metierfacture = MetierFacture.LoadFromNoFacture(c, nofact);
            else
              metierfacture = null;
          }
        }, (t) =>
        {
          // Modify mode is dropped and both objects are replaced together before ModifDebit
          // redraws, so the UI never mixes a new debit with the old invoice.
          _ModifFact = false;
          _MetierDebit = metierdebit;
          _MetierFacture = metierfacture;
          ModifDebit();
        });
      }
    }

    /// <summary>
    /// Redraws the customer area from _MetierDebit and _MetierFacture. An invoice's stored customer
    /// takes priority over the debit's member card, and a null debit clears everything.
    /// </summary>
    private void ModifDebit()
    {
      vButtonTemplateModifyFact.Visible = false;
      vButtonCancelFact.Visible = false;
      // On met à jour l'affichage
      if (_MetierDebit != null)
      {
        // Keeps the code field in step with the number of the debit actually loaded, except for
        // debits in creation.
        if (!_MetierDebit.IsCreation())
          vCode.Value = System.Convert.ToInt64(_MetierDebit.GetLigVteNDebit());

        // Debit with a member card: the name box gets the uppercased nom followed by the UcFirst
        // prénom, and the address picker is limited to that member.
        if (_MetierDebit.IsMembre())
        {
          // Maj
          _MembreOk = true;
          avRechMembre.NextGenChoix = _MetierDebit.MetierCarteClient.GetCarteClientNoMembre();
          vTextBoxNomClient.Text =  _MetierDebit.MetierCarteClient.GetMembreNom().ToUpper() + " " + TemplateObjet.API.FormatString.UcFirst(_MetierDebit.MetierCarteClient.GetMembrePrenom());
          // On vérifie les adresses disponibles
          FixedAdresse(_MetierDebit.MetierCarteClient.GetCarteClientNoMembre().Value);
        }
        else
        {
          ClearMembre();
        }

        /// On affecte le facture utilisé
        if (_MetierFacture != null)
        {
          // Modify and cancel are offered only for Facture or Facturette and only with the update
          // right; the address picker is enabled here only for member debits.
          if (((ActionF8)avAction.SelectedItem == ActionF8.Facture) || ((ActionF8)avAction.SelectedItem == ActionF8.Facturette))
          {
            if (LienSGBDM.SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.CSTRights_Gestion_Update_NF525_Facture))
            {
              vButtonTemplateModifyFact.Visible = true;
              vButtonCancelFact.Visible = true;
              if (_MembreOk)
                avRechercheAddrCli.Enabled = true;
            }
          } 
          // The saved invoice values overwrite whatever the member card put in the fields.
          avRechMembre.Enabled = false;
          vTextBoxAddr1.Text = _MetierFacture.GetFactureAcAddr1(); 
          vTextBoxAddr2.Text = _MetierFacture.GetFactureAcAddr2(); 
          vTextBoxAddr3.Text = _MetierFacture.GetFactureAcAddr3(); 
          vRaisonSociale.Text = _MetierFacture.GetFactureAcRaisonSociale();
          vTextBoxCodePostal.Text = _MetierFacture.GetFactureAcCodePoste(); 
          vTextBoxVille.Text = _MetierFacture.GetFactureAcVille(); 
          vTextBoxNomClient.Text = _MetierFacture.GetFactureAcNom(); 
          // The invoice stores the country as text, so it is set both as the fixed value and as
          // the displayed text.
          avRechFilePays.FixeValeur("0", _MetierFacture.GetFactureAcPays());
          avRechFilePays.InitText(_MetierFacture.GetFactureAcPays());
          var nomembfact = _MetierFacture.GetFactureNoMembre();
          if (nomembfact != null)
          {
            // The member search is pinned to the invoice's member, and the address picker is
            // filtered on that member.
            avRechMembre.FixeValeur(nomembfact.ToString(), _MetierFacture.GetFactureAcNom());
            FixedAdresse((long)nomembfact);
          }
          else
          {
            FixedAdresse(0);
            // No member on the invoice: the search gets "0", which vOk_Click and
            // CheckForFactModifs treat as no member.
            avRechMembre.FixeValeur("0", _MetierFacture.GetFactureAcNom());
          }
          // The name is set again after FixeValeur, so the invoice name is the one left in the
          // box.
          vTextBoxNomClient.Text = _MetierFacture.GetFactureAcNom();

          // The fields stay locked while an existing invoice is displayed, until the modify button
          // is used.
          ChangeMembreUi(false);
        }
        else
        {
          // On vérifie le type de client
          if (!_MetierDebit.IsMembre())
          {
            // Debit with no member and no invoice: the member search and manual entry are both
            // open.
            avRechMembre.Enabled = true;
            ChangeMembreUi(true);
          }
          else
          {
            avRechMembre.Enabled = false;
            ChangeMembreUi(false);
          }
        }
      }
      else
      {
        // No debit for this code: the customer area is emptied.
        ClearMembre();
      }
    }

    /// <summary>
    /// Opens the waiting-debit list. When it hands focus back with a sale line chosen, that debit
    /// and its invoice are loaded by line number (LoadDebit) rather than by debit code.
    /// </summary>
    private void vRechercheDebit_Click(object sender, EventArgs e)
    {
      // Processes the keystrokes still queued before the list window opens.
      SendKeys.Flush();
      // Formulaire de recherche
      ListeDebitAttenteNF525 ListeDebitAttente = new ListeDebitAttenteNF525(_MetierJourneeVente, false);
      ListeDebitAttente.ApresParentReactive += 
        delegate(object s, EventArgs arg)
        {
          // A null No_LigVte means nothing was picked, and the current state is kept.
          if (ListeDebitAttente.No_LigVte != null)
          {
            // The customer area is cleared before the load, so stale fields are not shown while it
            // runs.
            ClearMembre();
            ralrifen_Ventes.MetierDebit metierdebit = null;
            norteRo.Metier.Mouvement.MetierFacture metierfacture = null;
            LienSGBDM.SGBDM.Action(this.FindForm(), (c) =>
            {
              // On charge le debit
              metierdebit = _MetierJourneeVente.LoadDebit(c, Convert.ToInt64(ListeDebitAttente.No_LigVte));
              // S'il y a bien un nouveau debit, on cherche une facture eventuelle
              if (metierdebit != null)
              {
                string nofact = norteRo.Metier.Mouvement.MetierFacture.GetNoFactureFromLigVte(c, metierdebit.GetLigVteNoLigVte().ToString(), true);
                if (nofact != "")
                  metierfacture = MetierFacture.LoadFromNoFacture(c, nofact);
                else
                  metierfacture = null;
              }
            }, (t) =>
            {
              // Mise à jour
              _ModifFact = false;
              _MetierDebit = metierdebit;
              _MetierFacture = metierfacture;
              ModifDebit();
            });
          }
        };
      // The list is shown as an owned window, and the handler above runs when it returns control
      // to this form.
      ListeDebitAttente.ShowOwned(this.FindForm());
    }

    /// <summary>
    /// With Manual true, the typed customer fields are editable and the address picker is off. With
    /// false, the fields are locked and filled from the picker, which is enabled only when creating
    /// or modifying an invoice.
    /// </summary>
    private void ChangeMembreUi(bool Manual)
    {
      if (Manual)
      {
        avRechercheAddrCli.Enabled = false;
        vTextBoxNomClient.Enabled = true;
        vTextBoxAddr1.Enabled = true;
        vTextBoxAddr2.Enabled = true;
        vTextBoxAddr3.Enabled = true;
        vTextBoxCodePostal.Enabled = true;
        vTextBoxVille.Enabled = true;
        vRaisonSociale.Enabled = true;
        avRechFilePays.Enabled = true;
      }
      else
      {
        // Evite les problèmes lorsqu'aucun champs de type FK_ADRESSE n'est spécifiée
        if (_MetierFacture == null || _ModifFact)
          avRechercheAddrCli.Enabled = true;
        vTextBoxNomClient.Enabled = false;
        vTextBoxAddr1.Enabled = false;
        vTextBoxAddr2.Enabled = false;
        vTextBoxAddr3.Enabled = false;
        vTextBoxCodePostal.Enabled = false;
        vTextBoxVille.Enabled = false;
        vRaisonSociale.Enabled = false;
        avRechFilePays.Enabled = false;
      }
    }

    /// <summary>
    /// Restricts the address picker to addresses owned by the member or attached to the member's
    /// familleclient; SqlAddWhere and SQLAddCondition hold the same predicate, the second prefixed
    /// with AND. Since no_membre is a long, only digits go into the SQL; for example 57 yields
    /// "adresses.no_membre = 57".
    /// </summary>
    private void FixedAdresse(long no_membre)
    {
      avRechercheAddrCli.Filtre = no_membre;
      avRechercheAddrCli.SqlAddTable = "adresses LEFT JOIN pays USING(no_pays)";
      avRechercheAddrCli.SqlAddWhere = string.Format("(adresses.no_membre = {0}) OR adresses.no_adresses in (SELECT no_adresses FROM familleclient LEFT JOIN membre USING(no_familleclient) WHERE no_membre = {0})", no_membre);
      avRechercheAddrCli.SQLAddCondition = string.Format("AND ((adresses.no_membre = {0}) OR adresses.no_adresses in (SELECT no_adresses FROM familleclient LEFT JOIN membre USING(no_familleclient) WHERE no_membre = {0}))", no_membre);
    }

    /// <summary>
    /// A real member (ChoixNo != 0) locks the fields, copies the search text as the name, filters
    /// the addresses and looks up the family's default address in the background; 0 reopens manual
    /// entry.
    /// </summary>
    private void avRechMembre_DataValidated(object sender, EventArgs e)
    {
      if (avRechMembre.ChoixNo != 0)
      {
        ChangeMembreUi(false);
        long no_membre = avRechMembre.ChoixNo;
        // On charge le nom
        string nom = avRechMembre.vSaisieText.Text;
        _NomClient = nom;
        vTextBoxNomClient.Text = nom;
        // On vérifie les adresses disponibles
        FixedAdresse(no_membre);
        // On cherche l'adresse par défaut
        long no_adrresse = 0;
        DesignProgress.Traitment traitment = new DesignProgress.Traitment();
        traitment.TraitmentProc += delegate(Traitment source, ProgressStats stats)
        {
          // Recherche
          RepGestionSQL.SQLDirectReader reader = new RepGestionSQL.SQLDirectReader(
            SGBDM.ListeConnexions, string.Format(
            "SELECT no_adresses FROM familleclient LEFT JOIN membre USING(no_familleclient) WHERE no_membre = {0}", no_membre));
          // The reader keeps the last row returned, so with several family addresses the last one
          // wins, and with none no_adrresse stays 0.
          reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
          {
            while (SqlDataResult.DataReader.Read())
            {
              no_adrresse = SqlDataResult.DataReader.GetInt64(0);
            }
          };
          reader.Execute(source);
        };
        traitment.TraitmentComplete += delegate(Traitment source, system::Exception e2, ref bool handled)
        {
          // Only a successful lookup resets the picker and selects the address found; assigning
          // ChoixNo there can fill the fields through avRechercheAddrCli_DataValidated.
          if (e2 == null)
          {
            // On charge et on met à jour le combo
            avRechercheAddrCli.ResetObject();
            // Hop
            avRechercheAddrCli.ChoixNo = no_adrresse;
          }
        };
        traitment.BeginExecute(this.FindForm());
      }
      else
      {
        // The member was cleared, so the saved name is dropped and the fields are made editable.
        _NomClient = "";
        ChangeMembreUi(true);
      }
    }

    /// <summary>
    /// Copies the chosen address into the fields, but only while creating or modifying an invoice;
    /// an invoice on display is never overwritten from here.
    /// </summary>
    private void avRechercheAddrCli_DataValidated(object sender, EventArgs e)
    {
      if (avRechercheAddrCli.ChoixNo != 0)
      {
        // On change l'adresse de l'utilisateur si on n'a pas de facture
        if (_MetierFacture == null || _ModifFact)
        {
          string noAddr = avRechercheAddrCli.Choix;
          torbeZo.MetierAdresses ma = null;
          new DesignProgress.Traitment()
            .OnDo(delegate(Traitment source, ProgressStats stats)
            {
              ContexteFrontEnd c = new ContexteFrontEnd(source);
              ma = torbeZo.MetierAdresses.LoadFromAdresses(c, system.Convert.ToInt64(noAddr));
            })
            .OnEnd(delegate(Traitment Source, system::Exception Error, ref bool Handled)
            {
              if (Error == null)
              {
                // The member name saved at validation is put back, because only the address data
                // comes from MetierAdresses.
                vTextBoxNomClient.Text = _NomClient;
                vTextBoxAddr1.Text = ma.GetAdressesAdresse1();
                vTextBoxAddr2.Text = ma.GetAdressesAdresse2();
                vTextBoxAddr3.Text = ma.GetAdressesAdresse3();
                vTextBoxCodePostal.Text = ma.GetAdressesCodePostal();
                vTextBoxVille.Text = ma.GetAdressesVille();
                vRaisonSociale.Text = ma.GetAdressesRaisonSociale();
                // The country is set through its key, which keeps it consistent with the ChoixNo >
                // 0 check in ForceMembreOk.
                avRechFilePays.ChoixNo = (long)ma.GetAdressesNoPays();
              }
            })
            .BeginExecute(this.FindForm());
        } 
      }
    }

    /// <summary>
    /// A member selected locks the fields; a cleared search reopens manual entry only when no
    /// invoice is held.
    /// </summary>
    private void avRechMembre_DataChanged(object sender, EventArgs e)
    {
      if (avRechMembre.IsSelect())
      {
        ChangeMembreUi(false);
      }
      else
      {
        if(_MetierFacture == null)
          ChangeMembreUi(true);
      }
    }

    /// <summary>
    /// Turns on modify mode and re-applies the action rules; member debits stay on the address
    /// picker, others get editable fields.
    /// </summary>
    private void vButtonTemplateModifyFact_Click(object sender, System.EventArgs e)
    {
      _ModifFact = true;
      actionAffichage();
      if (!_MembreOk)
        ChangeMembreUi(true);
      else
        ChangeMembreUi(false);
    }

    /// <summary>
    /// In the background, reopens the invoice through ModifyFromNoFacture, cancels it and keeps its
    /// number, and clears _MetierFacture. On success it prints the reports linked to that cancelled
    /// number and refreshes the display.
    /// </summary>
    private void vButtonCancelFact_Click(object sender, System.EventArgs e)
    {
      // Infos facture
      string noCancelFact = "";
      new DesignProgress.Traitment()
        .OnDo(delegate(Traitment source, ProgressStats stats)
        {
          // Annulation de la facture
          ContexteFrontEnd c = new ContexteFrontEnd(source);
          var mf = MetierFacture.ModifyFromNoFacture(c, _MetierFacture.GetFactureNoFacture().ToString());
          mf.AnnulationFacture(c, true);
          // Sauvegarde
          noCancelFact = mf.GetFactureNoFacture().ToString();
          // With the invoice cleared, a later OK on Facture or Facturette goes down the create
          // path.
          _MetierFacture = null;
        })
        .OnEnd(delegate(Traitment source, System.Exception error, ref bool errorHandled)
        {
          // An empty number means the cancellation did not reach the point of saving, so nothing
          // is printed.
          if (error == null && noCancelFact != "")
          {
            LienSGBDM.Impressions.VReporter.LoadPrintEnvAndLaunch(this, delegate(ContexteMetier ctx)
            {
              CustomReports.CustomReport[] etats = MetierFacture.GetFacturesReports(ctx, new string[] {noCancelFact});
              if (etats != null && etats.Length > 0)
              {
                CustomReports.CustomReportFormater frmt = new CustomReports.CustomReportFormater(ctx.IsolatedMode);
                foreach (CustomReports.CustomReport etat in etats)
                {
                  etat.RenderInto(ctx, frmt);
                }
                return frmt;
              }

              return null;
            }, null, null);
            // With _MetierFacture now null, actionAffichage can enable the member search again for
            // Facture.
            actionAffichage();
          }
        })
        .BeginExecute(this.FindForm());
    }

    /// <summary>
    /// Nettoyage des ressources utilisées.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Disposes the designer container, which owns the FileSchema components, before the base
      // form releases its own resources.
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Code généré par le Concepteur Windows Forms
    /// <summary>
    /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
    /// le contenu de cette méthode avec l'éditeur de code.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.vLabel1 = new VegaControl.VLabel();
      this.vLabel2 = new VegaControl.VLabel();
      this.vAnnule = new VegaControl.Templates.VButtonTemplate();
      this.vOk = new VegaControl.Templates.VButtonTemplate();
      this.vGroupBox1 = new VegaControl.VGroupBox();
      this.label1 = new System.Windows.Forms.Label();
      this.vRaisonSociale = new VegaControl.VTextBox();
      this.labelVille = new System.Windows.Forms.Label();
      this.labelCodePostal = new System.Windows.Forms.Label();
      this.vTextBoxVille = new VegaControl.VTextBox();
      this.vTextBoxCodePostal = new VegaControl.VTextBox();
      this.labelAddrCli = new System.Windows.Forms.Label();
      this.avRechercheAddrCli = new AvTextBox.AvRecherche();
      this.browseColumnHeaderLibAddr = new Browse.BrowseColumnHeader();
      this.browseColumnHeaderAddr1 = new Browse.BrowseColumnHeader();
      this.browseColumnHeaderAddr2 = new Browse.BrowseColumnHeader();
      this.browseColumnHeaderAddr3 = new Browse.BrowseColumnHeader();
      this.browseColumnHeaderCodePostal = new Browse.BrowseColumnHeader();
      this.browseColumnHeaderVille = new Browse.BrowseColumnHeader();
      this.browseColumnHeaderPays = new Browse.BrowseColumnHeader();
      this.labelPays = new System.Windows.Forms.Label();
      this.label4 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.labelCli = new System.Windows.Forms.Label();
      this.avRechFilePays = new AvTextBox.AvRechFile();
      this.vTextBoxNomClient = new VegaControl.VTextBox();
      this.vTextBoxAddr3 = new VegaControl.VTextBox();
      this.vTextBoxAddr2 = new VegaControl.VTextBox();
      this.vTextBoxAddr1 = new VegaControl.VTextBox();
      this.avRechMembre = new AvTextBox.AvRechFile();
      this.avRechMembreLabel = new System.Windows.Forms.Label();
      this.vRechercheDebit = new VegaControl.VButton();
      this.vCode = new AvControl.ControlCode();
      this.avAction = new AvTextBox.AvListEnum();
      this.fAdresses = new LienSGBDM.UIs.FileSchema(this.components);
      this.vMembre = new LienSGBDM.UIs.FileSchema(this.components);
      this.vFamilleClient = new LienSGBDM.UIs.FileSchema(this.components);
      this.vButtonTemplateModifyFact = new VegaControl.Templates.VButtonTemplate();
      this.vButtonCancelFact = new VegaControl.VButton();
      this.vGroupBox1.SuspendLayout();
      this.SuspendLayout();
      // 
      // vLabel1
      // 
      this.vLabel1.AutoSize = true;
      this.vLabel1.BackColor = System.Drawing.SystemColors.Control;
      this.vLabel1.ForeColor = System.Drawing.SystemColors.WindowText;
      this.vLabel1.Location = new System.Drawing.Point(10, 42);
      this.vLabel1.Name = "vLabel1";
      this.vLabel1.Size = new System.Drawing.Size(34, 13);
      this.vLabel1.TabIndex = 3;
      this.vLabel1.Text = "É&diter";
      this.vToolTip.SetToolTip(this.vLabel1, "");
      // 
      // vLabel2
      // 
      this.vLabel2.AutoSize = true;
      this.vLabel2.BackColor = System.Drawing.SystemColors.Control;
      this.vLabel2.ForeColor = System.Drawing.SystemColors.WindowText;
      this.vLabel2.Location = new System.Drawing.Point(10, 16);
      this.vLabel2.Name = "vLabel2";
      this.vLabel2.Size = new System.Drawing.Size(73, 13);
      this.vLabel2.TabIndex = 0;
      this.vLabel2.Text = "C&ode du débit";
      this.vToolTip.SetToolTip(this.vLabel2, "");
      // 
      // vAnnule
      // 
      this.vAnnule.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.QuitterRouge;
      this.vAnnule.Location = new System.Drawing.Point(265, 523);
      this.vAnnule.Name = "vAnnule";
      this.vAnnule.TabIndex = 2;
      this.vToolTip.SetToolTip(this.vAnnule, "Ferme la fenêtre");
      this.vAnnule.UseVisualStyleBackColor = true;
      this.vAnnule.Click += new System.EventHandler(this.vAnnule_Click);
      // 
      // vOk
      // 
      this.vOk.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.Enregistrer;
      this.vOk.Location = new System.Drawing.Point(184, 523);
      this.vOk.Name = "vOk";
      this.vOk.TabIndex = 1;
      this.vToolTip.SetToolTip(this.vOk, "Valide les modifications et ferme la fenêtre");
      this.vOk.UseVisualStyleBackColor = true;
      this.vOk.Click += new System.EventHandler(this.vOk_Click);
      // 
      // vGroupBox1
      // 
      this.vGroupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vGroupBox1.BackColor = System.Drawing.SystemColors.Control;
      this.vGroupBox1.Controls.Add(this.label1);
      this.vGroupBox1.Controls.Add(this.vRaisonSociale);
      this.vGroupBox1.Controls.Add(this.labelVille);
      this.vGroupBox1.Controls.Add(this.labelCodePostal);
      this.vGroupBox1.Controls.Add(this.vTextBoxVille);
      this.vGroupBox1.Controls.Add(this.vTextBoxCodePostal);
      this.vGroupBox1.Controls.Add(this.labelAddrCli);
      this.vGroupBox1.Controls.Add(this.avRechercheAddrCli);
      this.vGroupBox1.Controls.Add(this.labelPays);
      this.vGroupBox1.Controls.Add(this.label4);
      this.vGroupBox1.Controls.Add(this.label3);
      this.vGroupBox1.Controls.Add(this.label2);
      this.vGroupBox1.Controls.Add(this.labelCli);
      this.vGroupBox1.Controls.Add(this.avRechFilePays);
      this.vGroupBox1.Controls.Add(this.vTextBoxNomClient);
      this.vGroupBox1.Controls.Add(this.vTextBoxAddr3);
      this.vGroupBox1.Controls.Add(this.vTextBoxAddr2);
      this.vGroupBox1.Controls.Add(this.vTextBoxAddr1);
      this.vGroupBox1.Controls.Add(this.avRechMembre);
      this.vGroupBox1.Controls.Add(this.avRechMembreLabel);
      this.vGroupBox1.Controls.Add(this.vRechercheDebit);
      this.vGroupBox1.Controls.Add(this.vCode);
      this.vGroupBox1.Controls.Add(this.vLabel1);
      this.vGroupBox1.Controls.Add(this.avAction);
      this.vGroupBox1.Controls.Add(this.vLabel2);
      this.vGroupBox1.Location = new System.Drawing.Point(12, 12);
      this.vGroupBox1.Name = "vGroupBox1";
      this.vGroupBox1.Size = new System.Drawing.Size(328, 505);
      this.vGroupBox1.TabIndex = 0;
      this.vGroupBox1.TabStop = false;
      this.vToolTip.SetToolTip(this.vGroupBox1, "");
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(10, 319);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(78, 13);
      this.label1.TabIndex = 15;
      this.label1.Text = "Raison Sociale";
      this.vToolTip.SetToolTip(this.label1, "");
      // 
      // vRaisonSociale
      // 
      this.vRaisonSociale.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vRaisonSociale.ForceColor = false;
      this.vRaisonSociale.Location = new System.Drawing.Point(114, 316);
      this.vRaisonSociale.Name = "vRaisonSociale";
      this.vRaisonSociale.Size = new System.Drawing.Size(199, 20);
      this.vRaisonSociale.SupportTransparency = false;
      this.vRaisonSociale.TabIndex = 16;
      this.vRaisonSociale.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vRaisonSociale, "");
      // 
      // labelVille
      // 
      this.labelVille.AutoSize = true;
      this.labelVille.Location = new System.Drawing.Point(10, 449);
      this.labelVille.Name = "labelVille";
      this.labelVille.Size = new System.Drawing.Size(26, 13);
      this.labelVille.TabIndex = 25;
      this.labelVille.Text = "Ville";
      this.vToolTip.SetToolTip(this.labelVille, "");
      // 
      // labelCodePostal
      // 
      this.labelCodePostal.AutoSize = true;
      this.labelCodePostal.Location = new System.Drawing.Point(10, 423);
      this.labelCodePostal.Name = "labelCodePostal";
      this.labelCodePostal.Size = new System.Drawing.Size(63, 13);
      this.labelCodePostal.TabIndex = 23;
      this.labelCodePostal.Text = "Code postal";
      this.vToolTip.SetToolTip(this.labelCodePostal, "");
      // 
      // vTextBoxVille
      // 
      this.vTextBoxVille.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vTextBoxVille.ForceColor = false;
      this.vTextBoxVille.Location = new System.Drawing.Point(114, 446);
      this.vTextBoxVille.Name = "vTextBoxVille";
      this.vTextBoxVille.Size = new System.Drawing.Size(199, 20);
      this.vTextBoxVille.SupportTransparency = false;
      this.vTextBoxVille.TabIndex = 26;
      this.vTextBoxVille.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vTextBoxVille, "");
      // 
      // vTextBoxCodePostal
      // 
      this.vTextBoxCodePostal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vTextBoxCodePostal.ForceColor = false;
      this.vTextBoxCodePostal.Location = new System.Drawing.Point(114, 420);
      this.vTextBoxCodePostal.Name = "vTextBoxCodePostal";
      this.vTextBoxCodePostal.Size = new System.Drawing.Size(199, 20);
      this.vTextBoxCodePostal.SupportTransparency = false;
      this.vTextBoxCodePostal.TabIndex = 24;
      this.vTextBoxCodePostal.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vTextBoxCodePostal, "");
      // 
      // labelAddrCli
      // 
      this.labelAddrCli.AutoSize = true;
      this.labelAddrCli.Location = new System.Drawing.Point(10, 250);
      this.labelAddrCli.Name = "labelAddrCli";
      this.labelAddrCli.Size = new System.Drawing.Size(88, 13);
      this.labelAddrCli.TabIndex = 11;
      this.labelAddrCli.Text = "Adresse du client";
      this.vToolTip.SetToolTip(this.labelAddrCli, "");
      // 
      // avRechercheAddrCli
      // 
      this.avRechercheAddrCli.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.avRechercheAddrCli.BackColor = System.Drawing.SystemColors.Control;
      this.avRechercheAddrCli.BaseModifier = "Clients.ManageAdresses, Clients";
      this.avRechercheAddrCli.Champ = "libelle";
      this.avRechercheAddrCli.Champs = "libelle";
      this.avRechercheAddrCli.Columns.AddRange(new Listes.BColumnHeader[] {
            this.browseColumnHeaderLibAddr,
            this.browseColumnHeaderAddr1,
            this.browseColumnHeaderAddr2,
            this.browseColumnHeaderAddr3,
            this.browseColumnHeaderCodePostal,
            this.browseColumnHeaderVille,
            this.browseColumnHeaderPays});
      this.avRechercheAddrCli.Distinct = true;
      this.avRechercheAddrCli.Enabled = false;
      this.avRechercheAddrCli.FormSize = new System.Drawing.Size(0, 0);
      this.avRechercheAddrCli.IgnoreRef = "";
      this.avRechercheAddrCli.Location = new System.Drawing.Point(114, 246);
      this.avRechercheAddrCli.Name = "avRechercheAddrCli";
      this.avRechercheAddrCli.PreActiveRechereche = false;
      this.avRechercheAddrCli.RefInterne = "no_adresses";
      this.avRechercheAddrCli.Size = new System.Drawing.Size(203, 21);
      this.avRechercheAddrCli.SqlChampDeReference = "no_adresses";
      this.avRechercheAddrCli.TabIndex = 12;
      this.avRechercheAddrCli.Table = "adresses";
      this.avRechercheAddrCli.Titre = "";
      this.vToolTip.SetToolTip(this.avRechercheAddrCli, "");
      this.avRechercheAddrCli.DataValidated += new System.EventHandler(this.avRechercheAddrCli_DataValidated);
      // 
      // browseColumnHeaderLibAddr
      // 
      this.browseColumnHeaderLibAddr.AutoGt = true;
      this.browseColumnHeaderLibAddr.ChampSQL = "libelle";
      this.browseColumnHeaderLibAddr.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderLibAddr.ColForeColor = System.Drawing.Color.Black;
      this.browseColumnHeaderLibAddr.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderLibAddr.ForeColor = System.Drawing.SystemColors.ControlText;
      this.browseColumnHeaderLibAddr.FormatChamp = RepCommon.ColumnCasing.MAJ_First_Letter;
      this.browseColumnHeaderLibAddr.IconPackImg = null;
      this.browseColumnHeaderLibAddr.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
      this.browseColumnHeaderLibAddr.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderLibAddr.Text = "Libellé";
      this.browseColumnHeaderLibAddr.Width = 90;
      // 
      // browseColumnHeaderAddr1
      // 
      this.browseColumnHeaderAddr1.AutoGt = true;
      this.browseColumnHeaderAddr1.ChampSQL = "adresse1";
      this.browseColumnHeaderAddr1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr1.ColForeColor = System.Drawing.Color.Black;
      this.browseColumnHeaderAddr1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr1.ForeColor = System.Drawing.SystemColors.ControlText;
      this.browseColumnHeaderAddr1.FormatChamp = RepCommon.ColumnCasing.MAJ_First_Letter;
      this.browseColumnHeaderAddr1.IconPackImg = null;
      this.browseColumnHeaderAddr1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
      this.browseColumnHeaderAddr1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr1.Text = "Adresse 1";
      this.browseColumnHeaderAddr1.Width = 80;
      // 
      // browseColumnHeaderAddr2
      // 
      this.browseColumnHeaderAddr2.AutoGt = true;
      this.browseColumnHeaderAddr2.ChampSQL = "adresse2";
      this.browseColumnHeaderAddr2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr2.ColForeColor = System.Drawing.Color.Black;
      this.browseColumnHeaderAddr2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr2.ForeColor = System.Drawing.SystemColors.ControlText;
      this.browseColumnHeaderAddr2.FormatChamp = RepCommon.ColumnCasing.MAJ_First_Letter;
      this.browseColumnHeaderAddr2.IconPackImg = null;
      this.browseColumnHeaderAddr2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
      this.browseColumnHeaderAddr2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr2.Text = "Adresse 2";
      this.browseColumnHeaderAddr2.Width = 80;
      // 
      // browseColumnHeaderAddr3
      // 
      this.browseColumnHeaderAddr3.AutoGt = true;
      this.browseColumnHeaderAddr3.ChampSQL = "adresse3";
      this.browseColumnHeaderAddr3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr3.ColForeColor = System.Drawing.Color.Black;
      this.browseColumnHeaderAddr3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr3.ForeColor = System.Drawing.SystemColors.ControlText;
      this.browseColumnHeaderAddr3.FormatChamp = RepCommon.ColumnCasing.MAJ_First_Letter;
      this.browseColumnHeaderAddr3.IconPackImg = null;
      this.browseColumnHeaderAddr3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
      this.browseColumnHeaderAddr3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderAddr3.Text = "Adresse 3";
      this.browseColumnHeaderAddr3.Width = 80;
      // 
      // browseColumnHeaderCodePostal
      // 
      this.browseColumnHeaderCodePostal.AutoGt = true;
      this.browseColumnHeaderCodePostal.ChampSQL = "code_postal";
      this.browseColumnHeaderCodePostal.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderCodePostal.ColForeColor = System.Drawing.Color.Black;
      this.browseColumnHeaderCodePostal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderCodePostal.ForeColor = System.Drawing.SystemColors.ControlText;
      this.browseColumnHeaderCodePostal.FormatChamp = RepCommon.ColumnCasing.MAJ_First_Letter;
      this.browseColumnHeaderCodePostal.IconPackImg = null;
      this.browseColumnHeaderCodePostal.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
      this.browseColumnHeaderCodePostal.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderCodePostal.Text = "Code postal";
      this.browseColumnHeaderCodePostal.Width = 50;
      // 
      // browseColumnHeaderVille
      // 
      this.browseColumnHeaderVille.AutoGt = true;
      this.browseColumnHeaderVille.ChampSQL = "Ville";
      this.browseColumnHeaderVille.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderVille.ColForeColor = System.Drawing.Color.Black;
      this.browseColumnHeaderVille.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderVille.ForeColor = System.Drawing.SystemColors.ControlText;
      this.browseColumnHeaderVille.FormatChamp = RepCommon.ColumnCasing.MAJ_First_Letter;
      this.browseColumnHeaderVille.IconPackImg = null;
      this.browseColumnHeaderVille.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
      this.browseColumnHeaderVille.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderVille.Text = "Ville";
      this.browseColumnHeaderVille.Width = 70;
      // 
      // browseColumnHeaderPays
      // 
      this.browseColumnHeaderPays.AutoGt = true;
      this.browseColumnHeaderPays.ChampSQL = "pays";
      this.browseColumnHeaderPays.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderPays.ColForeColor = System.Drawing.Color.Black;
      this.browseColumnHeaderPays.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderPays.ForeColor = System.Drawing.SystemColors.ControlText;
      this.browseColumnHeaderPays.FormatChamp = RepCommon.ColumnCasing.MAJ_All;
      this.browseColumnHeaderPays.IconPackImg = null;
      this.browseColumnHeaderPays.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
      this.browseColumnHeaderPays.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.browseColumnHeaderPays.Text = "Pays";
      this.browseColumnHeaderPays.Width = 50;
      // 
      // labelPays
      // 
      this.labelPays.Location = new System.Drawing.Point(10, 472);
      this.labelPays.Name = "labelPays";
      this.labelPays.Size = new System.Drawing.Size(51, 21);
      this.labelPays.TabIndex = 27;
      this.labelPays.Text = "Pays";
      this.labelPays.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.vToolTip.SetToolTip(this.labelPays, "");
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Location = new System.Drawing.Point(10, 397);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(54, 13);
      this.label4.TabIndex = 21;
      this.label4.Text = "Adresse 3";
      this.vToolTip.SetToolTip(this.label4, "");
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(10, 371);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(54, 13);
      this.label3.TabIndex = 19;
      this.label3.Text = "Adresse 2";
      this.vToolTip.SetToolTip(this.label3, "");
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(10, 345);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(54, 13);
      this.label2.TabIndex = 17;
      this.label2.Text = "Adresse 1";
      this.vToolTip.SetToolTip(this.label2, "");
      // 
      // labelCli
      // 
      this.labelCli.AutoSize = true;
      this.labelCli.Location = new System.Drawing.Point(10, 293);
      this.labelCli.Name = "labelCli";
      this.labelCli.Size = new System.Drawing.Size(33, 13);
      this.labelCli.TabIndex = 13;
      this.labelCli.Text = "Client";
      this.vToolTip.SetToolTip(this.labelCli, "");
      // 
      // avRechFilePays
      // 
      this.avRechFilePays.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.avRechFilePays.BackColor = System.Drawing.SystemColors.Control;
      this.avRechFilePays.FormSize = new System.Drawing.Size(0, 0);
      this.avRechFilePays.IgnoreRef = "";
      this.avRechFilePays.Location = new System.Drawing.Point(114, 472);
      this.avRechFilePays.Name = "avRechFilePays";
      this.avRechFilePays.Size = new System.Drawing.Size(199, 21);
      this.avRechFilePays.TableToUse = AvTextBox.AvRechFile.table.pays;
      this.avRechFilePays.TabIndex = 28;
      this.vToolTip.SetToolTip(this.avRechFilePays, "");
      // 
      // vTextBoxNomClient
      // 
      this.vTextBoxNomClient.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vTextBoxNomClient.ForceColor = false;
      this.vTextBoxNomClient.Location = new System.Drawing.Point(114, 290);
      this.vTextBoxNomClient.Name = "vTextBoxNomClient";
      this.vTextBoxNomClient.Size = new System.Drawing.Size(199, 20);
      this.vTextBoxNomClient.SupportTransparency = false;
      this.vTextBoxNomClient.TabIndex = 14;
      this.vTextBoxNomClient.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vTextBoxNomClient, "");
      // 
      // vTextBoxAddr3
      // 
      this.vTextBoxAddr3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vTextBoxAddr3.ForceColor = false;
      this.vTextBoxAddr3.Location = new System.Drawing.Point(114, 394);
      this.vTextBoxAddr3.Name = "vTextBoxAddr3";
      this.vTextBoxAddr3.Size = new System.Drawing.Size(199, 20);
      this.vTextBoxAddr3.SupportTransparency = false;
      this.vTextBoxAddr3.TabIndex = 22;
      this.vTextBoxAddr3.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vTextBoxAddr3, "");
      // 
      // vTextBoxAddr2
      // 
      this.vTextBoxAddr2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vTextBoxAddr2.ForceColor = false;
      this.vTextBoxAddr2.Location = new System.Drawing.Point(114, 368);
      this.vTextBoxAddr2.Name = "vTextBoxAddr2";
      this.vTextBoxAddr2.Size = new System.Drawing.Size(199, 20);
      this.vTextBoxAddr2.SupportTransparency = false;
      this.vTextBoxAddr2.TabIndex = 20;
      this.vTextBoxAddr2.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vTextBoxAddr2, "");
      // 
      // vTextBoxAddr1
      // 
      this.vTextBoxAddr1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.vTextBoxAddr1.ForceColor = false;
      this.vTextBoxAddr1.Location = new System.Drawing.Point(114, 342);
      this.vTextBoxAddr1.Name = "vTextBoxAddr1";
      this.vTextBoxAddr1.Size = new System.Drawing.Size(199, 20);
      this.vTextBoxAddr1.SupportTransparency = false;
      this.vTextBoxAddr1.TabIndex = 18;
      this.vTextBoxAddr1.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vTextBoxAddr1, "");
      // 
      // avRechMembre
      // 
      this.avRechMembre.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.avRechMembre.BackColor = System.Drawing.SystemColors.Control;
      this.avRechMembre.FormSize = new System.Drawing.Size(0, 0);
      this.avRechMembre.IgnoreRef = "";
      this.avRechMembre.Location = new System.Drawing.Point(114, 219);
      this.avRechMembre.Name = "avRechMembre";
      this.avRechMembre.Size = new System.Drawing.Size(203, 21);
      this.avRechMembre.TableToUse = AvTextBox.AvRechFile.table.membre;
      this.avRechMembre.TabIndex = 10;
      this.vToolTip.SetToolTip(this.avRechMembre, "");
      this.avRechMembre.DataChanged += new System.EventHandler(this.avRechMembre_DataChanged);
      this.avRechMembre.DataValidated += new System.EventHandler(this.avRechMembre_DataValidated);
      // 
      // avRechMembreLabel
      // 
      this.avRechMembreLabel.AutoSize = true;
      this.avRechMembreLabel.Location = new System.Drawing.Point(10, 222);
      this.avRechMembreLabel.Name = "avRechMembreLabel";
      this.avRechMembreLabel.Size = new System.Drawing.Size(99, 13);
      this.avRechMembreLabel.TabIndex = 9;
      this.avRechMembreLabel.Text = "Facture au nom de ";
      this.vToolTip.SetToolTip(this.avRechMembreLabel, "");
      // 
      // vRechercheDebit
      // 
      this.vRechercheDebit.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.vRechercheDebit.IconSize = 32;
      this.vRechercheDebit.ImageFromIconPack = null;
      this.vRechercheDebit.Location = new System.Drawing.Point(225, 12);
      this.vRechercheDebit.MultiLineLabel = true;
      this.vRechercheDebit.Name = "vRechercheDebit";
      this.vRechercheDebit.Size = new System.Drawing.Size(20, 20);
      this.vRechercheDebit.TabIndex = 2;
      this.vRechercheDebit.TabStop = false;
      this.vRechercheDebit.Text = "?";
      this.vToolTip.SetToolTip(this.vRechercheDebit, "");
      this.vRechercheDebit.UseVisualStyleBackColor = true;
      this.vRechercheDebit.Click += new System.EventHandler(this.vRechercheDebit_Click);
      // 
      // vCode
      // 
      this.vCode.ForceColor = false;
      this.vCode.Location = new System.Drawing.Point(114, 13);
      this.vCode.Name = "vCode";
      this.vCode.Size = new System.Drawing.Size(109, 20);
      this.vCode.SupportTransparency = false;
      this.vCode.TabIndex = 1;
      this.vCode.TextInterieur = "";
      this.vToolTip.SetToolTip(this.vCode, "");
      this.vCode.Value = ((long)(0));
      this.vCode.Validated += new System.EventHandler(this.vCode_Validated);
      // 
      // avAction
      // 
      this.avAction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      this.avAction.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
      this.avAction.BackColor_ligne2 = System.Drawing.SystemColors.Window;
      this.avAction.ColorDisable = System.Drawing.SystemColors.GrayText;
      this.avAction.ColorFondTotal = System.Drawing.SystemColors.Window;
      this.avAction.ColorGrille = System.Drawing.Color.LightGray;
      this.avAction.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
      this.avAction.ColorSelectContour = System.Drawing.SystemColors.Highlight;
      this.avAction.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
      this.avAction.ColorTotal = System.Drawing.SystemColors.WindowText;
      this.avAction.ColumnMove = false;
      this.avAction.DoubleClic = this.vOk;
      this.avAction.Enumeration = "";
      this.avAction.FenetrePop = false;
      this.avAction.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
      this.avAction.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
      this.avAction.GrillVertical = false;
      this.avAction.HeaderCliquable = false;
      this.avAction.HeaderVisible = false;
      this.avAction.Location = new System.Drawing.Point(114, 39);
      this.avAction.MenuSauve = false;
      this.avAction.Metro = false;
      this.avAction.Name = "avAction";
      this.avAction.SauveColList = false;
      this.avAction.SelectedItem = null;
      this.avAction.Size = new System.Drawing.Size(203, 174);
      this.avAction.TabIndex = 4;
      this.avAction.TailleHeader = 20;
      this.avAction.Tailleligne = 18;
      this.avAction.TailleSupHeader = 22;
      this.vToolTip.SetToolTip(this.avAction, "");
      this.avAction.TreeColumn = null;
      this.avAction.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.avAction_SelectedIndexChanged);
      // 
      // fAdresses
      // 
      this.fAdresses.Table = "adresses";
      // 
      // vMembre
      // 
      this.vMembre.Table = "membre";
      // 
      // vFamilleClient
      // 
      this.vFamilleClient.Table = "familleclient";
      // 
      // vButtonTemplateModifyFact
      // 
      this.vButtonTemplateModifyFact.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.ModifierJaune;
      this.vButtonTemplateModifyFact.Location = new System.Drawing.Point(12, 523);
      this.vButtonTemplateModifyFact.Name = "vButtonTemplateModifyFact";
      this.vButtonTemplateModifyFact.TabIndex = 3;
      this.vToolTip.SetToolTip(this.vButtonTemplateModifyFact, "Modifie l\'enregistrement actuellement sélectionné");
      this.vButtonTemplateModifyFact.UseVisualStyleBackColor = true;
      this.vButtonTemplateModifyFact.Visible = false;
      this.vButtonTemplateModifyFact.Click += new System.EventHandler(this.vButtonTemplateModifyFact_Click);
      // 
      // vButtonCancelFact
      // 
      this.vButtonCancelFact.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.vButtonCancelFact.IconSize = 32;
      this.vButtonCancelFact.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.vButtonCancelFact.ImageFromIconPack = "Annuler";
      this.vButtonCancelFact.Location = new System.Drawing.Point(93, 523);
      this.vButtonCancelFact.MultiLineLabel = true;
      this.vButtonCancelFact.Name = "vButtonCancelFact";
      this.vButtonCancelFact.Size = new System.Drawing.Size(75, 23);
      this.vButtonCancelFact.TabIndex = 4;
      this.vButtonCancelFact.Text = "Annuler";
      this.vToolTip.SetToolTip(this.vButtonCancelFact, "");
      this.vButtonCancelFact.UseVisualStyleBackColor = true;
      this.vButtonCancelFact.Click += new System.EventHandler(this.vButtonCancelFact_Click);
      // 
      // UtilitaireCaisseNF525
      // 
      this.AcceptButton = this.vOk;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.vAnnule;
      this.ClientSize = new System.Drawing.Size(352, 558);
      this.Controls.Add(this.vButtonCancelFact);
      this.Controls.Add(this.vButtonTemplateModifyFact);
      this.Controls.Add(this.vGroupBox1);
      this.Controls.Add(this.vOk);
      this.Controls.Add(this.vAnnule);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MinimumSize = new System.Drawing.Size(368, 570);
      this.Name = "UtilitaireCaisseNF525";
      this.Text = "Utilitaire de caisse";
      this.vToolTip.SetToolTip(this, "");
      this.Load += new System.EventHandler(this.UtilitaireCaisse_Load);
      this.vGroupBox1.ResumeLayout(false);
      this.vGroupBox1.PerformLayout();
      this.ResumeLayout(false);

    }

    #endregion
  }
}
