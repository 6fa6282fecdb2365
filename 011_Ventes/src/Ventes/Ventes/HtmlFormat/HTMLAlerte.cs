/*
 * Builds the HTML alert block shown for a sale being created, plus the CSS rules that colour it.
 * Generation checks payment errors, external-store mode, then member-card checks (ticket mail,
 * phone, expiry, store, customer events, loyalty state, gifts) and finally account credit and
 * deferred cheques. Each check that fires writes one row and increments a counter. The counter
 * then sets the rowspan of the title cell. If no check fires, an empty list is returned instead of
 * a header-only table. EventDate does the anniversary-style date arithmetic and writes into the
 * same writer that Generation passes in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Parametre;
using ralrifen_Ventes;
using torbeZo;
using TemplateObjet;
using TemplateObjet.API;
using System.Web;
using LoadResources;


namespace Ventes.HtmlFormat
{
    internal class HTMLAlerte
    {
        #region

        /// <summary>
        /// Member names are used as HTML ids and classes, some lowercased. Description attributes
        /// give the displayed title ("Alerte") and gift wording.
        /// </summary>
        private enum eAlerte
        {
            [Description("Alerte")]
            Titre,
            DateEventMois,
            DateEventSemaine,
            DateEventJour,
            Credit,
            Avoir,
            ChDiff,
            Acompte,
            Arrhes,
            InvalideA,
            PerimeA,
            FidelisationActive,
            [Description("Cadeaux")]
            bCadeaux,
            bMailOK,
            bMailErr,
        }

        #endregion

        /// <summary>
        /// Appends one CSS rule per alert id to the shared list, using colours from the current
        /// user's theme. It has to be called for these ids to get their colours.
        /// </summary>
        public void AddCSS(List<string> CSS)
        {
            // Event colours grade by closeness: Alert3 for within a month, Alert2 for within a
            // week, Alert1 for the day itself. Alert1 is also reused for credit, expired and
            // invalid rows.
            CSS.Add(string.Format("#dateeventmois {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#dateeventsemaine {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert2Html)));
            CSS.Add(string.Format("#dateeventjour {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));

            // Matches the "tha_titre" id written when Generation rewrites the title cell. The
            // background here is fixed, not taken from the theme.
            CSS.Add("#tha_titre {background-color: #ff0000;}");
            CSS.Add(string.Format("#credit {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));
            CSS.Add(string.Format("#avoir {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#chdiff {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#acompte {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#arrhes {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#perimea {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));
            CSS.Add(string.Format("#invalidea {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));
            CSS.Add(string.Format("#fidelisation {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
            CSS.Add(string.Format("#bMailErr {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
        }


        /// <summary>
        /// Returns the alert table's HTML lines for a debit in creation mode, or an empty list when
        /// there is no debit, it is not being created, or no alert applies.
        /// </summary>
        public List<string> Generation(MetierDebit MetierDebit)
        {
            // Both early exits return an empty list, so callers can append the result without
            // checking.
            if(MetierDebit == null)
                return new List<string>();

            if(!MetierDebit.IsCreation())
                return new List<string>();

            MetierJourneeVente MetierVente = MetierDebit.MetierJourneeVente;
            MetierCarteClient MetierCarte = MetierDebit.MetierCarteClient;

            // ouverture remembers where the title cell sits in the writer body; alerte counts the
            // rows that fire.
            int ouverture = 0;
            int alerte = 0;

            MiniHtmlWriter MiniHtml = new MiniHtmlWriter();
            MiniHtml.Table();
            MiniHtml.Tr();
            // Taken just before Th, so Body[ouverture] is the entry Th adds; it is overwritten at
            // the end with the rowspan version.
            ouverture = MiniHtml.Body.Count;
            MiniHtml.Th("tha_"+eAlerte.Titre.ToString());
            // Text comes from the Description attribute of eAlerte.Titre, giving "Alerte".
            MiniHtml.AddBody("<blink>" + EnumDescription.ReturnDescription(eAlerte.Titre) + "</blink>");
            MiniHtml.ThFin();
            MiniHtml.TrFin();


            // Each payment mode with a non-empty error text adds its own row, so two faulty modes
            // count as two alerts.
            foreach (var item in MetierDebit.GetModRegs())
            {
                if (item.TextErreurReglement() != "")
                {
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    // These rows reuse the "perimea" id purely to get the Alert1 colour from
                    // AddCSS.
                    MiniHtml.AddBody("<a id=\"perimea\">");
                    MiniHtml.AddBody(item.TextErreurReglement());
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }
            }

            // Raised for an external store or deferred sale date; the same flag also suppresses
            // the e-mail alert below.
            if (MetierDebit.GetLigVteExterieur())
            {
                alerte++;
                MiniHtml.Tr();
                MiniHtml.Td();
                MiniHtml.AddBody("<a id=\"perimea\">");
                MiniHtml.AddBody(LoadPack.Translate("Magasin défini comme magasin extérieur ou date de vente différée. L'encaissement d'un client présent physiquement n'est pas autorisé. \r\nLes fonctions suivantes sont désactivées: ticket de caisse, facture, afficheur, tiroir ... "));
                MiniHtml.AddBody("</a>");
                MiniHtml.TdFin();
                MiniHtml.TrFin();
            }
            // une alerte est soulevé si le ticket doit être envoyé par mail et que c'est pas le cas
            if(MetierDebit.IsMembre())
            {
                //en serveur email
                if(ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.IsVirtuel
                        && !MetierDebit.GetLigVteExterieur()
                        && !MetierDebit.IsPostEMail)
                {
                    // Needs all three conditions: the ticket port is virtual, the sale is not
                    // external, and the debit's IsPostEMail is false.
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    // The href is the pseudo-URL "MailActive:", not an in-page anchor. The id
                    // lowercases to "bmailerr".
                    MiniHtml.AddBody("<a href=\"MailActive:\" id=\"" + eAlerte.bMailErr.ToString().ToLower() +"\">");
                    MiniHtml.AddBody(LoadPack.Translate("Le client ne peut pas recevoir son ticket par e-mail<br/>(Cliquer ici pour modifier)"));
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }



                // This row can appear alongside the loyalty-state row further down, since they are
                // separate checks.
                if (MetierDebit.IsErreurFid())
                {
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    MiniHtml.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    MiniHtml.AddBody("<blink>" + LoadPack.Translate("Erreur sur la fidélisation") + "</blink>");
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }
                 //Telehone valide
                if (MetierCarte.GetMembreTel1().IndexOf("?!") >= 0
                 || MetierCarte.GetMembreTel2().IndexOf("?!") >= 0)
                {
                    // A "?!" sequence anywhere in either phone number is treated as the
                    // invalid-phone marker.
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    MiniHtml.AddBody("<a href=\"#carte\" id=\"perimea\">");
                    MiniHtml.AddBody(LoadPack.Translate("Erreur sur le numéro de téléphone portable"));
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }
                // A card with no validity date never raises the expiry alert.
                if (MetierCarte.GetCarteClientDateValidite() != null)
                {
                    // Strictly earlier than the sale date, so a card expiring on the sale day
                    // itself is not flagged.
                    if(MetierCarte.GetCarteClientDateValidite() < MetierVente.GetEntVteDateVte())
                    {
                        alerte++;
                        MiniHtml.Tr();
                        MiniHtml.Td();
                        MiniHtml.AddBody("<a href=\"#carte\" id=\"perimea\">");
                        MiniHtml.AddBody(LoadPack.Translate("La carte fidélisation est périmée"));
                        MiniHtml.AddBody("</a>");
                        MiniHtml.TdFin();
                        MiniHtml.TrFin();
                    }
                }

                 // Checked independently of expiry, so an expired card used in a wrong store
                 // yields two rows.
                 if(!MetierCarte.MetierTypeCarteClient.IsMagasin(MetierVente.GetEntVteNoMagasin()))
                 {
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    MiniHtml.AddBody("<a href=\"#carte\" id=\"invalidea\">");
                    MiniHtml.AddBody(LoadPack.Translate("La carte de fidélisation n'est pas valide dans ce magasin"));
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                 }

                 // Three customer dates are checked in turn: the birthday, then two events whose
                 // labels come from user settings. The last argument becomes the row's
                 // "#date0"/"#date1"/"#date2" link. Each call that writes a row returns true and
                 // adds one alert.
                 if(EventDate(MetierCarte.GetMembreJJ1(),MetierCarte.GetMembreMM1(),MetierVente.GetEntVteDateVte(), LoadPack.Translate("Anniversaire"), MiniHtml, "date0"))
                    alerte++;
                 if(EventDate(MetierCarte.GetMembreJJ2(),MetierCarte.GetMembreMM2(),MetierVente.GetEntVteDateVte(), CurrentUser.Params.Comportement.EvtClient1, MiniHtml, "date1"))
                    alerte++;
                 if(EventDate(MetierCarte.GetMembreJJ3(),MetierCarte.GetMembreMM3(),MetierVente.GetEntVteDateVte(), CurrentUser.Params.Comportement.EvtClient2, MiniHtml, "date2"))
                    alerte++;

                // FidEuro is reset to 0 before being passed by ref. The value displayed is
                // whatever IsFidActive or IsFidDesActive leaves in it.
                decimal FidEuro;
                int TotPoint = MetierDebit.GetTotalPoint();
                FidEuro = 0;
                // This if/else-if chain shows at most one loyalty row: active (with a deactivate
                // link), else deactivated (with an activate link), else points threshold reached,
                // else gift eligibility.
                if(MetierDebit.IsFidActive(ref FidEuro))
                {
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    MiniHtml.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    MiniHtml.AddBody(LoadPack.StringFormat(MetierVente.GetNumberFormatInfo(), "La fidélisation est activée : {0:c}",FidEuro));
                    MiniHtml.AddBody("</a>");
                    MiniHtml.AddBody(string.Format("<a href=\"rfdesactive:\" id=\"codebarre\">"));
                    MiniHtml.AddBody(LoadPack.Translate("(Désactiver la fidélisation)"));
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }
                else if (MetierDebit.IsFidDesActive(ref FidEuro))
                {
                    // Here the amount appears in the activate link rather than in the status text,
                    // the reverse of the active case.
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    MiniHtml.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    MiniHtml.AddBody(LoadPack.Translate("La fidélisation est désactivée "));
                    MiniHtml.AddBody("</a>");
                    MiniHtml.AddBody(string.Format("<a href=\"rfactive:\" id=\"codebarre\">"));
                    MiniHtml.AddBody(LoadPack.StringFormat(MetierVente.GetNumberFormatInfo(),"(Activer la fidélisation de {0:c})", FidEuro));
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }
                else if (MetierCarte.MetierTypeCarteClient.GetOptionPoint() != null && TotPoint >= MetierCarte.MetierTypeCarteClient.MinPoint)
                {
                    // Needs a points option on the card type and a total of points at least equal
                    // to MinPoint.
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    MiniHtml.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    MiniHtml.AddBody("<blink>" + LoadPack.Translate("Le client peut disposer d'avantages") + "</blink>");
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }
                else if (MetierCarte.MetierTypeCarteClient.GetOptionFidelite() != null &&
                            TotPoint >= MetierCarte.MetierTypeCarteClient.MinPoint && 
                            MetierCarte.MetierTypeCarteClient.GetOptionFidelite().Cadeau)
                {
                    // Reached only when the points branch did not fire. It needs a fidelity option
                    // whose Cadeau flag is set, and the same MinPoint threshold.
                    alerte++;
                    MiniHtml.Tr();
                    MiniHtml.Td();
                    MiniHtml.AddBody("<a href=\"#fidelisation\" id=\"" + eAlerte.FidelisationActive.ToString().ToLower() + "\">");
                    MiniHtml.AddBody("<blink>" + LoadPack.Translate("Le client peut choisir un cadeaux") + "</blink>");
                    MiniHtml.AddBody("</a>");
                    MiniHtml.TdFin();
                    MiniHtml.TrFin();
                }

                // Everything gift-related below requires IsCarteValide, on top of the member
                // check.
                if (MetierDebit.IsCarteValide())
                {
                     // Cas spéciale du code cadeaux il nous affiche le cadeaux disponible
                    if (CurrentUser.Params.GetBool("FidelisaCodeCadeauxActif")
                        && MetierCarte.Card != null 
                        &&  MetierCarte.Card.title.Trim().ToLower() == CurrentUser.Params.GetString("FidelisaCodeNomCarte").Trim().ToLower() 
                        && MetierCarte.Card.expired_at != null 
                        && MetierCarte.Card.expired_at != MetierCarte.Customer.third_id)
                    {
                        
                        // Sums quantities of zero-priced sale lines whose Code equals the
                        // configured gift code, lowercased and trimmed. This detects whether the
                        // free gift is already on the ticket.
                        int ActDB = 0;
                        foreach(var IL in MetierDebit.GetDetVtes())
                        {
                            if(IL.Code == CurrentUser.Params.GetString("FidelisaCodeCadeaux").ToLower().Trim() && IL.PVT == Decimal.Zero)
                            {
                                ActDB += IL.QT_Vte;
                            }
                        }

                        // With no such line (total below 1) the gift offer is shown. A ticket
                        // already holding the free gift hides it.
                        if( ActDB < 1)
                        {
                            alerte++;
                            // This opens a separate table for the gift offer; the whole block
                            // counts as one alert in the rowspan.
                            MiniHtml.Table();
                            MiniHtml.Tr();
                            MiniHtml.ThClass("tr_"+ eAlerte.bCadeaux.ToString());
                            MiniHtml.AddBody(LoadPack.Translate("Cadeau(x)"));
                            MiniHtml.ThFin();
                            MiniHtml.TdClass(eAlerte.bCadeaux.ToString());
                            // The link carries an InfoCadeaux whose code_barre is the raw
                            // configured code, serialised to JSON and URL-encoded after
                            // "codecadeaux:".
                            MetierCarteClient.InfoCadeaux Click = new MetierCarteClient.InfoCadeaux();
                            Click.code_barre = CurrentUser.Params.GetString("FidelisaCodeCadeaux");
                            MiniHtml.AddBody(string.Format("<a href=\"codecadeaux:{0}\" id=\"codebarre\">", HttpUtility.UrlEncode(Click.ToJSON())));
                            MiniHtml.AddBody(CurrentUser.Params.GetString("FidelisaCodeCadeauxlibelle"));
                            MiniHtml.AddBody("</a>");

                            MiniHtml.TdFin();
                            MiniHtml.TrFin();
                            MiniHtml.TableFin();
                        }
                        
                    }

                    // A gift is affordable when its Point is at most the customer's TotPoint. The
                    // table appears if any gift is affordable or a voucher is already applied.
                    var lc = MetierDebit.GetCadeaux();
                    if (lc.Count > 0)
                    {
                        int NbCadeaux = 0;
                        foreach (MetierCarteClient.InfoCadeaux reg in lc)
                            if (reg.Point <= TotPoint)
                                NbCadeaux++;
                        // Either condition shows the table. With only IsBonCadeaux true and no
                        // affordable gift, the table can hold just the header and the cancel row.
                        if (MetierDebit.IsBonCadeaux() || NbCadeaux > 0)
                        {
                            alerte++;
                            MiniHtml.Table();
                            MiniHtml.Tr();
                            MiniHtml.ThClass("tr_"+ eAlerte.bCadeaux.ToString());
                            MiniHtml.AddBody(LoadPack.Translate("Cadeau(x)"));
                            MiniHtml.ThFin();
                            MiniHtml.ThClass("tr_" + eAlerte.bCadeaux.ToString());
                            MiniHtml.AddBody(LoadPack.Translate("Point(s)"));
                            MiniHtml.ThFin();
                            MiniHtml.TrFin();

                            // Annuler les bons de remise
                            if(MetierDebit.IsBonCadeaux() && MetierDebit.MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte != TypeCarte.Porteuse)
                            {
                                // The cancel row is skipped for cards whose action is Porteuse,
                                // even when a voucher is present.
                                MiniHtml.Tr();
                                MiniHtml.TdClass( eAlerte.bCadeaux.ToString());
                                // A default-constructed InfoCadeaux is sent as the payload of the
                                // cancel link.
                                MiniHtml.AddBody(string.Format("<a href=\"codecadeaux:{0}\" id=\"codebarre\">", HttpUtility.UrlEncode(new MetierCarteClient.InfoCadeaux().ToJSON())));
                                MiniHtml.AddBody("Annuler le bon de remise");
                                MiniHtml.AddBody("</a>");
                                MiniHtml.TdFin();
                                MiniHtml.TrFin();
                           }

                            // Same filter as the count above, so exactly NbCadeaux gift rows are
                            // written here.
                            foreach (MetierCarteClient.InfoCadeaux reg in lc)
                            {
                                if (reg.Point <= TotPoint)
                                {
                                    MiniHtml.Tr();
                                    MiniHtml.TdClass(eAlerte.bCadeaux.ToString());
                                    MiniHtml.AddBody(string.Format("<a href=\"codecadeaux:{0}\" id=\"codebarre\">", HttpUtility.UrlEncode(reg.ToJSON())));
                                    
                                    // Label precedence: an amount first, then a percentage, then
                                    // the plain label. The cheque flag chooses between immediate
                                    // discount and creating a voucher.
                                    if (reg.Montant != null)
                                    {
                                        if (!reg.cheque)
                                        {
                                            MiniHtml.AddBody(string.Format(MetierVente.GetNumberFormatInfo(),"{0:c} de remise immédiate", reg.Montant));
                                        }
                                        else
                                        {
                                            MiniHtml.AddBody(string.Format(MetierVente.GetNumberFormatInfo(), "Créer un bon de remise de {0:c}", reg.Montant));
                                        }
                                    }
                                    else if (reg.Pourcentage != null)
                                    {
                                        if (!reg.cheque)
                                        {
                                            // The p format multiplies by 100, so a Pourcentage of
                                            // 0.15 displays as 15 percent. These strings use the
                                            // current culture rather than the sale's number
                                            // format.
                                            MiniHtml.AddBody(string.Format("{0:p} de remise immédiate", reg.Pourcentage));
                                        }
                                        else
                                        {
                                            MiniHtml.AddBody(string.Format("Créer un bon de remise de {0:p}", reg.Pourcentage));
                                        }
                                    }
                                    else
                                    {
                                        MiniHtml.AddBody(reg.Libelle);
                                    }

                                    MiniHtml.AddBody("</a>");
                                    MiniHtml.TdFin();
                                    MiniHtml.TdClass(eAlerte.bCadeaux.ToString());
                                    // A negative Point value is shown as "Auto" instead of a
                                    // number.
                                    if (reg.Point >= 0)
                                    {
                                        MiniHtml.AddBody(reg.Point + "");
                                    }
                                    else
                                    {
                                        MiniHtml.AddBody(LoadPack.Translate("Auto"));
                                    }
                                    MiniHtml.TdFin();
                                    MiniHtml.TrFin();
                                }

                            }
                            MiniHtml.TableFin();
                        }
                    }
                }
            }

            // Account rows are independent of membership. A null or empty Comptes adds nothing.
            if (MetierDebit.Comptes != null)
            {
                if (MetierDebit.Comptes.Count > 0)
                {
                    NumberFormatInfo MyFormat = MetierVente.GetNumberFormatInfo();
                    // Only a strictly positive balance raises a row; zero or negative credit is
                    // ignored.
                    if (MetierDebit.Comptes.TotalCredit > 0)
                    {
                        alerte++;
                        MiniHtml.Tr();
                        MiniHtml.Td();
                        MiniHtml.AddBody("<a href=\"#idcredit\" id=\"credit\">");
                        MiniHtml.AddBody(string.Format(MyFormat, LoadPack.Translate("Le client a un crédit de {0:c}"), MetierDebit.Comptes.TotalCredit));
                        MiniHtml.AddBody("</a>");
                        MiniHtml.TdFin();
                        MiniHtml.TrFin();
                    }
                    if (MetierDebit.Comptes.TotalCheDifRestant > 0)
                    {
                        alerte++;
                        MiniHtml.Tr();
                        MiniHtml.Td();
                        MiniHtml.AddBody("<a href=\"#idchdif\" id=\"chdiff\">");
                        // The wording switches to plural when more than one deferred cheque is
                        // open; the amount shown is the remaining total either way.
                        if (MetierDebit.Comptes.NBChequeDif > 1)
                        {
                            MiniHtml.AddBody(string.Format(MyFormat, LoadPack.Translate("Des chèques différés sont en cours pour un montant de {0:c}"), MetierDebit.Comptes.TotalCheDifRestant));
                        }
                        else
                        {
                            MiniHtml.AddBody(string.Format(MyFormat, LoadPack.Translate("Un chèque différé est en cours pour un montant de {0:c}"), MetierDebit.Comptes.TotalCheDifRestant));
                        }
                        MiniHtml.AddBody("</a>");
                        MiniHtml.TdFin();
                        MiniHtml.TrFin();
                    }
                }
            }

            // Closes the outer table before the title cell is patched.
            MiniHtml.TableFin();
            
            // The rowspan covers the title row plus one row per alert. For example, 3 alerts give
            // rowspan 4. The id is rewritten lowercased to "tha_titre" to match AddCSS.
            if (alerte > 0)
                MiniHtml.Body[ouverture] = string.Format("<th rowspan=\"{1}\"" + " id =\"{0}\">",  "tha_" + eAlerte.Titre.ToString().ToLower(), alerte + 1);

            // If no alert fired, the header-only table is discarded and an empty list is returned.
            if (alerte > 0)
                return MiniHtml.GenerationBody();
            else
                return new List<string>();
        }

        /// <summary>
        /// Writes at most one row for a day/month customer date relative to the sale date and
        /// returns whether it did. A zero day or month means that part is unknown.
        /// </summary>
        private bool EventDate(int Jour, int Mois, DateTime date_vte, string Nom, MiniHtmlWriter html, string lien)
        {
            bool retour = false;

            // With both day and month known, either an exact match or a signed distance is used.
            if (Jour != 0 && Mois != 0)
            {
                // An exact match on the sale day gives a row with just the event name in the
                // "dateeventjour" style.
                if (Mois == date_vte.Month && Jour == date_vte.Day)
                {
                    retour = true;
                    html.Tr();
                    html.Td();
                    html.AddBody("<a href=\"#"+lien+"\" id=\"" + eAlerte.DateEventJour.ToString().ToLower() + "\">");
                    html.AddBody(FormatString.Style(Nom));
                    html.AddBody("</a>");
                    html.TdFin();
                    html.TrFin();
                }
                else
                {
                    // The 29th of month 2 is moved to the 28th so the date can be built in
                    // non-leap years.
                    if (Mois == 2 && Jour == 29)
                        Jour = 28;

                    TimeSpan ts;
                    try
                    {
                        // ts is the event in the sale's year minus the sale date, both at
                        // midnight, so ts.Days is a whole signed day count.
                        ts = new DateTime(date_vte.Year, Mois, Jour, 0, 0, 0) - new DateTime(date_vte.Year, date_vte.Month, date_vte.Day, 0, 0, 0);
                    }
                    catch
                    {
                        // An invalid date such as the 31st of a 30-day month is retried as the
                        // 30th.
                        if (Jour == 31)
                            Jour = 30;
                        try
                        {
                            ts = new DateTime(date_vte.Year, Mois, Jour, 0, 0, 0) - new DateTime(date_vte.Year, date_vte.Month, date_vte.Day, 0, 0, 0);
                        }
                        catch
                        {
                            // When the date still cannot be built (for example the 30th of month
                            // 2), MinValue is used. Its huge negative Days matches no branch
                            // below, so no row is written.
                            ts = TimeSpan.MinValue;
                        }
                    }
                    // The event is moved into the year nearest the sale. For example, an event on
                    // day 28 of month 12 seen from day 2 of month 1 gives +360 days. That exceeds
                    // 182, so the previous year is used, giving -5, shown as passed 5 days ago.
                    if (ts != TimeSpan.MinValue && ts.Days > 182)
                        ts = new DateTime(date_vte.Year - 1, Mois, Jour, 0, 0, 0) - new DateTime(date_vte.Year, date_vte.Month, date_vte.Day, 0, 0, 0);
                    else if (ts != TimeSpan.MinValue && ts.Days < -182)
                        ts = new DateTime(date_vte.Year + 1, Mois, Jour, 0, 0, 0) - new DateTime(date_vte.Year, date_vte.Month, date_vte.Day, 0, 0, 0);


                    // Branch order matters: the week tests come before the month tests. So 0 to 7
                    // days ahead or behind use the week style, and 8 to 30 use the month style.
                    // Anything farther away writes nothing.
                    if (ts.Days <= 7 && ts.Days >= 0)
                    {
                        retour = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#"+lien+"\" id=\"" + eAlerte.DateEventSemaine.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} dans {1} jour(s)", FormatString.Style(Nom), ts.Days));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (ts.Days >= -7 && ts.Days <= 0)
                    {
                        // A zero distance is already caught by the branch above, so this one
                        // handles -1 to -7.
                        retour = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#"+lien+"\" id=\"" + eAlerte.DateEventSemaine.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} est passé, il y a {1} jour(s)", FormatString.Style(Nom), Math.Abs(ts.Days)));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (ts.Days <= 30 && ts.Days >= 0)
                    {
                        // Ranges overlap the week test but earlier branches take 0 to 7, so this
                        // covers 8 to 30 days ahead.
                        retour = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#"+lien+"\" id=\"" + eAlerte.DateEventMois.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} dans {1} jour(s)", FormatString.Style(Nom), ts.Days));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                    else if (ts.Days >= -30 && ts.Days <= 0)
                    {
                        retour = true;
                        html.Tr();
                        html.Td();
                        html.AddBody("<a href=\"#"+lien+"\" id=\"" + eAlerte.DateEventMois.ToString().ToLower() + "\">");
                        html.AddBody(LoadPack.StringFormat("{0} est passé, il y a {1} jour(s)", FormatString.Style(Nom), Math.Abs(ts.Days)));
                        html.AddBody("</a>");
                        html.TdFin();
                        html.TrFin();
                    }
                }
            }
            else if ((Mois != 0) && (Mois == date_vte.Month))
            {
                // A month-only date gives a "proche" row for the whole of that month. A day
                // without a month gives nothing.
                retour = true;
                html.Tr();
                html.Td();
                html.AddBody("<a href=\"#"+lien+"\" id=\"" + eAlerte.DateEventMois.ToString().ToLower() + "\">");
                html.AddBody(LoadPack.StringFormat("{0} proche", FormatString.Style(Nom)));
                html.AddBody("</a>");
                html.TdFin();
                html.TrFin();
            }
            // Callers add one to their alert count when this is true, keeping the title rowspan in
            // step with the rows written.
            return retour;
        }
    }
}
