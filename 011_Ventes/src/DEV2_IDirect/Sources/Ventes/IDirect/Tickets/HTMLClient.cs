/*
 * Builds an HTML table fragment showing a customer card, plus one CSS rule that colours the
 * element with id Memo. Generation writes the card's fields in a fixed order through the two
 * LigneTableClient overloads, which skip empty strings and zero integers. The header cells get a
 * "th_" prefixed id and the data cells use the Infoclient member name as their id. Header text
 * comes from the Description attributes of the nested Infoclient enum, except for the two event
 * dates, whose labels come from user parameters. The _Actif flag, set at construction, only
 * decides whether the e-mail row's anchor has the "MailActive:" href.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using TemplateObjet;
using Parametre;
using TemplateObjet.API;
using RepCommon;
using ImpressionDirect;
using LoadResources;
using torbeZo;

namespace Ventes.HtmlFormat
{
    internal class HTMLClient
    {
        /// <summary>
        /// Defaults to true. When false, the e-mail row is written as an anchor with no href, which
        /// HTML does not treat as a link.
        /// </summary>
        private bool _Actif = true;
        public HTMLClient(bool Actif = true)
        {
            _Actif = Actif;
        }

        public void AddCSS(List<string> CSS)
        {
            // Doubled braces escape literal braces for string.Format, and the theme's alert colour
            // is converted to HTML notation before being inserted.
            CSS.Add(
                string.Format("#Memo {{color: {0};}}",
                              HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert1Html)));
        }
        public List<string> Generation(MetierCarteClient metiercarteclient)
        {
            MiniHtmlWriter html = new MiniHtmlWriter();
            html.Table();

            // The identifier is uppercased and then followed by the name as formatted by PMembre.
            // The whole string is trimmed and encoded, and if it ends up empty the row is skipped.
            string InfosClient = metiercarteclient.GetMembreIdent().ToUpper() + " " +
                                 ProcedureFormatage.PMembre(CurrentUser.Params, null, metiercarteclient.GetMembreNom(),
                                                            metiercarteclient.GetMembrePrenom());
            LigneTableClient(html, Infoclient.identifiant, WebUtility.HtmlEncode(InfosClient.Trim()));

            // Envoie mail
            if (ParamIDirect.OptionIDirect.PortTicket.IsVirtuel && metiercarteclient.IsPostEMail)
            {
                // This row is added only when the ticket port is virtual and the card has e-mail
                // delivery set.
                html.Tr();
                html.Th("th_" + Infoclient.adresse);
                html.AddBody("<a id=\"th_" + Infoclient.adresse + "\">");
                html.AddBody(LoadPack.Translate("Email Post"));
                html.AddBody("</a>");
                html.ThFin();
                html.Td();
                // Both branches give the anchor the id OkMail and the same translated text. Only
                // the href differs.
                if (_Actif)
                {

                    html.AddBody("<a href=\"MailActive:\" id=\"OkMail\">");
                    html.AddBody(LoadPack.Translate("Le client reçoit son ticket par e-mail"));
                    html.AddBody("</a>");
                }
                else
                {

                    html.AddBody("<a  id=\"OkMail\">");
                    html.AddBody(LoadPack.Translate("Le client reçoit son ticket par e-mail"));
                    html.AddBody("</a>");
                }
                html.TdFin();
                html.TrFin();
            }
            html.Tr();
            html.Th("th_" + Infoclient.adresse);
            html.AddBody(EnumDescription.ReturnDescription(Infoclient.adresse));
            html.ThFin();

            // The address row is always written, even when every address field is empty, unlike
            // the rows written through LigneTableClient.
            html.Td(Infoclient.adresse.ToString());
            html.AddBodyLn(WebUtility.HtmlEncode(metiercarteclient.GetMembreAdresse1()));
            html.AddBodyLn(WebUtility.HtmlEncode(metiercarteclient.GetMembreAdresse2()));
            html.AddBodyLn(WebUtility.HtmlEncode(metiercarteclient.GetMembreAdresse3()));
            // Puts the postal code before the styled city, for example "75001 Paris".
            html.AddBodyLn(WebUtility.HtmlEncode(string.Format("{0} {1}", metiercarteclient.GetMembreCodePostal(), FormatString.Style(metiercarteclient.GetMembreVille()))));
            html.AddBodyLn(WebUtility.HtmlEncode(string.Format("{0} {1}", FormatString.Style(metiercarteclient.GetMembrePays()), FormatString.Style(metiercarteclient.GetMembreProvince()))));
            html.TdFin();
            html.TrFin();

            LigneTableClient(html, Infoclient.teld, WebUtility.HtmlEncode(metiercarteclient.GetAdresseTel1()));
            LigneTableClient(html, Infoclient.telp, WebUtility.HtmlEncode(metiercarteclient.GetMembreTel1()));
            LigneTableClient(html, Infoclient.telb, WebUtility.HtmlEncode(metiercarteclient.GetMembreTel2()));
            LigneTableClient(html, Infoclient.fax, WebUtility.HtmlEncode(metiercarteclient.GetAdresseFax()));
            LigneTableClient(html, Infoclient.mail, WebUtility.HtmlEncode(FormatString.Style(metiercarteclient.GetMembreMail1())));

            int jj = metiercarteclient.GetMembreJJ1();
            int mm = metiercarteclient.GetMembreMM1();
            int aa = metiercarteclient.GetMembreAA1();
            // The birth date is shown only when at least one of its parts is non-zero. The parts
            // are not padded, so 5, 3 and 1980 give "5/3/1980".
            if (jj != 0 || mm != 0 || aa != 0)
            {
                LigneTableClient(html, Infoclient.date0, LoadPack.StringFormat("{0}/{1}/{2}", jj, mm, aa));
            }
            // The age is computed even when the date is all zeros, but the int overload drops the
            // row if CalculAge returns 0.
            int age = FormatDate.CalculAge(jj, mm, aa);
            LigneTableClient(html, Infoclient.age, age);

            // The same locals are reused for the two event dates. Their row labels are chosen
            // inside LigneTableClient.
            jj = metiercarteclient.GetMembreJJ2();
            mm = metiercarteclient.GetMembreMM2();
            aa = metiercarteclient.GetMembreAA2();
            if (jj != 0 || mm != 0 || aa != 0)
            {
                LigneTableClient(html, Infoclient.date1, LoadPack.StringFormat("{0}/{1}/{2}", jj, mm, aa));
            }

            jj = metiercarteclient.GetMembreJJ3();
            mm = metiercarteclient.GetMembreMM3();
            aa = metiercarteclient.GetMembreAA3();
            if (jj != 0 || mm != 0 || aa != 0)
            {
                LigneTableClient(html, Infoclient.date2, LoadPack.StringFormat("{0}/{1}/{2}", jj, mm, aa));
            }
            LigneTableClient(html, Infoclient.sexe, EnumDescription.ReturnDescription(metiercarteclient.GetMembreSexe()));
            // The criteria are cast to int, so a criterion whose value is 0 produces no row.
            LigneTableClient(html, Infoclient.crit1, (int)metiercarteclient.GetMembreCrit1());
            LigneTableClient(html, Infoclient.crit2, (int)metiercarteclient.GetMembreCrit2());
            LigneTableClient(html, Infoclient.crit3, (int)metiercarteclient.GetMembreCrit3());
            // The "D" format specifier asks for the long date pattern of the current culture.
            LigneTableClient(html, Infoclient.datecreate, string.Format("{0:D}", metiercarteclient.GetMembreDateCreation()));
            // The text is HTML-encoded before the newlines become <br>. Doing it the other way
            // round would escape the inserted tags into visible text.
            LigneTableClient(html, Infoclient.memo, WebUtility.HtmlEncode(metiercarteclient.GetMembreMemo()).Replace("\n", "<br>"));

            // The rows are closed here and GenerationBody returns the accumulated markup as a list
            // of strings.
            html.TableFin();
            return html.GenerationBody();
        }
        /// <summary>
        /// Only an exact empty string suppresses the row. Any other value, already encoded by the
        /// caller, is appended to the cell as is.
        /// </summary>
        private void LigneTableClient(MiniHtmlWriter html, Infoclient Titre, string donnee)
        {
            if (donnee != "")
            {
                html.Tr();
                html.Th("th_" + Titre);
                // The event rows take their labels from the user's behaviour parameters, styled
                // and encoded, instead of the enum description.
                if (Titre == Infoclient.date1)
                {
                    html.AddBody(WebUtility.HtmlEncode(FormatString.Style(CurrentUser.Params.Comportement.EvtClient1)));
                }
                else if (Titre == Infoclient.date2)
                {
                    html.AddBody(WebUtility.HtmlEncode(FormatString.Style(CurrentUser.Params.Comportement.EvtClient2)));
                }
                else
                {
                    html.AddBody(EnumDescription.ReturnDescription(Titre));
                }
                html.ThFin();

                html.Td(Titre.ToString());
                html.AddBody(donnee);
                html.TdFin();
                html.TrFin();
            }
        }
        /// <summary>
        /// Zero suppresses the row, while negative values are written as they are. Used for the age
        /// and the three criteria.
        /// </summary>
        private void LigneTableClient(MiniHtmlWriter html, Infoclient Titre, int donnee)
        {
            if (donnee != 0)
            {
                html.Tr();
                html.Th("th_" + Titre);
                html.AddBody(EnumDescription.ReturnDescription(Titre));
                html.ThFin();
                html.Td(Titre.ToString());
                html.AddBody(donnee.ToString());
                html.TdFin();
                html.TrFin();
            }
        }

        /// <summary>
        /// Each member's Description supplies its header text, and its name becomes the data cell
        /// id and, with "th_", the header id, so renaming a member changes the generated HTML ids.
        /// </summary>
        enum Infoclient
        {
            [Description("Identifiant")]
            identifiant,
            [Description("Adresse")]
            adresse,
            [Description("Téléphone domicile")]
            teld,
            [Description("Téléphone portable")]
            telp,
            [Description("Téléphone bureau")]
            telb,
            [Description("Télécopie")]
            fax,
            [Description("Adresse électronique")]
            mail,
            [Description("Né(e)")]
            date0,
            [Description("Événement 1")]
            date1,
            [Description("Événement 2")]
            date2,
            [Description("Sexe")]
            sexe,
            [Description("Critère 1")]
            crit1,
            [Description("Critère 2")]
            crit2,
            [Description("Critère 3")]
            crit3,
            [Description("Date de création")]
            datecreate,
            [Description("Mémo")]
            memo,
            [Description("Age")]
            age,

        }


    }

}
