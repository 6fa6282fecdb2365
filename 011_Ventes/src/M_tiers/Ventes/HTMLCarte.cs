/*
 * Builds an HTML summary table of the customer card attached to a sale, for display next to the
 * sale. AddCSS appends the style rules for this table to a list supplied by the caller. Generation
 * opens a MiniHtmlWriter table and adds one row per card fact. These facts are the card status and
 * code, expiry and wrong-store warnings, the applied discount, points and gifts for loyalty cards,
 * visit counts and totals, and the creation date. It returns the writer's body lines. The eCarte
 * enum supplies each element id through ToString and each header label through its Description
 * attribute, read by EnumDescription.ReturnDescription.
 */
using System.Collections.Generic;

using LoadResources;
using RepCommon;

using TemplateObjet.API;

using ralrifen_Ventes;
using TemplateObjet;
using torbeZo;

namespace Ventes.HtmlFormat
{
    internal class HTMLCarte
    {
        /// <summary>
        /// Each member gives a cell id (its name) and, when present, a header label (its
        /// Description). Invalide and Perime have no Description because they are used only as ids
        /// of warning cells, whose text comes from LoadPack.Translate. The Total_* members reuse
        /// the labels of N_Article, N_Passage and Vente because they appear in the same rows.
        /// </summary>
        private enum eCarte
        {
            [System.ComponentModel.Description("Carte de fidélisation")]
            Carte,
            [System.ComponentModel.Description("Nombre d'articles")]
            N_Article,
            [System.ComponentModel.Description("Nombre de passages")]
            N_Passage,
            [System.ComponentModel.Description("Ventes totales")]
            Vente,
            [System.ComponentModel.Description("Nombre d'articles")]
            Total_Article,
            [System.ComponentModel.Description("Ventes totales")]
            Total_Vente,
            [System.ComponentModel.Description("Nombre de passages")]
            Total_Passage,
            [System.ComponentModel.Description("Date de validité")]
            DateValide,
            [System.ComponentModel.Description("Date de création")]
            DateEmit,
            [System.ComponentModel.Description("Date du dernier passage")]
            DateDernier,
            [System.ComponentModel.Description("Nombre de points")]
            Point,
            [System.ComponentModel.Description("Pourcentage de remise")]
            P100Rem,
            [System.ComponentModel.Description("Montant en cadeaux")]
            MontantCadeaux,
            Invalide,
            Perime,
            [System.ComponentModel.Description("Remise accordée")]
            Remise,
            [System.ComponentModel.Description("Montant des bons de remise accordé")]
            BonCadeaux,
            [System.ComponentModel.Description("Articles en cadeaux accordés")]
            Cadeaux,
            [System.ComponentModel.Description("Message")]
            Message,
            [System.ComponentModel.Description("Points cadeaux")]
            PointCadeaux,
            [System.ComponentModel.Description("Status de la carte")]
            status
        }

