/*
 * Builds the HTML table listing the vouchers and prepaid cards attached to a sale being created,
 * plus the CSS widths for its columns. Generation writes a header row, then one row per voucher
 * from LBons and one per prepaid card from LCPCarte. Each row has a type cell, a code area two
 * columns wide, a value cell and a validity cell. Links use "code:" and "rpp:" pseudo-URLs
 * carrying the code. Dates earlier than the sale date switch to a red class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ralrifen_Ventes;
using TemplateRecord;
using TemplateObjet;
using TemplateObjet.API;
using System.Drawing;
using System.Web;
using Parametre;
using System.Globalization;
using LoadResources;

namespace Ventes.HtmlFormat
{
    internal class HTMLBons
    {
        #region

        /// <summary>
        /// Member names feed column classes, some with a "tr_" prefix for header cells. Description
        /// attributes supply the header texts.
        /// </summary>
        private enum eBon
        {
            bTitre,
            [Description("Date de validité")]
            bDateValide,
            [Description("Type")]
            bType,
            [Description("Valeur")]
            bMontant,
            [Description("Date de création")]
            bDateEmis,
            [Description("Codes Barres")]
            bCode,
            [Description("Codes Barres")]
            bCode2,

        }

        #endregion

        /// <summary>
        /// Adds fixed width rules for each column. These must be added for the header and cell
        /// widths to take effect.
        /// </summary>
        public void AddCSS(List<string> CSS)
        {
            CSS.Add(".btitre {text-align: center;}");
            CSS.Add(".tr_btype {width: 35%;}");
            CSS.Add(".tr_bcode {width: 40%;}");
            CSS.Add(".tr_bmontant {width: 15%;}");
            CSS.Add(".tr_bdatevalide {width: 10%;}");
            CSS.Add(".btype {width: 35%;}");
            CSS.Add(".bcode {width: 40%;}");
            // A bcode2 cell is half of the 40% bcode column, so a rechargeable card's two links
            // together fill the span of the code header.
            CSS.Add(".bcode2 {width: 20%;}");
            CSS.Add(".bmontant {width: 15%;text-align: right;}");
            CSS.Add(".bdatevalide {width: 10%;}");
            CSS.Add(string.Format(".bdatevalidered {{width: 10%; color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(Color.Red)));
        }

        /// <summary>
        /// Returns an empty list when there is no debit or it is not in creation mode. When either
        /// list is null, it returns the output of an untouched writer.
        /// </summary>
        public List<string> Generation(MetierDebit MetierDebit)
        {
           
            if(MetierDebit == null || !MetierDebit.IsCreation()) 
                return new List<string>();
            
            MetierJourneeVente MetierVente = MetierDebit.MetierJourneeVente;

            MiniHtmlWriter MiniHtml = new MiniHtmlWriter();
           
            NumberFormatInfo MyFormatNumber = MetierVente.GetNumberFormatInfo();
            if(MetierDebit.LBons == null || MetierDebit.LCPCarte == null)
                return MiniHtml.GenerationBody();


            // The table is written if either list has entries; with both empty, the untouched
            // writer's body is returned.
            if ((MetierDebit.LBons.Count > 0) || (MetierDebit.LCPCarte.Count > 0))
            {
                    MiniHtml.Table();
                    MiniHtml.Tr();
                    MiniHtml.ThClass("tr_"+eBon.bType.ToString());
                    MiniHtml.AddBody(LoadPack.Translate("Bons ou cartes"));
                    MiniHtml.ThFin();
                    // The code header spans two columns so rechargeable cards can split it into
                    // pay and recharge cells, while other rows use one cell with colspan 2.
                    MiniHtml.ThClass("tr_"+ eBon.bCode.ToString(), 2);
                    MiniHtml.AddBody(EnumDescription.ReturnDescription(eBon.bCode));
                    MiniHtml.ThFin();
                    MiniHtml.ThClass("tr_"+eBon.bMontant.ToString());
                    MiniHtml.AddBody(EnumDescription.ReturnDescription(eBon.bMontant));
                    MiniHtml.ThFin();
                    MiniHtml.ThClass("tr_"+eBon.bDateValide.ToString());
                    MiniHtml.AddBody(EnumDescription.ReturnDescription(eBon.bDateValide));
                    MiniHtml.ThFin();
                    MiniHtml.TrFin();
                        
                    
                    
                    foreach (MetierDebit.OBon reg in MetierDebit.LBons)
                    {
                        MiniHtml.Tr();
                        MiniHtml.TdClass(eBon.bType.ToString());
                        MiniHtml.AddBody(EnumDescription.ReturnDescription(reg.TypeBon));
                        MiniHtml.TdFin();
                        MiniHtml.TdClass(eBon.bCode.ToString(), 2);
                        MiniHtml.AddBody(string.Format("<a href=\"code:{0}\" id=\"codebarre\">", reg.Code));
                        MiniHtml.AddBody(FormatString.FormatageCodeBarre(reg.Code));
                        MiniHtml.AddBody("</a>");
                        MiniHtml.TdFin();
                        MiniHtml.TdClass(eBon.bMontant.ToString());
                        // A voucher with a percentage shows it with the p format, so 0.1 shows as
                        // 10 percent. Otherwise its amount is shown in the sale's currency format.
                        if (reg.P100.HasValue)
                        {
                            MiniHtml.AddBody(string.Format(MyFormatNumber, "{0:p}", reg.P100));
                        }
                        else
                        {
                            MiniHtml.AddBody(string.Format(MyFormatNumber, "{0:c}", reg.Montant));
                        }
                        MiniHtml.TdFin();
                        // DateTime.MaxValue marks a voucher with no expiry, which gets an empty
                        // validity cell.
                        if (reg.Date_Validite != DateTime.MaxValue)
                        {
                            // Appending "red" to the class name selects the red variant from
                            // AddCSS when the date is strictly before the sale date.
                            MiniHtml.TdClass(eBon.bDateValide + ((reg.Date_Validite < MetierVente.GetEntVteDateVte()) ? "red" : ""));
                            MiniHtml.AddBody(string.Format("{0:d}", reg.Date_Validite));
                            MiniHtml.TdFin();
                        }
                        else
                        {
                             MiniHtml.TdClass(eBon.bDateValide.ToString());
                            MiniHtml.AddBody("");
                            MiniHtml.TdFin();
                        }
                        MiniHtml.TrFin();
                    }

                    foreach (MetierCPCarte reg in MetierDebit.LCPCarte)
                    {
                        MiniHtml.Tr();
                        MiniHtml.TdClass(eBon.bType.ToString());
                        MiniHtml.AddBody(LoadPack.Translate("Carte prépayée") + "<br/>" + FormatString.FormatageCodeBarre(reg.GetCodeCode()));
                        MiniHtml.TdFin();
                        // Rechargeable cards get two half-width links, pay (code:) and recharge
                        // (rpp:). Others get a single pay link spanning both code columns.
                        if (reg.MetierCPParam.OptionCP.Rechargeable)
                        {
                            MiniHtml.TdClass(eBon.bCode2.ToString());
                            MiniHtml.AddBody(string.Format("<a href=\"code:{0}\" id=\"codebarre\">", reg.GetCodeCode()));
                            MiniHtml.AddBody(LoadPack.Translate("Payer avec cette carte (CPP)"));
                            MiniHtml.AddBody("</a>");
                            MiniHtml.TdFin();
                            
                            MiniHtml.TdClass(eBon.bCode2.ToString());
                            MiniHtml.AddBody(string.Format("<a href=\"rpp:{0}\" id=\"codebarre\">", reg.GetCodeCode()));
                            MiniHtml.AddBody(LoadPack.Translate("Recharger cette carte (RPP)"));
                            MiniHtml.AddBody("</a>");
                            MiniHtml.TdFin();
                        }
                        else
                        {
                            MiniHtml.TdClass(eBon.bCode.ToString(),2);
                            MiniHtml.AddBody(string.Format("<a href=\"code:{0}\" id=\"codebarre\">", reg.GetCodeCode()));
                            MiniHtml.AddBody(LoadPack.Translate("Payer avec cette carte (CPP)"));
                            MiniHtml.AddBody("</a>");
                            MiniHtml.TdFin();
                        }
                        MiniHtml.TdClass(eBon.bMontant.ToString());
                        MiniHtml.AddBody(string.Format(MyFormatNumber, "{0:c}", reg.GetCPCarteValeur())); 
                        // The card's ceiling is appended as "/ max" only when the max-value flag
                        // is set, the maximum is non-zero and the card is rechargeable.
                        if(reg.MetierCPParam.OptionCP.ValeurMax 
                        && reg.MetierCPParam.OptionCP.MaxValue != Decimal.Zero
                        && reg.MetierCPParam.OptionCP.Rechargeable)
                            MiniHtml.AddBody(string.Format(MyFormatNumber, "</br>/ {0:c}", reg.MetierCPParam.OptionCP.MaxValue));
                        MiniHtml.TdFin();
                        // With an end date the range start to end is shown, red once expired.
                        // Without one, only the start date is shown.
                        if (reg.GetCPCarteDateValidite().HasValue)
                        {
                            MiniHtml.TdClass(eBon.bDateValide + ((reg.GetCPCarteDateValidite() < MetierVente.GetEntVteDateVte()) ? "red" : ""));
                            MiniHtml.AddBody(string.Format("du {0:d} au {1:d}", reg.GetCPCarteDateDepart(), reg.GetCPCarteDateValidite()));
                            MiniHtml.TdFin();
                        }
                        else
                        {
                             MiniHtml.TdClass(eBon.bDateValide.ToString());
                            MiniHtml.AddBody(string.Format("à partir du {0:d}", reg.GetCPCarteDateDepart()));
                            MiniHtml.TdFin();
                        }
                        MiniHtml.TrFin();
                    }

                    MiniHtml.TableFin();
             }
            return MiniHtml.GenerationBody();
        }
    }
}
