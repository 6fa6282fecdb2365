/*
 * Builds end-of-day prints as PDF reports over sales days. EditionJournees turns a filter into a
 * list of day numbers and stores each SQL brick in the definitions table when it is absent or has
 * changed. It then hands a report description plus the days to CustomReport and returns the
 * resulting document. BrouillardCaisse and FeuilleJournee each register their bricks, then
 * describe text and table blocks whose tokens and sources point at those bricks, then render.
 * Bricks are registered before Rendre, because the description's sources name them only by UID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CustomReports;
using CustomReports.Description;
using Filters;
using LienSGBDM.Impressions;
using LoadResources;
using ManagedReports.Elements;
using norteRo.Metier.BaseSetup;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace EditionsSpec
{
    /// <summary>
    /// Ce qu'ont en commun les éditions de fin de journée : les journées de ventes qu'elles couvrent (le filtre des journées,
    /// FilterComponent.CreateForEntvte) et leurs briques SQL, enregistrées dans la base (definitions) à la première édition.
    /// Chaque brique reçoit {journees} : les numéros des journées, séparés par des virgules.
    /// </summary>
    public abstract class EditionJournees : IEdition
    {
        public abstract string Titre { get; }

        /// <summary>Le filtre des journées de l'édition (null : aucune journée).</summary>
        protected abstract FilterComponent FiltreJournees { get; }

        /// <summary>Les journées que l'édition couvre, d'après son filtre.</summary>
        protected List<string> Journees(ContexteMetier Contexte)
        {
            var journees = new List<string>();
            if (FiltreJournees == null) return journees;
            // FilterQuery is given the base query before SQLFilter is read. An empty condition
            // selects every day in entvte, ordered by date and then by register, and each number
            // is converted with the invariant culture.
            FiltreJournees.FilterQuery("SELECT e.no_entvte FROM entvte AS e");
            string condition = FiltreJournees.SQLFilter;
            Contexte.SQLReader("SELECT e.no_entvte FROM entvte AS e" + (condition == "" ? "" : " WHERE " + condition) + " ORDER BY e.date_vte, e.caisse",
                r => journees.Add(Convert.ToString(r.DataReader.GetValue(0), CultureInfo.InvariantCulture)));
            return journees;
        }

        /// <summary>Enregistre la brique dans la base si elle n'y est pas (ou si sa requête a changé).</summary>
        protected static void Brique(ContexteMetier Contexte, string UID, string Titre, string Requete)
        {
            // Reads the text of the newest revision of this UID that is not in quarantine.
            object def = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT def FROM definitions WHERE uid = '{0}' AND quarantaine = 0 ORDER BY revision DESC LIMIT 1", UID));
            EMSQLElement brique = new EMSQLElement { UID = UID, Requete = Requete, Original = true };
            brique.Title.French = Titre;
            // The stored definition is searched for the XML-escaped query, so "l.flag & 1 = 0" is
            // looked for as "l.flag &amp; 1 = 0". If it is found, nothing is written. A changed
            // query or a missing row leads to importing the brick as a new definition.
            if (def != null && Convert.ToString(def, CultureInfo.InvariantCulture).Contains(System.Security.SecurityElement.Escape(Requete))) return;
            MetierDefinitions.Import(Contexte, brique);
        }

        /// <summary>
        /// Defaults are 10 pt, regular weight and left alignment.
        /// </summary>
        protected static BlocTexte Texte(string Texte, float Taille = 10, bool Gras = false, Alignement Alignement = Alignement.Gauche)
        {
            return new BlocTexte { Texte = Texte, Taille = Taille, Gras = Gras, Alignement = Alignement };
        }

        protected static BlocTableau Tableau(string Source, params ColonneTableau[] Colonnes)
        {
            var t = new BlocTableau { Source = Source };
            t.Colonnes.AddRange(Colonnes);
            return t;
        }

        /// <summary>
        /// Largeur 0 (the default) makes Rendu share the free width among such columns; Format ""
        /// uses the value's general format.
        /// </summary>
        protected static ColonneTableau Colonne(string Titre, string Champ, float Largeur = 0, string Format = "", Alignement Alignement = Alignement.Gauche)
        {
            return new ColonneTableau { Titre = Titre, Champ = Champ, Largeur = Largeur, Format = Format, Alignement = Alignement };
        }

        /// <summary>Construit le document des journées (une page par journée) avec la description donnée.</summary>
        protected CustomReportFormater Rendre(ContexteMetier Contexte, CustomReportDesc Description, List<string> Journees)
        {
            // With no day, a warning is logged and null is returned, so callers get no document.
            if (Journees.Count == 0)
            {
                Contexte.Logs.Warning(LoadPack.StringFormat("{0} : aucune journée de ventes à imprimer", Titre));
                return null;
            }
            CustomReport rapport = new CustomReport(Description);
            // Each day number is passed to Build as a selector and also joined into the "journees"
            // value: days 12, 15 and 18 give "12,15,18". The library argument is null.
            rapport.Build(Contexte, null, new Dictionary<string, string> { { "journees", string.Join(",", Journees.ToArray()) } }, Journees.ToArray());
            CustomReportFormater document = new CustomReportFormater();
            rapport.RenderInto(Contexte, document);
            return document;
        }

        public abstract CustomReportFormater Construire(ContexteMetier Contexte, CultureInfo Culture);
    }
}

namespace EditionsSpec.Brouillard
{
    /// <summary>Les options du brouillard de caisse (les parties qu'il imprime en plus des totaux et des règlements).</summary>
    public class CronArgsBrouillard : SerializableXml<CronArgsBrouillard>
    {
        /// <summary>
        /// Options combine as bits: 5 is BroDetailCaisse with BroEcart, and 31 selects all five
        /// parts.
        /// </summary>
        [Flags]
        public enum BrouillardOptions
        {
            Aucune = 0,
            /// <summary>Le détail des tickets de la caisse.</summary>
            BroDetailCaisse = 1,
            /// <summary>Le détail des ventes aux clients identifiés.</summary>
            BroDetailClient = 2,
            /// <summary>Les écarts de la remise en banque (compté et attendu).</summary>
            BroEcart = 4,
            /// <summary>Le C.A. par vendeur.</summary>
            BroDetailEsc = 8,
            /// <summary>La ventilation comptable (hors taxes et TVA par taux).</summary>
            BroDocComptable = 16,
        }

        public BrouillardOptions Options;
    }

    /// <summary>
    /// Le brouillard de caisse des journées du filtre : par journée, l'entête (magasin, date, caisse), les totaux (tickets, annulations,
    /// C.A.), les règlements, et selon les options le détail des tickets, des clients, des vendeurs, les écarts de remise en banque et
    /// la ventilation comptable.
    /// </summary>
    public class BrouillardCaisse : EditionJournees
    {
        /// <summary>
        /// Fixed UIDs under which the bricks are stored in definitions and by which Description
        /// names its sources; changing one makes Brique store a brick under the new UID.
        /// </summary>
        const string BriqueEntete = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c01";
        const string BriqueReglements = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c02";
        const string BriqueTickets = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c03";
        const string BriqueClients = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c04";
        const string BriqueEcarts = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c05";
        const string BriqueVendeurs = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c06";
        const string BriqueComptable = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c07";

        private readonly IParamsValues _Params;

        public CronArgsBrouillard.BrouillardOptions BrouillardOptions;
        public FilterComponent Filters;

        public BrouillardCaisse(IParamsValues Params)
        {
            _Params = Params;
        }

        public override string Titre { get { return LoadPack.Translate("Brouillard de caisse"); } }

        protected override FilterComponent FiltreJournees { get { return Filters; } }

        /// <summary>
        /// The shared condition on sale lines: the day given by the {no} selector, not in
        /// quarantine, and with bit 1 of flag clear.
        /// </summary>
        const string Ticket = "l.no_entvte = {no} AND l.quarantaine = 0 AND l.flag & 1 = 0";

        /// <summary>Les briques du brouillard (la journée du document : {no}).</summary>
        static void Briques(ContexteMetier c)
        {
            // "tickets" leaves out cancelled lines and cancellation lines (those with
            // no_ligvteann), "annulations" counts only the latter, and "ca" sums pvtttc over every
            // line meeting the condition.
            Brique(c, BriqueEntete, "Brouillard : journée",
                "SELECT m.nom AS magasin, m.ville, to_char(e.date_vte, 'DD/MM/YYYY') AS date, e.caisse, " +
                "(SELECT COUNT(*) FROM ligvte AS l WHERE " + Ticket + " AND NOT l.annulation AND l.no_ligvteann IS NULL) AS tickets, " +
                "(SELECT COUNT(*) FROM ligvte AS l WHERE " + Ticket + " AND l.no_ligvteann IS NOT NULL) AS annulations, " +
                "(SELECT COALESCE(SUM(l.pvtttc), 0) FROM ligvte AS l WHERE " + Ticket + ") AS ca " +
                "FROM entvte AS e JOIN magasin AS m ON (m.no_magasin = e.no_magasin) WHERE e.no_entvte = {no}");
            Brique(c, BriqueReglements, "Brouillard : règlements",
                "SELECT r.libelle AS reglement, COUNT(*) AS nombre, SUM(mo.rg) AS montant FROM modreg AS mo JOIN reglement AS r ON (r.no_reglement = mo.no_reglement) " +
                "JOIN ligvte AS l ON (l.no_ligvte = mo.no_ligvte) WHERE " + Ticket + " AND mo.quarantaine = 0 GROUP BY r.libelle, r.ordre ORDER BY r.ordre, r.libelle");
            // The debit column splits n_debit into its low 14 bits and the rest: 49157 gives 49157
            // & 16383 = 5 and 49157 >> 14 = 3, shown as "5-3". Each ticket's quantity sums its
            // detail lines that are not in quarantine, and "etat" marks cancelled lines and
            // cancellation lines.
            Brique(c, BriqueTickets, "Brouillard : tickets",
                "SELECT to_char(l.heure, 'HH24:MI') AS heure, ((l.n_debit & 16383) || '-' || (l.n_debit >> 14)) AS debit, l.nom_vendeur AS vendeur, " +
                "(SELECT COALESCE(SUM(d.qt_vte), 0) FROM detvte AS d WHERE d.no_ligvte = l.no_ligvte AND d.quarantaine = 0) AS qte, l.pvtttc AS total, " +
                "CASE WHEN l.annulation THEN 'annulé' WHEN l.no_ligvteann IS NOT NULL THEN 'annulation' ELSE '' END AS etat " +
                "FROM ligvte AS l WHERE " + Ticket + " ORDER BY l.heure, l.n_debit");
            // The inner join with membre leaves out lines without a member.
            Brique(c, BriqueClients, "Brouillard : clients",
                "SELECT me.nom, me.prenom, COUNT(*) AS tickets, SUM(l.pvtttc) AS total FROM ligvte AS l JOIN membre AS me ON (me.no_membre = l.no_membre) " +
                "WHERE " + Ticket + " GROUP BY me.nom, me.prenom ORDER BY me.nom, me.prenom");
            // ecart is the amount remitted minus the amount expected: 150.00 expected and 148.50
            // remitted give −1.50.
            Brique(c, BriqueEcarts, "Brouillard : remise en banque",
                "SELECT r.libelle AS reglement, ra.attendu, ra.montant AS remis, ra.montant - ra.attendu AS ecart FROM remisaveugle AS ra " +
                "JOIN reglement AS r ON (r.no_reglement = ra.no_reglement) WHERE ra.no_entvte = {no} AND ra.quarantaine = 0 ORDER BY r.libelle");
            // The seller is the detail line's, or else the sale line's. The left join keeps sales
            // without a matching seller, and rows are grouped and sorted on the label in column 1.
            // C.A. is pvt less remise.
            Brique(c, BriqueVendeurs, "Brouillard : vendeurs",
                "SELECT COALESCE(v.code_vendeur || ' ' || v.prenom || ' ' || v.nom, '') AS vendeur, SUM(d.qt_vte) AS qte, SUM(d.pvt - d.remise) AS ca " +
                "FROM detvte AS d JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) LEFT JOIN vendeur AS v ON (v.no_vendeur = COALESCE(d.no_vendeur, l.no_vendeur)) " +
                "WHERE " + Ticket + " AND d.quarantaine = 0 AND NOT l.annulation AND l.no_ligvteann IS NULL GROUP BY 1 ORDER BY 1");
            // taux turns the multiplier into a percentage: taxe1 1.2 gives 20 and 1.055 gives 5.5,
            // printed with "0.##" as 20 and 5.5 using the culture's decimal separator.
            Brique(c, BriqueComptable, "Brouillard : ventilation comptable",
                "SELECT round((d.taxe1 - 1) * 100, 2) AS taux, SUM(d.pvtht) AS ht, SUM(d.tva) AS tva, SUM(d.pvtttc) AS ttc FROM detvte AS d " +
                "JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) WHERE " + Ticket + " AND d.quarantaine = 0 GROUP BY d.taxe1 ORDER BY d.taxe1");
        }

        /// <summary>La description du brouillard selon ses options.</summary>
        public CustomReportDesc Description()
        {
            // SelectorName "no" is the same name as the {no} placeholder used in every brick of
            // this edition.
            var d = new CustomReportDesc { Id = "b7c1e2a0-5d3f-4a8e-9c21-0e6f1a2b3c00", SelectorName = "no" };
            d.Title.French = Titre;
            // Sources e and r are always present. Each option bit tested below adds one source,
            // its title and its table, in the order tested.
            d.Sources.Add(new CustomReportSource { Nom = "e", Element = BriqueEntete });
            d.Sources.Add(new CustomReportSource { Nom = "r", Element = BriqueReglements });
            d.Blocs.Add(Texte("Brouillard de caisse", 14, true, CustomReports.Description.Alignement.Centre));
            d.Blocs.Add(Texte("{e.magasin} {e.ville} — journée du {e.date}, caisse {e.caisse}", 10, false, CustomReports.Description.Alignement.Centre));
            d.Blocs.Add(new BlocEspace { Hauteur = 4 });
            // The tokens read the first row of source e; ":N2" prints the turnover with two
            // decimals and group separators of the report culture.
            d.Blocs.Add(Texte("Tickets : {e.tickets}    Annulations : {e.annulations}    C.A. TTC : {e.ca:N2}"));
            d.Blocs.Add(new BlocEspace { Hauteur = 4 });
            d.Blocs.Add(Texte("Règlements", 11, true));
            d.Blocs.Add(Tableau("r", Colonne("Règlement", "reglement"), Colonne("Nombre", "nombre", 20, "0", CustomReports.Description.Alignement.Droite),
                Colonne("Montant", "montant", 30, "N2", CustomReports.Description.Alignement.Droite)));
            if ((BrouillardOptions & CronArgsBrouillard.BrouillardOptions.BroDetailCaisse) != 0)
            {
                d.Sources.Add(new CustomReportSource { Nom = "t", Element = BriqueTickets });
                d.Blocs.Add(Texte("Tickets", 11, true));
                d.Blocs.Add(Tableau("t", Colonne("Heure", "heure", 16), Colonne("Débit", "debit", 24), Colonne("Vendeur", "vendeur"),
                    Colonne("Qté", "qte", 14, "0", CustomReports.Description.Alignement.Droite), Colonne("Total", "total", 26, "N2", CustomReports.Description.Alignement.Droite),
                    Colonne("", "etat", 22)));
            }
            if ((BrouillardOptions & CronArgsBrouillard.BrouillardOptions.BroDetailClient) != 0)
            {
                d.Sources.Add(new CustomReportSource { Nom = "c", Element = BriqueClients });
                d.Blocs.Add(Texte("Clients", 11, true));
                d.Blocs.Add(Tableau("c", Colonne("Nom", "nom"), Colonne("Prénom", "prenom"), Colonne("Tickets", "tickets", 18, "0", CustomReports.Description.Alignement.Droite),
                    Colonne("Total", "total", 26, "N2", CustomReports.Description.Alignement.Droite)));
            }
            if ((BrouillardOptions & CronArgsBrouillard.BrouillardOptions.BroEcart) != 0)
            {
                d.Sources.Add(new CustomReportSource { Nom = "x", Element = BriqueEcarts });
                d.Blocs.Add(Texte("Remise en banque", 11, true));
                d.Blocs.Add(Tableau("x", Colonne("Règlement", "reglement"), Colonne("Attendu", "attendu", 26, "N2", CustomReports.Description.Alignement.Droite),
                    Colonne("Remis", "remis", 26, "N2", CustomReports.Description.Alignement.Droite), Colonne("Écart", "ecart", 26, "N2", CustomReports.Description.Alignement.Droite)));
            }
            if ((BrouillardOptions & CronArgsBrouillard.BrouillardOptions.BroDetailEsc) != 0)
            {
                d.Sources.Add(new CustomReportSource { Nom = "v", Element = BriqueVendeurs });
                d.Blocs.Add(Texte("Vendeurs", 11, true));
                d.Blocs.Add(Tableau("v", Colonne("Vendeur", "vendeur"), Colonne("Qté", "qte", 18, "0", CustomReports.Description.Alignement.Droite),
                    Colonne("C.A.", "ca", 26, "N2", CustomReports.Description.Alignement.Droite)));
            }
            if ((BrouillardOptions & CronArgsBrouillard.BrouillardOptions.BroDocComptable) != 0)
            {
                d.Sources.Add(new CustomReportSource { Nom = "k", Element = BriqueComptable });
                d.Blocs.Add(Texte("Ventilation comptable", 11, true));
                d.Blocs.Add(Tableau("k", Colonne("TVA %", "taux", 18, "0.##", CustomReports.Description.Alignement.Droite), Colonne("H.T.", "ht", 28, "N2", CustomReports.Description.Alignement.Droite),
                    Colonne("TVA", "tva", 28, "N2", CustomReports.Description.Alignement.Droite), Colonne("T.T.C.", "ttc", 28, "N2", CustomReports.Description.Alignement.Droite)));
            }
            return d;
        }

        public override CustomReportFormater Construire(ContexteMetier Contexte, CultureInfo Culture)
        {
            // Bricks are stored before the report is built, since its sources name them only by
            // UID; the day list is read last.
            Briques(Contexte);
            return Rendre(Contexte, Description(), Journees(Contexte));
        }
    }
}

namespace EditionsSpec.FeuilleJournee
{
    /// <summary>
    /// La feuille de journée : par journée, le magasin, la date et la caisse, l'objectif et le C.A. réalisé, les tickets, les articles,
    /// les passages du compteur, le panier moyen, puis les règlements et le C.A. par heure.
    /// </summary>
    public class FeuilleJournee : EditionJournees
    {
        const string BriqueResume = "c2d8f3b1-6e4a-4b9f-8d32-1f7a2b3c4d01";
        const string BriqueReglements = "c2d8f3b1-6e4a-4b9f-8d32-1f7a2b3c4d02";
        const string BriqueHeures = "c2d8f3b1-6e4a-4b9f-8d32-1f7a2b3c4d03";
        const string Ticket = "l.no_entvte = {no} AND l.quarantaine = 0 AND l.flag & 1 = 0";

        public FilterComponent Filter;

        public FeuilleJournee(ContexteMetier Contexte)
        {
        }

        public override string Titre { get { return LoadPack.Translate("Feuille de journée"); } }

        protected override FilterComponent FiltreJournees { get { return Filter; } }

        public override CustomReportFormater Construire(ContexteMetier Contexte, CultureInfo Culture)
        {
            // The bricks are checked on every Construire, and Brique writes only when a query has
            // changed. passages sums the counter rows of the same store and date, leaving out sens
            // 2. panier passes the full turnover and ticket subqueries, repeated, to sdiv.
            Brique(Contexte, BriqueResume, "Feuille de journée : résumé",
                "SELECT m.nom AS magasin, to_char(e.date_vte, 'DD/MM/YYYY') AS date, e.caisse, e.libelle, e.objectif, " +
                "(SELECT COALESCE(SUM(l.pvtttc), 0) FROM ligvte AS l WHERE " + Ticket + ") AS ca, " +
                "(SELECT COUNT(*) FROM ligvte AS l WHERE " + Ticket + " AND NOT l.annulation AND l.no_ligvteann IS NULL) AS tickets, " +
                "(SELECT COALESCE(SUM(d.qt_vte), 0) FROM detvte AS d JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) WHERE " + Ticket + " AND d.quarantaine = 0) AS articles, " +
                "(SELECT COALESCE(SUM(cp.passage), 0) FROM compterpassage AS cp WHERE cp.no_magasin = e.no_magasin AND cp.date = e.date_vte AND cp.quarantaine = 0 AND cp.sens <> 2) AS passages, " +
                "sdiv((SELECT COALESCE(SUM(l.pvtttc), 0) FROM ligvte AS l WHERE " + Ticket + "), (SELECT COUNT(*) FROM ligvte AS l WHERE " + Ticket + " AND NOT l.annulation AND l.no_ligvteann IS NULL)) AS panier " +
                "FROM entvte AS e JOIN magasin AS m ON (m.no_magasin = e.no_magasin) WHERE e.no_entvte = {no}");
            Brique(Contexte, BriqueReglements, "Feuille de journée : règlements",
                "SELECT r.libelle AS reglement, COUNT(*) AS nombre, SUM(mo.rg) AS montant FROM modreg AS mo JOIN reglement AS r ON (r.no_reglement = mo.no_reglement) " +
                "JOIN ligvte AS l ON (l.no_ligvte = mo.no_ligvte) WHERE " + Ticket + " AND mo.quarantaine = 0 GROUP BY r.libelle, r.ordre ORDER BY r.ordre, r.libelle");
            // HH24 pads the hour to two digits, so "09 h" sorts before "10 h" when grouping and
            // ordering on column 1.
            Brique(Contexte, BriqueHeures, "Feuille de journée : C.A. par heure",
                "SELECT to_char(date_trunc('hour', l.heure), 'HH24') || ' h' AS heure, COUNT(*) AS tickets, SUM(l.pvtttc) AS ca FROM ligvte AS l " +
                "WHERE " + Ticket + " AND NOT l.annulation AND l.no_ligvteann IS NULL GROUP BY 1 ORDER BY 1");
            var d = new CustomReportDesc { Id = "c2d8f3b1-6e4a-4b9f-8d32-1f7a2b3c4d00", SelectorName = "no" };
            d.Title.French = Titre;
            // All three sources are always used; this edition has no options.
            d.Sources.Add(new CustomReportSource { Nom = "s", Element = BriqueResume });
            d.Sources.Add(new CustomReportSource { Nom = "r", Element = BriqueReglements });
            d.Sources.Add(new CustomReportSource { Nom = "h", Element = BriqueHeures });
            d.Blocs.Add(Texte("Feuille de journée", 14, true, CustomReports.Description.Alignement.Centre));
            d.Blocs.Add(Texte("{s.magasin} — journée du {s.date}, caisse {s.caisse}", 10, false, CustomReports.Description.Alignement.Centre));
            // When libelle is empty, this line held a token and ends up empty, so Rendu writes
            // nothing for it.
            d.Blocs.Add(Texte("{s.libelle}", 9, false, CustomReports.Description.Alignement.Centre));
            d.Blocs.Add(new BlocEspace { Hauteur = 4 });
            d.Blocs.Add(Texte("Objectif : {s.objectif:N2}    C.A. réalisé : {s.ca:N2}"));
            d.Blocs.Add(Texte("Tickets : {s.tickets}    Articles : {s.articles}    Passages : {s.passages}    Panier moyen : {s.panier:N2}"));
            d.Blocs.Add(new BlocEspace { Hauteur = 4 });
            d.Blocs.Add(Texte("Règlements", 11, true));
            d.Blocs.Add(Tableau("r", Colonne("Règlement", "reglement"), Colonne("Nombre", "nombre", 20, "0", CustomReports.Description.Alignement.Droite),
                Colonne("Montant", "montant", 30, "N2", CustomReports.Description.Alignement.Droite)));
            d.Blocs.Add(Texte("C.A. par heure", 11, true));
            d.Blocs.Add(Tableau("h", Colonne("Heure", "heure", 20), Colonne("Tickets", "tickets", 20, "0", CustomReports.Description.Alignement.Droite),
                Colonne("C.A.", "ca", 30, "N2", CustomReports.Description.Alignement.Droite)));
            // Rendre returns null and logs a warning when the filter selects no day.
            return Rendre(Contexte, d, Journees(Contexte));
        }
    }
}