        /// <summary>
        /// Ajout des CSS des Carte
        /// </summary>
        public void AddCSS(List<string> CSS)
        {
            // Numeric cells (counts, amounts, points, percentages) are right-aligned.
            CSS.Add("#n_article {text-align: right;}");
            CSS.Add("#n_passage {text-align: right;}");
            CSS.Add("#vente {text-align: right;}");
            CSS.Add("#total_article {text-align: right;}");
            CSS.Add("#total_passage {text-align: right;}");
            CSS.Add("#total_vente {text-align: right;}");
            CSS.Add("#point {text-align: right;}");
            CSS.Add("#p100rem {text-align: right;}");
            CSS.Add("#montantcadeaux {text-align: right;}");
            // Widths for the "Cumule" and "Total" column headers that Generation writes for
            // Affiliee cards.
            CSS.Add("#th_Titre1 {width: 30%;}");
            CSS.Add("#th_Titre2 {width: 30%;}");

            // The expired and wrong-store warnings share the same full-width bold white-on-red
            // banner rule.
            CSS.Add("#perime {width: 100%;" + 
                                "background-color: #ff0000;" +
                                "color:White;" +
                                "font-weight: bold;" +
                                "text-align: center;" +
                                "}");

            CSS.Add("#invalide {width: 100%;" +
                                "background-color: #ff0000;" +
                                "color:White;" +
                                "font-weight: bold;" +
                                "text-align: center;" +
                                "}");

            // The doubled braces are string.Format escapes that produce literal CSS braces. The
            // colour is the current user's third alert colour, read each time AddCSS runs and
            // converted by HTML.CouleurToHtml. The same colour is repeated for bonCadeaux, cadeaux
            // and message.
            CSS.Add(string.Format("#remise {{" +
                                "color: {0};" +
                                "}}",
                                HTML.CouleurToHtml(
                                Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));

            CSS.Add(string.Format("#bonCadeaux {{" +
                    "color: {0};" +
                    "}}",
                    HTML.CouleurToHtml(
                    Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));

            CSS.Add(string.Format("#cadeaux {{" +
                    "color: {0};" +
                    "}}",
                    HTML.CouleurToHtml(
                    Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));

            CSS.Add(string.Format("#message {{" +
                    "color: {0};" +
                    "}}",
                    HTML.CouleurToHtml(
                    Parametre.CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
        }

        /// <summary>
        /// Génération du tableau de résumé de carte
        /// </summary>
        public List<string> Generation(MetierDebit MetierDebit)
        {
            // A null debit gives an empty list instead of an exception. Otherwise the card taken
            // from the debit itself is rendered.
            if (MetierDebit == null) return new List<string>();

            return Generation(MetierDebit, MetierDebit.MetierCarteClient);
        }

        /// <summary>
        /// Genere le code html d'une carte client
        /// </summary>
        public List<string> Generation(MetierDebit MetierDebit, MetierCarteClient MetierCarteClient)
        {
            // Only the debit is null-checked here. The card argument must be non-null because it
            // is dereferenced unconditionally from the status row onward.
            if (MetierDebit == null) return new List<string>();

            MetierJourneeVente MetierJourneeVente = MetierDebit.MetierJourneeVente;
            MetierCarteClient MetierCarte = MetierCarteClient;
            
            MiniHtmlWriter Writer = new MiniHtmlWriter();

            // Number format of the sales day, used for every currency, percent and count produced
            // through string.Format below.
            System.Globalization.NumberFormatInfo NumberFormatInfo = MetierJourneeVente.GetNumberFormatInfo();

            // Points total and points used are read once. They are shared by the gift-points row
            // and the Fidelite points row.
            int Point = MetierDebit.GetTotalPoint();
            int PointUse = MetierDebit.GetTotalPointUse();

            // Every Tr, Th and Td below is closed by its matching *Fin call before TableFin, so
            // the output stays well nested.
            Writer.Table();
            
            #region Info Carte

            // Affichage de l'info de l'état de la carte
            if (MetierCarte.Card != null)
            {
                // Status row only when the card carries a Card object; its title is shown wrapped
                // in blink tags.
                Writer.Tr();
                Writer.Th(@"th_" + eCarte.status.ToString());
                Writer.AddBody(EnumDescription.ReturnDescription(eCarte.status));
                Writer.ThFin();
                // Single-value rows pass 2 here, warning rows pass 3, and Affiliee rows write two
                // separate cells. This matches a table of one header column plus two value
                // columns.
                Writer.Td(eCarte.status.ToString(), 2);
                Writer.AddBody("<blink>" + MetierCarte.Card.title + "</blink>");
                Writer.TdFin();
                Writer.TrFin();
            }

            Writer.Tr();
            Writer.Th(@"th_" + eCarte.Carte.ToString());
            Writer.AddBody(EnumDescription.ReturnDescription(eCarte.Carte));
            Writer.ThFin();

            Writer.Td(eCarte.Carte.ToString(), 2);
            // Only the first code is shown, formatted as a barcode. A card with no codes shows the
            // translated "Inconnue".
            List<MetierCarteClient.CodeCarte> Codes = MetierCarte.GetCodes();
            if (Codes.Count > 0)
                Writer.AddBody(FormatString.FormatageCodeBarre(Codes[0].Code));
            else
                Writer.AddBody(LoadPack.Translate("Inconnue"));
            Writer.TdFin();
            Writer.TrFin();


            // Expiry banner when a validity date exists and falls before the sale date. For
            // example, a card valid until the 31st used on the 1st of the next month is flagged,
            // while use on the 31st itself is not.
            if (MetierCarte.GetCarteClientDateValidite() != null && MetierCarte.GetCarteClientDateValidite() < MetierJourneeVente.GetEntVteDateVte())
            {
                Writer.Tr();
                Writer.Td(eCarte.Perime.ToString(), 3);
                Writer.AddBody(@"<blink>" + LoadPack.Translate("Périmé") + @"</blink>");
                Writer.TdFin();
                Writer.TrFin();
            }

            // Wrong-store banner when the card type does not accept the sale's store number.
            if (!MetierCarte.MetierTypeCarteClient.IsMagasin(MetierJourneeVente.GetEntVteNoMagasin()))
            {
                Writer.Tr();
                Writer.Td(eCarte.Invalide.ToString(), 3);
                Writer.AddBody(@"<blink>" + LoadPack.Translate("Invalide dans ce magasin") + @"</blink>");
                Writer.TdFin();
                Writer.TrFin();
            }

            // The "d" pattern prints the short date of the current culture; NumberFormatInfo is
            // not used here.
            if (MetierCarte.GetCarteClientDateValidite() != null)
            {
                Writer.Tr();
                Writer.Th(@"th_" + eCarte.DateValide.ToString());
                Writer.AddBody(EnumDescription.ReturnDescription(eCarte.DateValide));
                Writer.ThFin();

                Writer.Td(eCarte.DateValide.ToString(), 2);
                Writer.AddBody(MetierCarte.GetCarteClientDateValidite().Value.ToString(@"d"));
                Writer.TdFin();
                Writer.TrFin();
            }

            // Looks for the payment line that uses card behaviour. The discount row appears only
            // if one exists and is flagged valid, with its amount Rg formatted as currency through
            // a translated format string.
            MetierDebit.ModReg ModReg = MetierDebit.RechercherRemise(ComportementReglement.Carte);

            if (ModReg != null && ModReg.TagValide)
            {
                Writer.Tr();
                Writer.Th(@"th_" + eCarte.Remise.ToString());
                Writer.AddBody(EnumDescription.ReturnDescription(eCarte.Remise));
                Writer.ThFin();

                Writer.Td(eCarte.Remise.ToString(), 2);
                Writer.AddBody(string.Format (NumberFormatInfo, LoadPack.Translate(@"{0:c}"), ModReg.Rg));
                Writer.TdFin();
                Writer.TrFin();
            }

            // Declared outside the branch below because they are assigned only for Fidelite and
            // Affiliee cards.
            decimal MontantBonCadeaux;
            decimal P100BonCadeaux;
            int NbCadeaux;
            #region Si affiliée
           
            // The points and gift block applies only to Fidelite and Affiliee cards; Remise and
            // other types skip it entirely.
            if (MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Fidelite
                || MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Affiliee)
            {
                MontantBonCadeaux = MetierDebit.GetTotalMontanBonCadeaux();
                P100BonCadeaux = MetierDebit.GetTotalP100BonCadeaux();
                NbCadeaux = MetierDebit.GetTotalArticleCadeaux();

                // Fidelite cards always show the gift-points row. Affiliee cards show it only when
                // their fidelity option has Cadeau set. That option must be a TDeclancheur, or the
                // cast throws InvalidCastException.
                switch (MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte)
                {
                    case TypeCarte.Affiliee:
                        if (((TDeclancheur)MetierCarte.MetierTypeCarteClient.GetOptionFidelite()).Cadeau)
                        {

                            
                            Writer.Tr();
                            Writer.Th(@"th_" + eCarte.PointCadeaux.ToString());
                            Writer.AddBody(EnumDescription.ReturnDescription(eCarte.PointCadeaux));
                            Writer.ThFin();

                            Writer.Td(eCarte.PointCadeaux.ToString(), 2);
                            // When points have been used, the row shows "used/total", for example
                            // 50 and 120 give "50/120". Otherwise it shows the total alone, "120".
                            if (PointUse != 0)
                                Writer.AddBody(string.Format(NumberFormatInfo,
                                                            LoadPack.Translate(@"{0}/{1}"),
                                                            PointUse,
                                                            Point));
                            else
                                Writer.AddBody(string.Format(NumberFormatInfo,
                                                            LoadPack.Translate(@"{0}"),
                                                            Point));

                            Writer.TdFin();
                            Writer.TrFin();
                        }
                        break;
                    // Same gift-points row as the Affiliee case, without the Cadeau condition.
                    case TypeCarte.Fidelite: 
                        Writer.Tr();
                        Writer.Th(@"th_" + eCarte.PointCadeaux.ToString());
                        Writer.AddBody(EnumDescription.ReturnDescription(eCarte.PointCadeaux));
                        Writer.ThFin();

                        Writer.Td(eCarte.PointCadeaux.ToString(), 2);
                        if (PointUse != 0)
                            Writer.AddBody(string.Format(NumberFormatInfo,
                                                        LoadPack.Translate(@"{0}/{1}"),
                                                        PointUse,
                                                        Point));
                        else
                            Writer.AddBody(string.Format(NumberFormatInfo,
                                                        LoadPack.Translate(@"{0}"),
                                                        Point));
                        Writer.TdFin();
                        Writer.TrFin();
                        break;
                }

                // Amount of gift vouchers granted on this sale, printed as currency; the row is
                // omitted when zero.
                if (MontantBonCadeaux != 0)
                {
                    Writer.Tr();
                    Writer.Th(@"th_" + eCarte.BonCadeaux.ToString());
                    Writer.AddBody(EnumDescription.ReturnDescription(eCarte.BonCadeaux));
                    Writer.ThFin();
                    Writer.Td(eCarte.BonCadeaux.ToString(), 2);
                    Writer.AddBody(string.Format(NumberFormatInfo,
                                                LoadPack.Translate(@"{0:c}"),
                                                MontantBonCadeaux));
                    Writer.TdFin();
                    Writer.TrFin();
                }

                // Percentage vouchers reuse the BonCadeaux id and label, so both voucher rows can
                // appear with the same header. The {0:p} format multiplies by 100, so a value of
                // 0.1 prints as about 10 %.
                if (P100BonCadeaux != 0)
                {
                    Writer.Tr();
                    Writer.Th(@"th_" + eCarte.BonCadeaux.ToString());
                    Writer.AddBody(EnumDescription.ReturnDescription(eCarte.BonCadeaux));
                    Writer.ThFin();
                    Writer.Td(eCarte.BonCadeaux.ToString(), 2);
                    Writer.AddBody(string.Format(NumberFormatInfo,
                                                LoadPack.Translate(@"{0:p}"),
                                                P100BonCadeaux));
                    
                    Writer.TdFin();
                    Writer.TrFin();
                }

                // Number of gift articles granted on this sale; the row is omitted when zero.
                if (NbCadeaux != 0)
                {
                    Writer.Tr();
                    Writer.Th(@"th_" + eCarte.Cadeaux.ToString());
                    Writer.AddBody(EnumDescription.ReturnDescription(eCarte.Cadeaux));
                    Writer.ThFin();
                    Writer.Td(eCarte.Cadeaux.ToString(), 2);
                    Writer.AddBody(string.Format(NumberFormatInfo,
                                            LoadPack.Translate(@"{0}"), 
                                            NbCadeaux));
                    Writer.TdFin();
                    Writer.TrFin();
                }

                // The row shows only the translated word "Activé", not the label text. A null
                // label also differs from "" and still produces the row.
                if (MetierDebit.GetLigVteLibelle() != "")
                {
                    Writer.Tr();
                    Writer.Th(@"th_" + eCarte.Message.ToString());
                    Writer.AddBody(EnumDescription.ReturnDescription(eCarte.Message));
                    Writer.ThFin();
                    Writer.Td(eCarte.Message.ToString(), 2);
                    Writer.AddBody(LoadPack.Translate(@"Activé"));
                    Writer.TdFin();
                    Writer.TrFin();
                }
            }
            #endregion

            #endregion

            #region Info Passage

            // Last visit date, only when one is recorded.
            if (MetierCarte.GetCarteClientDatePassage() != null)
            {
                Writer.Tr();
                Writer.Th(@"th_" + eCarte.DateDernier.ToString());
                Writer.AddBody(EnumDescription.ReturnDescription(eCarte.DateDernier));
                Writer.ThFin();

                Writer.Td(eCarte.DateDernier.ToString(), 2);
                Writer.AddBody(MetierCarte.GetCarteClientDatePassage().Value.ToString(@"d"));
                Writer.TdFin();
                Writer.TrFin();
            }

            // Type-specific row. Fidelite shows the raw points total, Remise shows the card's
            // discount rate, and Affiliee writes the header row for the two-column layout used
            // below.
            switch (MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte)
            {
                case TypeCarte.Fidelite:
                    Writer.Tr();
                    Writer.Th(@"th_" + eCarte.Point.ToString());
                    Writer.AddBody(EnumDescription.ReturnDescription(eCarte.Point));
                    Writer.ThFin();

                    Writer.Td(eCarte.Point.ToString(), 2);
                    Writer.AddBody(Point.ToString());
                    Writer.TdFin();
                    Writer.TrFin();

                    break;
                case TypeCarte.Remise:
                    Writer.Tr();
                    Writer.Th(@"th_" + eCarte.P100Rem.ToString());
                    Writer.AddBody(EnumDescription.ReturnDescription(eCarte.P100Rem));
                    Writer.ThFin();

                    Writer.Td(eCarte.P100Rem.ToString(), 2);
                    // The P format multiplies by 100, so the stored rate is divided by 100 first
                    // to print as the same percentage.
                    Writer.AddBody((MetierCarte.GetCarteClientPRemise() / 100).ToString(@"P"));
                    Writer.TdFin();
                    Writer.TrFin();
                    break;
                case TypeCarte.Affiliee:
                    Writer.Tr();
                    // The empty first header sits above the row labels, so "Cumule" and "Total"
                    // line up over the two value cells written for Affiliee cards.
                    Writer.Th("th_Titre0");
                    Writer.AddBody("");
                    Writer.ThFin();

                    Writer.Th("th_Titre1");
                    Writer.AddBody(LoadPack.Translate("Cumule"));
                    Writer.ThFin();
                    
                    Writer.Th("th_Titre2");
                    Writer.AddBody(LoadPack.Translate("Total"));
                    Writer.ThFin();
                    Writer.TrFin();

                    break;
            }

            // Affiliee cards get two cells, the accumulated count (N_Article) and the total
            // (Total_Article). Other types get one cell spanning both columns with only the total,
            // under the Total_Article id. The passages and sales rows follow the same pattern.
            Writer.Tr();
            Writer.Th(@"th_" + eCarte.N_Article.ToString());
            Writer.AddBody(EnumDescription.ReturnDescription(eCarte.N_Article));
            Writer.ThFin();

            if (MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Affiliee)
            {
                Writer.Td(eCarte.N_Article.ToString());
                Writer.AddBody(MetierCarte.GetCarteClientNArticle().ToString());
                Writer.TdFin();

                Writer.Td(eCarte.Total_Article.ToString());
            }
            else
                Writer.Td(eCarte.Total_Article.ToString(), 2);
            
            Writer.AddBody(MetierCarte.GetCarteClientTotalArticle().ToString());
            Writer.TdFin();
            Writer.TrFin();

            // Visit counts, with the same Affiliee split as the articles row.
            Writer.Tr();
            Writer.Th(@"th_" + eCarte.N_Passage.ToString());
            Writer.AddBody(EnumDescription.ReturnDescription(eCarte.N_Passage));
            Writer.ThFin();

            if (MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Affiliee)
            {
                Writer.Td(eCarte.N_Passage.ToString());
                Writer.AddBody(MetierCarte.GetCarteClientNPassage().ToString());
                Writer.TdFin();

                Writer.Td(eCarte.Total_Passage.ToString());
            }
            else
                Writer.Td(eCarte.Total_Passage.ToString(), 2);
            
            Writer.AddBody(MetierCarte.GetCarteClientTotalPassage().ToString());
            Writer.TdFin();
            Writer.TrFin();

            // Sales amounts use the day's NumberFormatInfo with an untranslated "{0:c}", unlike
            // the translated formats in the gift rows.
            Writer.Tr();
            Writer.Th(@"th_" + eCarte.Vente.ToString());
            Writer.AddBody(EnumDescription.ReturnDescription(eCarte.Vente));
            Writer.ThFin();

            if (MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Affiliee)
            {
                Writer.Td(eCarte.Vente.ToString());
                Writer.AddBody(string.Format(NumberFormatInfo, "{0:c}", MetierCarte.GetCarteClientVente()));
                Writer.TdFin();

                Writer.Td(eCarte.Total_Vente.ToString());
            }
            else
                Writer.Td(eCarte.Total_Vente.ToString(), 2);

            Writer.AddBody(string.Format(NumberFormatInfo, "{0:c}", MetierCarte.GetCarteClientTotalVente()));
            
            Writer.TdFin();
            Writer.TrFin();

            // Gift amount accumulated on the card, shown only for Affiliee cards.
            if (MetierCarte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Affiliee)
            {

                Writer.Tr();
                Writer.Th(@"th_" + eCarte.MontantCadeaux.ToString());
                Writer.AddBody(EnumDescription.ReturnDescription(eCarte.MontantCadeaux));
                Writer.ThFin();

                Writer.Td(eCarte.MontantCadeaux.ToString(), 2);
                Writer.AddBody(string.Format(NumberFormatInfo, "{0:c}", MetierCarte.GetCarteClientMontantCadeaux()));
                Writer.TdFin();
                Writer.TrFin();
            }

            // The creation date row is written for every card, unlike the validity and last-visit
            // rows, which depend on a date being present.
            Writer.Tr();
            Writer.Th(@"th_" + eCarte.DateEmit.ToString());
            Writer.AddBody(EnumDescription.ReturnDescription(eCarte.DateEmit));
            Writer.ThFin();

            Writer.Td(eCarte.DateEmit.ToString(), 2);
            Writer.AddBody(MetierCarte.GetCarteClientDateEmit().ToString(@"d"));
            Writer.TdFin();
            Writer.TrFin();

            #endregion

            // Closes the table before collecting the writer's output; GenerationBody returns the
            // accumulated lines.
            Writer.TableFin();

            return Writer.GenerationBody();
        }
    }
}
