/*
 * Builds the hourly revenue and footfall-index charts of a Windows Forms window for the till range
 * chosen in the selector strip at the top. When the strip raises its command event, _Lecture picks
 * a query set for the selected tab. The first tab gets revenue, customer count and door passages
 * per hour. The other two get brut and net receipt counts, passages and their ratios, per hour or
 * per weekday. Each query set is built once from the current-period sales header list and once
 * from the prior-year one, run inside SGBDM.Action, merged into per-key records and turned into
 * series, with zero points padding gaps between keys. Both periods are drawn on the same
 * Statistique control of the tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using GraphStat;
using LoadResources;
using LienSGBDM;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using VegaControl;
using VegaControl.Templates;
using VReport.Graphs;
using VReport.Graphs.TypeDonnees;
using Parametre;

namespace Ventes.Statistiques
{
    /// <summary>
    /// Form with a selector strip, a close button and three tabs, each tab owning one Statistique
    /// graph; the selected tab index decides which queries run and which graph is redrawn.
    /// </summary>
    public class AnalyseCaTrancheHoraire : VForm
    {
        private IContainer components;
        /// <summary>
        /// Supplies the text inserted verbatim into every IN(...) clause, through Commande() for
        /// the chosen period and CommandeN_1() for the prior-year comparison, and raises
        /// EvActionCommande to request a refresh.
        /// </summary>
        private BlockDePassage blockDePassage1;
        private VButtonTemplate vClose;
        private VTabControl vTabControl1;
        private VTabPage vTabPage1;
        private VTabPage vTabPage2;
        private VTabPage vTabPage3;
        /// <summary>
        /// One graph per tab, in tab order: statistique1 for hourly revenue, statistique2 for
        /// hourly indices, statistique3 for weekday indices.
        /// </summary>
        private Statistique statistique1;
        private Statistique statistique2;
        private Statistique statistique3;

        /// <summary>
        /// Only builds the controls; without a ParameCaisse the strip keeps the null value set in
        /// InitializeComponent.
        /// </summary>
        public AnalyseCaTrancheHoraire()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Order matters here: the reduced till range is given to the strip before its first
        /// Lecture, and AnneeN_1 is switched on only after that read.
        /// </summary>
        public AnalyseCaTrancheHoraire(ParameCaisse ParameCaisse)
            : this()
        {
            // On enlève le numéro de magasin pour la recherche
            ParameCaisse.CaisseDeb %= 100;
            ParameCaisse.CaisseFin %= 100;
            this.blockDePassage1.ParameCaisse = ParameCaisse;
            this.blockDePassage1.Lecture();
            this.blockDePassage1.AnneeN_1 = true;
        }

        private void vClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Each command from the strip redraws whichever tab is selected at that moment.
        /// </summary>
        private void blockDePassage1_EvActionCommande(object sender, CommandeEventArgs e)
        {
            _Lecture(e.Commande);
        }

        /// <summary>
        /// Tab index 0 draws revenue per hour. Indices 1 and 2 share one path that draws receipt
        /// counts and passage indices, per hour or per weekday. Any other index draws nothing. In
        /// both paths the SQL text is built before SGBDM.Action is called. The first callback runs
        /// the queries on the context c, and the second builds series from the lists the first one
        /// filled, so it relies on running after it.
        /// </summary>
        private void _Lecture(string Commande)
        {
            switch (this.vTabControl1.SelectedIndex)
            {
                case 0: // ca/heure
                    List<CAHeure> listeheure = null;
                    // Current-period queries: revenue and customers per hour, then door passages
                    // per hour, both restricted to the strip's sales header list.
                    StringBuilder recherche = RechercheCA(this.blockDePassage1.Commande());
                    StringBuilder recherche2 = RecherchePassage(this.blockDePassage1.Commande());

                    List<CAHeure> listeheureN_1 = null;
                    // Same pair for the prior-year list; the series labels state that the
                    // comparison matches weekdays, a Saturday with a Saturday.
                    StringBuilder rechercheN_1 = RechercheCA(this.blockDePassage1.CommandeN_1());
                    StringBuilder recherche2N_1 = RecherchePassage(this.blockDePassage1.CommandeN_1());

                    SGBDM.Action(this.FindForm(),
                    (c) =>
                    {
                        listeheure = this.RechecheCA(c,
                            recherche,
                            recherche2);
                        listeheureN_1 = this.RechecheCA(c,
                            rechercheN_1,
                            recherche2N_1);
                    },
                    (t) =>
                    {
                        String DecimalDigit = "0.00";
                        // RechecheCA seeds hours 8 to 21, so both lists hold at least fourteen
                        // entries and this branch runs on every refresh. The currency symbol is
                        // the first non-empty one found, looking at the current period first.
                        if (listeheure.Count > 0 || listeheureN_1.Count > 0)
                        {
                            string Symbole = String.Empty;
                            foreach (CAHeure chaque in listeheure)
                            {
                                if (chaque.Symbole != String.Empty)
                                {
                                    Symbole = chaque.Symbole;
                                    break;
                                }
                            }
                            // On regarde s'il y a un symbole dans l'année N-1
                            if (Symbole == String.Empty)
                            {
                                foreach (CAHeure chaque in listeheureN_1)
                                {
                                    if (chaque.Symbole != String.Empty)
                                    {
                                        Symbole = chaque.Symbole;
                                        break;
                                    }
                                }
                            }
                            // The current culture's format is cloned so the changes stay local: no
                            // group separator, and the decimal count configured for the user.
                            System.Globalization.NumberFormatInfo newFormatInfo = (System.Globalization.NumberFormatInfo)System.Globalization.NumberFormatInfo.CurrentInfo.Clone();
                            newFormatInfo.CurrencySymbol = Symbole;
                            newFormatInfo.CurrencyGroupSeparator = "";
                            newFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
                            // Formats zero as currency and swaps commas for dots to obtain the
                            // series format string. For instance, if the culture renders zero as
                            // 0,00 € with two decimals, the format becomes 0.00 €.
                            DecimalDigit = String.Format(newFormatInfo, "{0:c}", 0m).Replace(',', '.');
                        }
                        // Customer and passage counts use the 0.## format, so 12 shows as 12 and
                        // 2.5 as 2.5; both passage series are filled but start hidden.
                        Serie Serie1 = new Serie(LoadPack.Translate("C.A"), DecimalDigit, TypeGraphSerie.GS_Bar);
                        Serie Serie2 = new Serie(LoadPack.Translate("Client\nNombre de débits sans les mouvements de caisse et les débits en attente"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie Serie3 = new Serie(LoadPack.Translate("Passage\nNombre d'entrées dans le magasin"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie3.Visible = false;
                        Serie Serie1N_1 = new Serie(LoadPack.Translate("C.A Année-1\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), DecimalDigit, TypeGraphSerie.GS_Bar);
                        Serie Serie2N_1 = new Serie(LoadPack.Translate("Client Année-1\nNombre de débits sans les mouvements de caisse et les débits en attente\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie Serie3N_1 = new Serie(LoadPack.Translate("Passage Année-1\nNombre d'entrées dans le magasin\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie3N_1.Visible = false;
                        // Each period goes through CalculListe separately, so a gap padded in one
                        // list is not padded in the other.
                        this.CalculListe(listeheure, Serie1, Serie2, Serie3);
                        this.CalculListe(listeheureN_1, Serie1N_1, Serie2N_1, Serie3N_1);
                        // BeginGraph and EndGraph bracket the rebuild, and the finally makes
                        // EndGraph run even when a Clear or Add throws. Customer counts are added
                        // under the Passage key next to the passage series, and revenue alone goes
                        // under C.A.
                        this.statistique1.BeginGraph();
                        try
                        {
                            this.statistique1.Stat.Clear();
                            this.statistique1.Stat.Add("C.A", Serie1);
                            this.statistique1.Stat.Add("Passage", Serie2);
                            this.statistique1.Stat.Add("Passage", Serie3);

                            // AnneeN_1
                            this.statistique1.Stat.Add("C.A", Serie1N_1);
                            this.statistique1.Stat.Add("Passage", Serie2N_1);
                            this.statistique1.Stat.Add("Passage", Serie3N_1);
                        }
                        finally
                        {
                            this.statistique1.EndGraph();
                        }
                    });
                    break;
                case 1: // Ca Jour indice de passage
                case 2: // Semaine indice de passage
                    List<DonneeIndice> listeIndice = null;
                    // The tab index doubles as the action code read by the query builders: 1
                    // groups by hour of day, 2 by weekday.
                    int action = this.vTabControl1.SelectedIndex;
                    // Three queries per period (brut receipts, net receipts and door passages) all
                    // use the same hour or weekday key as column 0, so RechecheIndice can merge
                    // them by that key.
                    StringBuilder rechercheBrut = RechercheIndice1(this.blockDePassage1.Commande(), action);
                    StringBuilder rechercheNet = RechercheIndice2(this.blockDePassage1.Commande(), action);
                    StringBuilder rechercheIndice = RechercheIndice3(this.blockDePassage1.Commande(), action);


                    List<DonneeIndice> listeIndiceN_1 = null;
                    StringBuilder rechercheBrutN_1 = RechercheIndice1(this.blockDePassage1.CommandeN_1(), action);
                    StringBuilder rechercheNetN_1 = RechercheIndice2(this.blockDePassage1.CommandeN_1(), action);
                    StringBuilder rechercheIndiceN_1 = RechercheIndice3(this.blockDePassage1.CommandeN_1(), action);
                    SGBDM.Action(this.FindForm(),
                    (c) =>
                    {
                        listeIndice = this.RechecheIndice(c,
                            rechercheBrut,
                            rechercheNet,
                            rechercheIndice,
                            action);
                        listeIndiceN_1 = this.RechecheIndice(c,
                            rechercheBrutN_1,
                            rechercheNetN_1,
                            rechercheIndiceN_1,
                            action);
                    },
                    (t) =>
                    {
                        // The counts are bars and the two ratios are lines using the p format,
                        // drawn next to them; as on the first tab, the passage bars start hidden.
                        Serie Serie1 = new Serie(LoadPack.Translate("Brut\nNombre de débits sans les mouvements de caisse et les débits en attente"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie Serie2 = new Serie(LoadPack.Translate("Net\nNombre de débits sans les mouvements de caisse, les débits en attente, les retours et les émissions d'avoir"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie Serie3 = new Serie(LoadPack.Translate("Passage\nNombre d'entrées dans le magasin"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie3.Visible = false;
                        Serie Serie4 = new Serie(LoadPack.Translate("Indice Brut\nBrut / Passage"), "p", TypeGraphSerie.GS_Line, 0m);
                        Serie Serie5 = new Serie(LoadPack.Translate("Indice Net\nNet / Passage"), "p", TypeGraphSerie.GS_Line, 0m);
                        Serie Serie1N_1 = new Serie(LoadPack.Translate("Brut Année-1\nNombre de débits sans les mouvements de caisse et les débits en attente\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie Serie2N_1 = new Serie(LoadPack.Translate("Net Année-1\nNombre de débits sans les mouvements de caisse, les débits en attente, les retours et les émissions d'avoir\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie Serie3N_1 = new Serie(LoadPack.Translate("Passage Année-1\nNombre d'entrées dans le magasin\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), "0.##", TypeGraphSerie.GS_Bar);
                        Serie3N_1.Visible = false;
                        Serie Serie4N_1 = new Serie(LoadPack.Translate("Indice Brut Année-1\nBrut / Passage\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), "p", TypeGraphSerie.GS_Line, 0m);
                        Serie Serie5N_1 = new Serie(LoadPack.Translate("Indice Net Année-1\nNet / Passage\n(La comparaison se fait sur le même jour de la semaine, un samedi avec un samedi ...)"), "p", TypeGraphSerie.GS_Line, 0m);

                        this.CalculIndice(listeIndice,
                            action,
                            Serie1,
                            Serie2,
                            Serie3,
                            Serie4,
                            Serie5);
                        this.CalculIndice(listeIndiceN_1,
                            action,
                            Serie1N_1,
                            Serie2N_1,
                            Serie3N_1,
                            Serie4N_1,
                            Serie5N_1);

                        // Weekday results go to the third tab's graph and hourly ones to the
                        // second, matching the tab whose index chose the queries.
                        Statistique Graph = null;
                        if (action == 2)
                        {
                            Graph = this.statistique3;
                        }
                        else
                        {
                            Graph = this.statistique2;
                        }
                        Graph.BeginGraph();
                        try
                        {
                            Graph.Stat.Clear();
                            Graph.Stat.Add("Passage", Serie1);
                            Graph.Stat.Add("Passage", Serie2);
                            Graph.Stat.Add("Passage", Serie3);
                            Graph.Stat.Add("Indice\n(En pourcentage)", Serie4);
                            Graph.Stat.Add("Indice\n(En pourcentage)", Serie5);

                            // AnneeN_1
                            Graph.Stat.Add("Passage", Serie1N_1);
                            Graph.Stat.Add("Passage", Serie2N_1);
                            Graph.Stat.Add("Passage", Serie3N_1);
                            Graph.Stat.Add("Indice\n(En pourcentage)", Serie4N_1);
                            Graph.Stat.Add("Indice\n(En pourcentage)", Serie5N_1);
                        }
                        finally
                        {
                            Graph.EndGraph();
                        }
                    });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Turns the sorted merged records into five series: brut, net and passage counts, then
        /// brut and net divided by passages. Labels come from the translated "{0} h" pattern for
        /// hours, or from StringSQL.Jour for weekday indices. A record with zero passages gets 0
        /// for both ratios instead of being divided.
        /// </summary>
        private void CalculIndice(List<DonneeIndice> listeIndice,
                int action,
                Serie Serie1,
                Serie Serie2,
                Serie Serie3,
                Serie Serie4,
                Serie Serie5)
        {
            int cpt = 0;
            // -1 means no key has been seen yet, so no padding happens before the first record.
            int HeurePreced = -1;
            string action1 = "";
            if (action == 1)
            {
                action1 = LoadPack.Translate("{0} h");
            }
            foreach (DonneeIndice chaque in listeIndice)
            {
                cpt++;
                // Padding starts only when consecutive keys are more than one apart. Keys 12 then
                // 15 add zero points for 13 and 14 in all five series, so every series keeps the
                // same labels in the same order.
                if (HeurePreced != -1
                    && HeurePreced < chaque.HeureJour - 1)
                {
                    for (int i = HeurePreced + 1; i < chaque.HeureJour; i++)
                    {
                        if (action == 2)
                        {
                            // In weekday mode the label is recomputed for each padded index, and
                            // String.Format then gets that label as its format with the index as
                            // argument.
                            action1 = StringSQL.Jour(i);
                        }
                        Serie1.Add(String.Format(action1, i), 0);
                        Serie2.Add(String.Format(action1, i), 0);
                        Serie3.Add(String.Format(action1, i), 0);
                        Serie4.Add(String.Format(action1, i), 0);
                        Serie5.Add(String.Format(action1, i), 0);
                        cpt++;
                    }
                }
                if (action == 2)
                {
                    action1 = StringSQL.Jour(chaque.HeureJour);
                }
                Serie1.Add(String.Format(action1, chaque.HeureJour),
                    chaque.Brut);
                Serie2.Add(String.Format(action1, chaque.HeureJour),
                    chaque.Net);
                Serie3.Add(String.Format(action1, chaque.HeureJour),
                    chaque.Passage);

                // Example: 30 brut and 24 net over 120 passages give ratios of 0.25 and 0.2.
                if (chaque.Passage != 0)
                {
                    Serie4.Add(String.Format(action1, chaque.HeureJour),
                        (decimal)chaque.Brut / (decimal)chaque.Passage);
                    Serie5.Add(String.Format(action1, chaque.HeureJour),
                        (decimal)chaque.Net / (decimal)chaque.Passage);
                }
                else
                {
                    Serie4.Add(String.Format(action1, chaque.HeureJour), 0);
                    Serie5.Add(String.Format(action1, chaque.HeureJour), 0);
                }
                HeurePreced = chaque.HeureJour;
            }
            // Overall ratios are recomputed from the column totals rather than summed. Hours with
            // 10 brut over 20 passages and 30 over 80 give ratios 0.5 and 0.375, but a total of 40
            // / 100 = 0.4. When total passages are zero, SetTotal is not called.
            decimal total = Serie3.Total();
            if (total != (decimal)0)
            {
                Serie4.SetTotal(Serie1.Total() / total);
                Serie5.SetTotal(Serie2.Total() / total);
            }
        }

        /// <summary>
        /// One merged record per hour of day or weekday index, holding the brut, net and passage
        /// counts returned by three separate queries.
        /// </summary>
        private class DonneeIndice
        {
            public int HeureJour;
            public int Brut;
            public int Net;
            public int Passage;
        }

        // Calcul de l'indice de passage et CA heures en heures ou en semaine
        private List<DonneeIndice> RechecheIndice(
            ContexteFrontEnd c,
            StringBuilder recherche,
            StringBuilder recherche1,
            StringBuilder recherche2,
            int action)
        {
            // Keys are seeded so that hours 8 to 21 (action 1), or weekday indices 0 to 6
            // otherwise, appear even when no rows match.
            Dictionary<int, DonneeIndice> dicInfo = new Dictionary<int, DonneeIndice>();
            if (action == 1)
            {
                // Recherche par Heure
                for (int i = 8; i < 22; i++)
                {
                    DonneeIndice newMois = new DonneeIndice();
                    newMois.HeureJour = i;
                    dicInfo.Add(i, newMois);
                }
            }
            else
            {
                for (int i = 0; i < 7; i++)
                {
                    DonneeIndice newMois = new DonneeIndice();
                    newMois.HeureJour = i;
                    dicInfo.Add(i, newMois);
                }
            }
            // Recherche du Brut
            c.SQLReader(recherche.ToString(),
                (data) =>
                {
                    int Heure = data.DataReader.GetInt32(0);
                    if (!dicInfo.ContainsKey(Heure))
                    {
                        DonneeIndice info = new DonneeIndice();
                        info.HeureJour = Heure;
                        info.Brut = data.DataReader.GetInt32(1);
                        dicInfo.Add(Heure, info);
                    }
                    else
                    {
                        dicInfo[Heure].Brut = data.DataReader.GetInt32(1);
                    }
                });

            // Recherche du Net
            c.SQLReader(recherche1.ToString(),
                (data) =>
                {
                    int Heure = data.DataReader.GetInt32(0);
                    if (!dicInfo.ContainsKey(Heure))
                    {
                        DonneeIndice info = new DonneeIndice();
                        info.HeureJour = Heure;
                        info.Net = data.DataReader.GetInt32(1);
                        dicInfo.Add(Heure, info);
                    }
                    else
                    {
                        dicInfo[Heure].Net = data.DataReader.GetInt32(1);
                    }
                });

            // Recherche du Passage
            c.SQLReader(recherche2.ToString(),
                (data) =>
                {
                    int Heure = data.DataReader.GetInt32(0);
                    if (!dicInfo.ContainsKey(Heure))
                    {
                        DonneeIndice info = new DonneeIndice();
                        info.HeureJour = Heure;
                        info.Passage = data.DataReader.GetInt32(1);
                        dicInfo.Add(Heure, info);
                    }
                    else
                    {
                        dicInfo[Heure].Passage = data.DataReader.GetInt32(1);
                    }
                });
            // Dictionary enumeration order is not relied on: the values are sorted by key so that
            // CalculIndice can find gaps by comparing consecutive keys.
            List<DonneeIndice> listeIndice = new List<DonneeIndice>();
            listeIndice.AddRange(dicInfo.Values);
            listeIndice.Sort((x, y) =>
                {
                    return x.HeureJour.CompareTo(y.HeureJour);
                });
            return listeIndice;
        }

        /// <summary>
        /// Brut count: distinct ligvte rows per hour of the detail time, or per weekday of the sale
        /// date. Only lines are kept whose flag has neither of its two lowest bits set, which are
        /// not cancelled, have no no_ligvteann, and whose typevente has its lowest bit clear.
        /// </summary>
        private StringBuilder RechercheIndice1(string Commande, int action)
        {
            string ChampRech = "";
            switch (action)
            {
                case 1: ChampRech = "date_part('hour', d.heure)";
                    break;
                case 2: ChampRech = "date_part('dow', d.date_vte)";
                    break;
            }
            StringBuilder recherche = new StringBuilder();
            recherche.Append("SELECT ");
            recherche.AppendFormat("{0}, ", ChampRech);
            recherche.Append("COUNT(distinct l.no_ligvte) ");
            recherche.Append("FROM detvte AS d ");
            recherche.Append("LEFT JOIN ligvte AS l ON");
            recherche.Append("(d.no_ligvte = l.no_ligvte) ");
            recherche.AppendFormat("WHERE l.no_entvte IN({0}) ", Commande);
            recherche.Append("AND l.flag & 3 = 0 and l.annulation = false and l.no_ligvteann is null ");
            recherche.AppendFormat("AND (l.typevente & {0}) <> {0} ",
                1);
            // Grouping and ordering reuse the expression of the first column, so result column 0
            // is the key RechecheIndice reads; an action other than 1 or 2 leaves that expression
            // empty.
            recherche.AppendFormat("GROUP BY {0} ORDER BY {0}", ChampRech);
            return recherche;
        }

        /// <summary>
        /// Net count: the brut query's base plus a positive detail quantity and two payment tests
        /// on each line.
        /// </summary>
        private StringBuilder RechercheIndice2(string Commande, int action)
        {
            string ChampRech = "";
            switch (action)
            {
                case 1: ChampRech = "date_part('hour', d.heure)";
                    break;
                case 2: ChampRech = "date_part('dow', d.date_vte)";
                    break;
            }
            StringBuilder recherche = new StringBuilder();
            recherche.Append("SELECT ");
            recherche.AppendFormat("{0}, ", ChampRech);
            recherche.Append("COUNT(distinct l.no_ligvte) ");
            recherche.Append("FROM detvte AS d ");
            recherche.Append("LEFT JOIN ligvte AS l ON");
            recherche.Append("(d.no_ligvte = l.no_ligvte) ");
            recherche.Append("LEFT JOIN modreg AS md ON");
            recherche.Append("(md.no_ligvte = l.no_ligvte) ");
            recherche.AppendFormat("WHERE l.no_entvte IN({0}) ", Commande);
            recherche.Append("AND l.flag & 3 = 0 and l.annulation = false and l.no_ligvteann is null ");
            recherche.Append("AND d.qt_vte > 0 ");
            recherche.AppendFormat("AND (l.typevente & {0}) <> {0}  and l.annulation = false and l.no_ligvteann is null ",
                1);
            // Keeps a line only if at least one non-quarantined modreg row with a non-zero
            // no_ligvte exists for it.
            recherche.Append("AND (SELECT COALESCE(MAX(COALESCE(no_ligvte, 0)), 0) FROM modreg AS mo LEFT JOIN reglement AS r ON(r.no_reglement = mo.no_reglement) WHERE mo.no_ligvte = l.no_ligvte AND mo.quarantaine = 0) <> 0 ");
            // Drops any line that has a non-quarantined payment whose reglement flag, masked by
            // the first constant, equals the second.
            recherche.AppendFormat("AND (SELECT COALESCE(MAX(COALESCE(no_ligvte, 0)), 0) FROM modreg AS mo LEFT JOIN reglement AS r ON(r.no_reglement = mo.no_reglement) WHERE mo.no_ligvte = l.no_ligvte AND r.Flag & {0} = {1} AND mo.quarantaine = 0) = 0 ", 133693442, 3670018);
            recherche.AppendFormat("GROUP BY {0} ORDER BY {0}", ChampRech);
            return recherche;
        }

        /// <summary>
        /// Passage totals from the counter table, keyed by hour of the counter time or by weekday
        /// of its date.
        /// </summary>
        private StringBuilder RechercheIndice3(string Commande, int action)
        {
            string ChampRech = "";
            switch (action)
            {
                case 1: ChampRech = "date_part('hour', l.heure)";
                    break;
                case 2: ChampRech = "date_part('dow', l.date)";
                    break;
            }
            StringBuilder recherche = new StringBuilder();
            recherche.Append("SELECT ");
            recherche.AppendFormat("{0}, ", ChampRech);
            // Negative counts add nothing, so a row with -3 is summed as 0.
            recherche.Append("SUM(CASE WHEN l.passage > 0 THEN l.passage ELSE 0 END) ");
            recherche.Append("FROM (");
            // The join to entvte matches on date and store, so one counter row can meet several
            // sales headers. DISTINCT over the counter row's id, date, time and count collapses
            // those copies before summing.
            recherche.Append("SELECT DISTINCT no_compterpassage, cp.date, cp.heure, cp.passage ");
            recherche.Append("FROM compterpassage AS cp ");
            recherche.Append("LEFT JOIN entvte AS e ON");
            recherche.Append("(cp.date = e.date_vte AND cp.no_magasin = e.no_magasin) ");
            // Quarantined rows and rows with sens 2 are excluded.
            recherche.AppendFormat("WHERE e.no_entvte IN({0}) AND cp.quarantaine = 0  AND cp.sens <> {1}"
                , Commande
                , 2);
            recherche.Append(") AS l ");
            recherche.AppendFormat("GROUP BY {0} ORDER BY {0}", ChampRech);
            return recherche;
        }

        /// <summary>
        /// Fills the revenue, customer and passage series for one period from the hour-sorted list,
        /// labelling each point with "{0} h". Gaps are padded as in CalculIndice: hours 6 then 8
        /// insert a zero point for 7 h in all three series.
        /// </summary>
        private void CalculListe(List<CAHeure> listeheure, Serie Serie1, Serie Serie2, Serie Serie3)
        {
            int cpt = 0;
            int HeurePreced = -1;
            foreach (CAHeure chaque in listeheure)
            {
                cpt++;
                if (HeurePreced != -1
                    && HeurePreced < chaque.Heure - 1)
                {
                    for (int i = HeurePreced + 1; i < chaque.Heure; i++)
                    {
                        Serie1.Add(LoadPack.StringFormat("{0} h", i), 0);
                        Serie2.Add(LoadPack.StringFormat("{0} h", i), 0);
                        Serie3.Add(LoadPack.StringFormat("{0} h", i), 0);
                        cpt++;
                    }
                }
                Serie1.Add(LoadPack.StringFormat("{0} h", chaque.Heure), chaque.CA);
                Serie2.Add(LoadPack.StringFormat("{0} h", chaque.Heure), (decimal)chaque.CptClient);
                Serie3.Add(LoadPack.StringFormat("{0} h", chaque.Heure), (decimal)chaque.Passage);
                HeurePreced = chaque.Heure;
            }
        }

        /// <summary>
        /// Revenue per hour is pvt minus remise summed over detail rows, with 0 when the sum is
        /// null. The query also returns the count of distinct ligvte rows as customer count and the
        /// store's currency symbol. RechecheCA reads the columns by index: 0 amount, 1 count, 2
        /// hour, 3 symbol.
        /// </summary>
        private StringBuilder RechercheCA(string Commande)
        {
            StringBuilder recherche = new StringBuilder();
            recherche.Append("SELECT ");
            recherche.Append("COALESCE(SUM(d.pvt - d.remise), 0), ");
            recherche.Append("COUNT(distinct l.no_ligvte), ");
            recherche.Append("date_part('hour', d.heure), ");
            recherche.Append("mo.symbole ");
            recherche.Append("FROM detvte AS d ");
            recherche.Append("LEFT JOIN ligvte AS l ON");
            recherche.Append("(d.no_ligvte = l.no_ligvte) ");
            recherche.Append("LEFT JOIN entvte AS e ON");
            recherche.Append("(e.no_entvte = l.no_entvte) ");
            recherche.Append("LEFT JOIN magasin AS m ON");
            recherche.Append("(m.no_magasin = e.no_magasin) ");
            recherche.Append("LEFT JOIN monnaies AS mo ON");
            recherche.Append("(mo.no_monnaies = m.no_monnaies) ");
            recherche.AppendFormat("WHERE l.no_entvte IN({0}) ", Commande);
            recherche.Append("AND l.flag & 3 = 0 and l.annulation = false and l.no_ligvteann is null ");
            recherche.AppendFormat("AND (l.typevente & {0}) <> {0} ",
                1);
            // Grouping also by symbol gives one row per hour and symbol when the header list
            // covers stores with different currencies.
            recherche.Append("GROUP BY date_part('hour', d.heure), mo.symbole ORDER BY date_part('hour', d.heure)");
            return recherche;
        }

        /// <summary>
        /// Door passages per hour, with the store's currency symbol carried along. RechecheCA reads
        /// the columns as 0 hour, 1 total, 2 symbol. As in RechercheIndice3, the inner DISTINCT
        /// removes copies produced by the date and store join, and negative counts add nothing.
        /// </summary>
        private StringBuilder RecherchePassage(string Commande)
        {
            StringBuilder recherche = new StringBuilder();
            recherche.Append("SELECT date_part('hour', l.heure), ");
            recherche.Append("SUM(CASE WHEN l.passage > 0 THEN l.passage ELSE 0 END), l.symbole ");
            recherche.Append("FROM ");
            recherche.Append("(SELECT distinct ");
            recherche.Append("cp.no_compterpassage, cp.heure, cp.passage, mo.symbole  ");
            recherche.Append("FROM compterpassage AS cp ");
            recherche.Append("LEFT JOIN entvte AS e ON");
            recherche.Append("(cp.date = e.date_vte AND cp.no_magasin = e.no_magasin) ");
            recherche.Append("LEFT JOIN magasin AS m ON");
            recherche.Append("(m.no_magasin = e.no_magasin) ");
            recherche.Append("LEFT JOIN monnaies AS mo ON");
            recherche.Append("(mo.no_monnaies = m.no_monnaies) ");
            recherche.AppendFormat("WHERE e.no_entvte IN({0}) AND cp.quarantaine = 0 AND cp.sens <> {1}"
                , Commande
                , 2);
            recherche.Append(") AS l ");
            recherche.Append("GROUP BY date_part('hour', l.heure), l.symbole ORDER BY date_part('hour', l.heure) ");
            return recherche;
        }

        /// <summary>
        /// Merged hourly record; Symbole starts empty so the symbol search in _Lecture passes over
        /// hours that got no symbol from a query.
        /// </summary>
        private class CAHeure
        {
            public int Heure;
            public int CptClient;
            public decimal CA;
            public int Passage;
            public string Symbole = "";
        }

        /// <summary>
        /// Seeds the fourteen hours 8 to 21, so hours without sales still appear with zeros. The
        /// revenue reader overwrites amount, count and symbol for its hour, so a later row for the
        /// same hour under another symbol replaces the earlier values. The passage reader sets only
        /// Passage. For an hour not yet present, it also takes the symbol from the passage row. The
        /// result is sorted by hour for CalculListe's gap padding.
        /// </summary>
        private List<CAHeure> RechecheCA(ContexteMetier c, StringBuilder recherche, StringBuilder recherche2)
        {
            Dictionary<int, CAHeure> diclisteheure = new Dictionary<int, CAHeure>();
            for (int i = 8; i < 22; i++)
            {
                CAHeure newMois = new CAHeure();
                newMois.Heure = i;
                diclisteheure.Add(i, newMois);
            }
            //recherche CA
            c.SQLReader(recherche.ToString(),
            (data) =>
            {
                int Heure = System.Convert.ToInt32(data.DataReader.GetString(2));
                if (!diclisteheure.ContainsKey(Heure))
                {
                    CAHeure infoMois = new CAHeure();
                    infoMois.Heure = Heure;
                    diclisteheure.Add(infoMois.Heure, infoMois);
                }
                diclisteheure[Heure].CA = data.DataReader.GetDecimal(0);
                diclisteheure[Heure].CptClient = data.DataReader.GetInt32(1);
                diclisteheure[Heure].Symbole = data.DataReader.GetString(3);
            });

            // Recherche les passages
            c.SQLReader(recherche2.ToString(),
            (data) =>
            {
                int Heure = System.Convert.ToInt32(data.DataReader.GetString(0));
                if (!diclisteheure.ContainsKey(Heure))
                {
                    CAHeure infoMois = new CAHeure();
                    infoMois.CA = 0;
                    infoMois.CptClient = 0;
                    infoMois.Heure = Heure;
                    infoMois.Symbole = data.DataReader.GetString(2);
                    diclisteheure.Add(infoMois.Heure, infoMois);
                }
                diclisteheure[Heure].Passage = data.DataReader.GetInt32(1);
            });
            List<CAHeure> listeheure = new List<CAHeure>();
            listeheure.AddRange(diclisteheure.Values);
            listeheure.Sort((x, y) =>
                {
                    return x.Heure.CompareTo(y.Heure);
                });
            return listeheure;
        }

        /// <summary>
        /// Only the weekday tab puts the strip in week mode; every tab change then calls Lecture on
        /// the strip so that its selection follows the new mode.
        /// </summary>
        private void vTabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.vTabControl1.SelectedIndex == 2)
            {
                this.blockDePassage1.ModeSemaine = true;
            }
            else
            {
                this.blockDePassage1.ModeSemaine = false;
            }
            blockDePassage1.Lecture();
        }

        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base form
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the window: the close button at the bottom right acting as the form's cancel
        /// button, the selector strip across the top, and a tab control with three pages, each
        /// filled by one Statistique graph. The page order gives the indices 0, 1 and 2 that
        /// _Lecture and the tab change handler test.
        /// </summary>
        private void InitializeComponent()
        {
            this.vClose = new VButtonTemplate();
            this.blockDePassage1 = new BlockDePassage();
            this.vTabControl1 = new VTabControl();
            this.vTabPage1 = new VTabPage();
            this.statistique1 = new Statistique();
            this.vTabPage2 = new VTabPage();
            this.statistique2 = new Statistique();
            this.vTabPage3 = new VTabPage();
            this.statistique3 = new Statistique();
            this.vTabControl1.SuspendLayout();
            this.vTabPage1.SuspendLayout();
            this.vTabPage2.SuspendLayout();
            this.vTabPage3.SuspendLayout();
            this.SuspendLayout();
            // 
            // vClose
            // 
            this.vClose.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.vClose.ButtonTemplate = ((VButtonTemplateType)(4));
            this.vClose.DialogResult = DialogResult.Cancel;
            this.vClose.IconSize = 32;
            this.vClose.Image = null;
            this.vClose.ImageAlign = ContentAlignment.MiddleLeft;
            this.vClose.ImageFromIconPack = "Fermer";
            this.vClose.Location = new Point(687, 450);
            this.vClose.MultiLineLabel = true;
            this.vClose.Name = "vClose";
            this.vClose.Size = new Size(75, 23);
            this.vClose.TabIndex = 2;
            this.vClose.Text = "&Fermer";
            this.vToolTip.SetToolTip(this.vClose, "Ferme la fenêtre");
            this.vClose.UseVisualStyleBackColor = true;
            this.vClose.Click += new EventHandler(this.vClose_Click);
            // 
            // blockDePassage1
            // 
            this.blockDePassage1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.blockDePassage1.BackColor = SystemColors.Control;
            this.blockDePassage1.Location = new Point(12, 12);
            this.blockDePassage1.Name = "blockDePassage1";
            this.blockDePassage1.ParameCaisse = null;
            this.blockDePassage1.Size = new Size(750, 24);
            this.blockDePassage1.TabIndex = 0;
            this.vToolTip.SetToolTip(this.blockDePassage1, "");
            this.blockDePassage1.EvActionCommande += new EventHandler<CommandeEventArgs>(this.blockDePassage1_EvActionCommande);
            // 
            // vTabControl1
            // 
            this.vTabControl1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.vTabControl1.Controls.Add(this.vTabPage1);
            this.vTabControl1.Controls.Add(this.vTabPage2);
            this.vTabControl1.Controls.Add(this.vTabPage3);
            this.vTabControl1.Location = new Point(12, 42);
            this.vTabControl1.Name = "vTabControl1";
            this.vTabControl1.SelectedIndex = 0;
            this.vTabControl1.Size = new Size(750, 402);
            this.vTabControl1.TabIndex = 3;
            this.vToolTip.SetToolTip(this.vTabControl1, "");
            this.vTabControl1.SelectedIndexChanged += new EventHandler(this.vTabControl1_SelectedIndexChanged);
            // 
            // vTabPage1
            // 
            this.vTabPage1.Controls.Add(this.statistique1);
            this.vTabPage1.Location = new Point(4, 22);
            this.vTabPage1.Name = "vTabPage1";
            this.vTabPage1.Size = new Size(742, 376);
            this.vTabPage1.TabIndex = 0;
            this.vTabPage1.Text = "C.A. Par tranches horaires";
            this.vToolTip.SetToolTip(this.vTabPage1, "");
            // 
            // statistique1
            // 
            this.statistique1.BackColor = SystemColors.Control;
            this.statistique1.Dock = DockStyle.Fill;
            this.statistique1.Location = new Point(0, 0);
            this.statistique1.Name = "statistique1";
            this.statistique1.Size = new Size(742, 376);
            this.statistique1.TabIndex = 0;
            this.vToolTip.SetToolTip(this.statistique1, "");
            // 
            // vTabPage2
            // 
            this.vTabPage2.Controls.Add(this.statistique2);
            this.vTabPage2.Location = new Point(4, 22);
            this.vTabPage2.Name = "vTabPage2";
            this.vTabPage2.Size = new Size(742, 376);
            this.vTabPage2.TabIndex = 1;
            this.vTabPage2.Text = "Indices de passages journaliers";
            this.vToolTip.SetToolTip(this.vTabPage2, "");
            // 
            // statistique2
            // 
            this.statistique2.BackColor = SystemColors.Control;
            this.statistique2.Dock = DockStyle.Fill;
            this.statistique2.Location = new Point(0, 0);
            this.statistique2.Name = "statistique2";
            this.statistique2.Size = new Size(742, 376);
            this.statistique2.TabIndex = 1;
            this.vToolTip.SetToolTip(this.statistique2, "");
            // 
            // vTabPage3
            // 
            this.vTabPage3.Controls.Add(this.statistique3);
            this.vTabPage3.Location = new Point(4, 22);
            this.vTabPage3.Name = "vTabPage3";
            this.vTabPage3.Size = new Size(742, 376);
            this.vTabPage3.TabIndex = 2;
            this.vTabPage3.Text = "Indices de passages hebdomadaires";
            this.vToolTip.SetToolTip(this.vTabPage3, "");
            // 
            // statistique3
            // 
            this.statistique3.BackColor = SystemColors.Control;
            this.statistique3.Dock = DockStyle.Fill;
            this.statistique3.Location = new Point(0, 0);
            this.statistique3.Name = "statistique3";
            this.statistique3.Size = new Size(742, 376);
            this.statistique3.TabIndex = 1;
            this.vToolTip.SetToolTip(this.statistique3, "");
            // 
            // AnalyseCaTrancheHoraire
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.CancelButton = this.vClose;
            this.ClientSize = new Size(774, 485);
            this.Controls.Add(this.vTabControl1);
            this.Controls.Add(this.vClose);
            this.Controls.Add(this.blockDePassage1);
            this.Name = "AnalyseCaTrancheHoraire";
            this.Text = "C.A. par tranches horaires et indices de passages";
            this.vToolTip.SetToolTip(this, "");
            this.vTabControl1.ResumeLayout(false);
            this.vTabPage1.ResumeLayout(false);
            this.vTabPage2.ResumeLayout(false);
            this.vTabPage3.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
