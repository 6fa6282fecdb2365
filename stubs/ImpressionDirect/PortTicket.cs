// Stand-ins for the till's printers: the receipt printer (tickets, Z ticket, service tickets, deferred-payment vouchers, defect notes,
// prepaid-card tickets: <folder>/ticket, or <folder>/ticket-mail for a customer who gets his ticket by e-mail when the printer is
// "virtual"), the band (journal) printer (<folder>/bande: one line per sale, and the bank-remittance logs), the invoice printer
// ("facturette", <folder>/facturette) and the card printer (Eltron, <folder>/eltron: the label of a prepaid card). Each document is
// the text the printer would print, 40 columns wide.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LoadResources;
using norteRo.Metier.Mouvement;
using RepCommon;
using RepGestionBase;
using ralrifen_Ventes;

namespace Port
{
    /// <summary>Mise en page des documents de caisse (40 colonnes).</summary>
    internal class Document
    {
        public const int Largeur = 40;
        private readonly StringBuilder _Sb = new StringBuilder();
        private static readonly CultureInfo _Culture = CultureInfo.GetCultureInfo("fr-FR");

        public Document Ligne(string Texte = "")
        {
            foreach (string l in (Texte ?? "").Replace("\r", "").Split('\n'))
            {
                string reste = l;
                while (reste.Length > Largeur)
                {
                    _Sb.AppendLine(reste.Substring(0, Largeur));
                    reste = reste.Substring(Largeur);
                }
                _Sb.AppendLine(reste);
            }
            return this;
        }

        public Document Centre(string Texte)
        {
            string t = (Texte ?? "").Trim();
            if (t.Length >= Largeur) return Ligne(t);
            return Ligne(new string(' ', (Largeur - t.Length) / 2) + t);
        }

        public Document Colonnes(string Gauche, string Droite)
        {
            Gauche = Gauche ?? "";
            Droite = Droite ?? "";
            int place = Largeur - Droite.Length - 1;
            if (place < 1) return Ligne(Gauche).Ligne(Droite.PadLeft(Largeur));
            if (Gauche.Length > place) Gauche = Gauche.Substring(0, place);
            return Ligne(Gauche.PadRight(place) + " " + Droite);
        }

        public Document Trait(char c = '-')
        {
            return Ligne(new string(c, Largeur));
        }

        public static string Montant(decimal m, string Symbole)
        {
            return m.ToString("n2", _Culture) + (string.IsNullOrEmpty(Symbole) ? "" : " " + Symbole);
        }

        public static string Date(DateTime d)
        {
            return d.ToString("dd/MM/yyyy HH:mm", _Culture);
        }

        public override string ToString()
        {
            return _Sb.ToString();
        }
    }

    /// <summary>Imprimante de tickets.</summary>
    public class PortTicket : PortPeripherique
    {
        public PortTicket() : base("ticket") { }

        /// <summary>L'imprimante est virtuelle : le ticket d'un client qui l'a demandé part par courriel (RALRIFEN_TICKET_VIRTUEL=1).</summary>
        public bool IsVirtuel
        {
            get { return IsParametrage && Environment.GetEnvironmentVariable("RALRIFEN_TICKET_VIRTUEL") == "1"; }
        }

        /// <summary>Le dossier des tickets envoyés par courriel.</summary>
        private string DossierCourriel { get { return ImpressionDirect.ParamIDirect.SousDossier("ticket-mail"); } }

        /// <summary>
        /// Imprime le ticket d'un débit enregistré (SansPrix : ticket cadeau, sans les prix). Une réimpression est un duplicata, numéroté.
        /// Imprimante virtuelle et client qui veut son ticket par courriel : le ticket part dans le dossier des courriels, sauf Force.
        /// </summary>
        public void PrintTicket(ContexteMetier Contexte, MetierDebit Debit, bool SansPrix, bool Force)
        {
            if (Debit == null) throw new ArgumentNullException("Debit");
            long? no = Debit.GetLigVteNoLigVte();
            // Le rang de cette impression : compté et signé dans la base (duplicataticket) ; sans contexte, par les documents déjà imprimés.
            int duplicata = no == null ? 0 : Contexte != null && Debit.IsSigne() ? Debit.CompteTicket(Contexte, SansPrix) : SansPrix ? 0 : ImpressionsPrecedentes(no.Value);
            string texte = TexteTicket(Debit, SansPrix, duplicata);
            bool courriel = IsVirtuel && Debit.IsPostEMail && !Force;
            string nom = "ticket-" + (no == null ? "0" : no.Value.ToString(CultureInfo.InvariantCulture)) + (SansPrix ? "-sansprix" : duplicata > 0 ? "-duplicata" + duplicata : "");
            string chemin;
            if (courriel)
            {
                string adresse = Debit.MetierCarteClient != null ? Debit.MetierCarteClient.GetMembreMail1() : "";
                chemin = EcrireDans(DossierCourriel, nom, "À : " + adresse + "\nObjet : " + LoadPack.StringFormat("Votre ticket {0}", Debit.GetCodeTicket()) + "\n\n" + texte);
            }
            else
                chemin = Ecrire(nom, texte);
            if (Contexte != null && chemin != null)
                Contexte.Logs.Info(LoadPack.StringFormat("Ticket {0} imprimé : {1}", Debit.GetCodeTicket(), chemin));
        }

        /// <summary>
        /// Sans base : le nombre de fois où le ticket a déjà été imprimé (ses documents dans le dossier de l'imprimante et des courriels).
        /// </summary>
        private int ImpressionsPrecedentes(long No_LigVte)
        {
            int n = 0;
            foreach (string dossier in new[] { Dossier, DossierCourriel })
                if (dossier != null && Directory.Exists(dossier))
                    foreach (string f in Directory.GetFiles(dossier, "*-ticket-" + No_LigVte.ToString(CultureInfo.InvariantCulture) + "*.txt"))
                        if (!Path.GetFileName(f).Contains("sansprix")) n++;
            return n;
        }

        /// <summary>Le texte du ticket d'un débit.</summary>
        public static string TexteTicket(MetierDebit Debit, bool SansPrix, int Duplicata)
        {
            MetierJourneeVente j = Debit.MetierJourneeVente;
            string symbole = j.GetSymboleMonnaire();
            var d = new Document();
            d.Centre(j.GetNomMagasin()).Centre(j.GetVilleMagasin()).Trait('=');
            if (Duplicata > 0) d.Centre(LoadPack.StringFormat("DUPLICATA N° {0}", Duplicata)).Trait();
            if (SansPrix) d.Centre(LoadPack.Translate("TICKET CADEAU")).Trait();
            DateTime heure = Debit.GetLigVteHeure() ?? DateTime.Now;
            d.Colonnes(Document.Date(heure), LoadPack.StringFormat("Caisse {0}", j.GetEntVteCaisse()));
            d.Colonnes(LoadPack.StringFormat("Débit {0}", ProcedureFormatage.PCode(null, null, Debit.GetLigVteNDebit() ?? 0)),
                LoadPack.StringFormat("Ticket {0}", Debit.GetCodeTicket()));
            MetierDebit.Vendeur v = Debit.GetVendeur() ?? Debit.GetCaissier();
            if (v != null) d.Ligne(LoadPack.StringFormat("Vendeur : {0} {1}", v.Prenom, v.Nom).TrimEnd());
            d.Trait();
            foreach (MetierDebit.DetVte l in Debit.GetDetVtes())
            {
                string libelle = l.Libelle.Length > 0 ? l.Libelle : l.Code;
                if (SansPrix)
                    d.Colonnes(libelle, l.QT_Vte.ToString(CultureInfo.InvariantCulture));
                else
                {
                    d.Ligne(libelle);
                    d.Colonnes("  " + l.QT_Vte.ToString(CultureInfo.InvariantCulture) + " x " + Document.Montant(l.PVS, ""), Document.Montant(l.PVT, symbole));
                }
            }
            d.Trait();
            d.Colonnes(LoadPack.Translate("Articles"), Debit.GetTotalQte().ToString(CultureInfo.InvariantCulture));
            if (!SansPrix)
            {
                d.Colonnes(LoadPack.Translate("TOTAL TTC"), Document.Montant(Debit.GetTotalDetail(), symbole));
                foreach (MetierDebit.ModReg m in Debit.GetModRegs(false))
                    d.Colonnes(m.Libelle, Document.Montant(m.Rg, symbole));
                decimal rendu = -Debit.GetRenduMonnaies();
                if (rendu != 0m) d.Colonnes(LoadPack.Translate("Rendu"), Document.Montant(rendu, symbole));
                string taux = Debit.GetLigVteMontantParTaux();
                if (taux.Length > 0)
                {
                    d.Trait();
                    foreach (string t in taux.Split('|'))
                    {
                        string[] p = t.Split(':');
                        decimal tva, montant;
                        if (p.Length == 2 && decimal.TryParse(p[0], NumberStyles.Number, CultureInfo.InvariantCulture, out tva)
                            && decimal.TryParse(p[1], NumberStyles.Number, CultureInfo.InvariantCulture, out montant))
                            d.Colonnes(LoadPack.StringFormat("TVA {0:0.##} %", tva / 100m), Document.Montant(montant / 100m, symbole));
                    }
                }
            }
            string message = Debit.GetLigVteLibelle();
            if (message.Length > 0) d.Trait().Ligne(message);
            d.Trait('=');
            string signature = Debit.GetLigVteSignature();
            d.Centre(LoadPack.StringFormat("NF525 {0}", Debit.GetCodeTicket()));
            if (signature.Length > 0) d.Centre(LoadPack.StringFormat("Signature {0}", Crypte.CodeCleDebit(signature)));
            return d.ToString();
        }

        /// <summary>Le ticket Z des journées de la période, des magasins et des caisses donnés : C.A., tickets, règlements, grands totaux.</summary>
        public void PrintZ(ContexteMetier Contexte, DateTime Debut, DateTime Fin, List<string> Magasins, bool Cumul, int CaisseDeb, int CaisseFin,
            bool Banque, bool Bons, bool RemiseEs, bool Reimpression)
        {
            string mags = Magasins == null || Magasins.Count == 0 ? "" : " AND e.no_magasin IN (" + StringSQL.GenerationIN(Magasins) + ")";
            string journees = string.Format(CultureInfo.InvariantCulture,
                "SELECT e.no_entvte FROM entvte AS e WHERE e.quarantaine = 0 AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' AND e.caisse % 100 BETWEEN {2} AND {3}{4}",
                StringSQL.FormatSQLDate(Debut), StringSQL.FormatSQLDate(Fin), CaisseDeb % 100, CaisseFin % 100, mags);
            var d = new Document();
            d.Centre(LoadPack.Translate("TICKET Z")).Centre(Reimpression ? LoadPack.Translate("(réimpression)") : "").Trait('=');
            d.Ligne(LoadPack.StringFormat("Du {0:d} au {1:d}", Debut, Fin));
            d.Ligne(LoadPack.StringFormat("Caisses {0} à {1}", CaisseDeb, CaisseFin));
            d.Trait();
            string symbole = "";
            int tickets = 0, annules = 0;
            decimal ca = 0m;
            Contexte.SQLReader(string.Format(
                "SELECT COUNT(*) FILTER (WHERE l.annulation = false AND l.no_ligvteann IS NULL), COUNT(*) FILTER (WHERE l.no_ligvteann IS NOT NULL), " +
                "COALESCE(SUM(l.pvtttc), 0), MAX(l.symbole) FROM ligvte AS l WHERE l.no_entvte IN ({0}) AND l.quarantaine = 0 AND l.flag & 1 = 0", journees),
                r =>
                {
                    tickets = r.DataReader.GetInt32(0);
                    annules = r.DataReader.GetInt32(1);
                    ca = r.DataReader.GetDecimal(2);
                    symbole = r.DataReader.GetString(3) ?? "";
                });
            d.Colonnes(LoadPack.Translate("Tickets"), tickets.ToString(CultureInfo.InvariantCulture));
            d.Colonnes(LoadPack.Translate("Annulations"), annules.ToString(CultureInfo.InvariantCulture));
            d.Colonnes(LoadPack.Translate("C.A. TTC"), Document.Montant(ca, symbole));
            d.Trait();
            d.Ligne(LoadPack.Translate("Règlements"));
            Contexte.SQLReader(string.Format(
                "SELECT r.libelle, r.flag, COALESCE(SUM(m.rg), 0) FROM modreg AS m JOIN reglement AS r ON (r.no_reglement = m.no_reglement) " +
                "JOIN ligvte AS l ON (l.no_ligvte = m.no_ligvte) WHERE l.no_entvte IN ({0}) AND l.quarantaine = 0 AND l.flag & 1 = 0 AND m.quarantaine = 0 " +
                "GROUP BY r.libelle, r.flag, r.ordre ORDER BY r.ordre, r.libelle", journees),
                r =>
                {
                    int flag = r.DataReader.GetInt32(1);
                    bool remise = (flag & (int)ComportementReglement.PourcentageRemise) != 0;
                    bool bon = (flag & (int)ComportementReglement.Bon) != 0;
                    if (remise && !RemiseEs) return;
                    if (bon && !Bons) return;
                    d.Colonnes("  " + r.DataReader.GetString(0), Document.Montant(r.DataReader.GetDecimal(2), symbole));
                });
            if (Banque)
            {
                d.Trait();
                d.Ligne(LoadPack.Translate("Remise en banque"));
                Contexte.SQLReader(string.Format(
                    "SELECT r.libelle, COALESCE(SUM(ra.montant), 0) FROM remisaveugle AS ra JOIN reglement AS r ON (r.no_reglement = ra.no_reglement) " +
                    "WHERE ra.no_entvte IN ({0}) AND ra.quarantaine = 0 GROUP BY r.libelle, r.ordre ORDER BY r.ordre, r.libelle", journees),
                    r => d.Colonnes("  " + r.DataReader.GetString(0), Document.Montant(r.DataReader.GetDecimal(1), symbole)));
            }
            d.Trait();
            Contexte.SQLReader(string.Format(
                "SELECT g.code_grandtotal, g.gt, g.gtp FROM grandtotal AS g WHERE g.no_entvte IN ({0}) ORDER BY g.heurecloture", journees),
                r =>
                {
                    d.Ligne(LoadPack.StringFormat("Grand total {0}", r.DataReader.GetString(0)));
                    d.Colonnes("  " + LoadPack.Translate("Journée"), Document.Montant(r.DataReader.GetDecimal(1), symbole));
                    d.Colonnes("  " + LoadPack.Translate("Perpétuel"), Document.Montant(r.DataReader.GetDecimal(2), symbole));
                });
            d.Trait('=').Centre(Document.Date(DateTime.Now));
            string chemin = Ecrire("z-" + Debut.ToString("yyyyMMdd", CultureInfo.InvariantCulture), d.ToString());
            if (chemin != null) Contexte.Logs.Info(LoadPack.StringFormat("Ticket Z imprimé : {0}", chemin));
        }

        /// <summary>Ticket d'un service vendu (réparation, retouche…) : son libellé, les messages saisis, la date prévue, le numéro de suivi.</summary>
        public void TicketService(ContexteMetier Contexte, MetierTicketService Service, MetierDebit Debit, string[] Message, DateTime? DatePrevisionnel, int Copie, long? No_TSSuivis)
        {
            MetierJourneeVente j = Debit.MetierJourneeVente;
            var d = new Document();
            d.Centre(j.GetNomMagasin()).Trait('=');
            d.Centre(Service.InfoService.Libelle);
            if (Copie > 1) d.Centre(LoadPack.StringFormat("Exemplaire {0}", Copie));
            d.Trait();
            d.Colonnes(LoadPack.StringFormat("Ticket {0}", Debit.GetCodeTicket()), Document.Date(Debit.GetLigVteHeure() ?? DateTime.Now));
            if (No_TSSuivis != null) d.Ligne(LoadPack.StringFormat("Suivi n° {0}", Signature.FormatNF525DocumentNoInterne(No_TSSuivis.Value)));
            if (Debit.MetierCarteClient != null) d.Ligne((Debit.MetierCarteClient.GetMembreNom() + " " + Debit.MetierCarteClient.GetMembrePrenom()).Trim());
            if (DatePrevisionnel != null) d.Ligne(LoadPack.StringFormat("Prévu le {0:d}", DatePrevisionnel.Value));
            if (Message != null) foreach (string m in Message) if (!string.IsNullOrEmpty(m)) d.Ligne(m);
            d.Trait('=');
            Ecrire("service-" + Debit.GetLigVteNoLigVte(), d.ToString());
        }

        /// <summary>Bon d'un règlement différé (chèque différé, échéance) : montant et date de remise.</summary>
        public void PrintBonCD(ContexteMetier Contexte, MetierDebit.ModReg ModReg)
        {
            var d = new Document();
            d.Centre(LoadPack.Translate("RÈGLEMENT DIFFÉRÉ")).Trait();
            d.Colonnes(ModReg.Libelle, Document.Montant(ModReg.Rg, ""));
            if (ModReg.Date_Dif != null) d.Ligne(LoadPack.StringFormat("À remettre en banque le {0:d}", ModReg.Date_Dif.Value));
            if (ModReg.Donnee.Length > 0) d.Ligne(ModReg.Donnee);
            d.Trait();
            Ecrire("differe", d.ToString());
        }

        /// <summary>Ticket de réclamation d'un article rendu défectueux : son code et le motif.</summary>
        public void MessageDefectueur(ContexteMetier Contexte, string Message, string Code)
        {
            var d = new Document();
            d.Centre(LoadPack.Translate("ARTICLE DÉFECTUEUX")).Trait();
            d.Ligne(LoadPack.StringFormat("Article : {0}", Code));
            d.Ligne(Message ?? "");
            d.Trait().Centre(Document.Date(DateTime.Now));
            Ecrire("defectueux", d.ToString());
        }

        /// <summary>Ticket d'une carte prépayée vendue ou rechargée : son code, sa valeur, sa validité.</summary>
        public void TicketCartePrePayer(ContexteMetier Contexte, MetierCPCarte Carte, MetierDebit Debit)
        {
            var d = new Document();
            d.Centre(Debit.MetierJourneeVente.GetNomMagasin()).Trait('=');
            d.Centre(LoadPack.Translate("CARTE PRÉPAYÉE"));
            if (Carte.MetierCPParam != null) d.Centre(Carte.MetierCPParam.GetLibelle());
            d.Trait();
            d.Colonnes(LoadPack.Translate("Code"), Carte.GetCodeCode());
            d.Colonnes(LoadPack.Translate("Valeur"), Document.Montant(Carte.GetCPCarteValeur(), Debit.MetierJourneeVente.GetSymboleMonnaire()));
            if (Carte.GetCPCarteDateValidite() != null) d.Colonnes(LoadPack.Translate("Valable jusqu'au"), Carte.GetCPCarteDateValidite().Value.ToString("d", CultureInfo.CurrentCulture));
            if (Carte.GetCPCarteNom().Length > 0) d.Ligne(Carte.GetCPCarteNom());
            if (Carte.GetCPCarteMessage().Length > 0) d.Ligne(Carte.GetCPCarteMessage());
            d.Trait().Ligne(LoadPack.StringFormat("Ticket {0}", Debit.GetCodeTicket()));
            Ecrire("carte-" + Carte.GetCodeCode(), d.ToString());
        }

        /// <summary>Imprime un document déjà mis en forme (bons).</summary>
        public string ImprimerDocument(string Nom, string Texte)
        {
            return Ecrire(Nom, Texte);
        }
    }

    /// <summary>Imprimante de la bande de contrôle (journal).</summary>
    public class PortBande : PortPeripherique
    {
        public PortBande() : base("bande") { }

        private string Journal(DateTime Jour)
        {
            string dossier = Dossier;
            if (dossier == null) return null;
            Directory.CreateDirectory(dossier);
            return Path.Combine(dossier, "journal-" + Jour.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt");
        }

        /// <summary>Une ligne de la bande par vente : l'heure, le débit, le ticket, le total, les règlements.</summary>
        public void PrintBandeCaisse(ContexteMetier Contexte, MetierDebit Debit)
        {
            string journal = Journal(Debit.MetierJourneeVente.GetEntVteDateVte());
            if (journal == null) return;
            var sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:HH:mm:ss} {1} {2} {3}", Debit.GetLigVteHeure() ?? DateTime.Now,
                ProcedureFormatage.PCode(null, null, Debit.GetLigVteNDebit() ?? 0), Debit.GetCodeTicket(), Document.Montant(Debit.GetTotalDetail(), ""));
            foreach (MetierDebit.ModReg m in Debit.GetModRegs(false))
                sb.Append(" | ").Append(m.Type_Reg).Append(' ').Append(Document.Montant(m.Rg, ""));
            lock (typeof(PortPeripherique))
                File.AppendAllText(journal, sb.ToString() + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>Le journal d'une remise en banque.</summary>
        public void PrintLogBand(ContexteMetier Contexte, string Log)
        {
            string chemin = Ecrire("remise-banque", Log ?? "");
            if (chemin != null && Contexte != null) Contexte.Logs.Info(LoadPack.StringFormat("Remise en banque imprimée : {0}", chemin));
        }
    }

    /// <summary>Imprimante des facturettes (la facture d'un ticket).</summary>
    public class PortFacturette : PortPeripherique
    {
        public PortFacturette() : base("facturette") { }

        public void PrintFacturette(ContexteMetier Contexte, MetierDebit Debit, MetierFacture Facture)
        {
            var d = new Document();
            d.Centre(Debit.MetierJourneeVente.GetNomMagasin()).Trait('=');
            d.Centre(LoadPack.StringFormat("FACTURE N° {0}", Facture.GetFactureNumero()));
            d.Trait();
            d.Ligne(Facture.GetFactureAcNom());
            d.Ligne(Facture.GetFactureAcAddr1());
            d.Ligne((Facture.GetFactureAcCodePoste() + " " + Facture.GetFactureAcVille()).Trim());
            d.Trait();
            d.Ligne(PortTicket.TexteTicket(Debit, false, 0));
            string chemin = Ecrire("facturette-" + Facture.GetFactureNoFacture(), d.ToString());
            if (chemin != null) Contexte.Logs.Info(LoadPack.StringFormat("Facturette imprimée : {0}", chemin));
        }
    }

    /// <summary>Imprimante de cartes (Eltron) : l'étiquette d'une carte prépayée interne.</summary>
    public class PortEltronCarte : PortPeripherique
    {
        public PortEltronCarte() : base("eltron") { }

        public void PrintEtiquetteCarteInterne(ContexteMetier Contexte, string No_CPCarte)
        {
            long no;
            if (!long.TryParse(No_CPCarte, NumberStyles.Integer, CultureInfo.InvariantCulture, out no)) return;
            MetierCPCarte carte = MetierCPCarte.LoadFromCPCarte(Contexte, no);
            var d = new Document();
            d.Centre(carte.MetierCPParam != null ? carte.MetierCPParam.GetLibelle() : LoadPack.Translate("Carte prépayée"));
            d.Centre(carte.GetCodeCode());
            if (carte.GetCPCarteNom().Length > 0) d.Centre(carte.GetCPCarteNom());
            Ecrire("carte-" + carte.GetCodeCode(), d.ToString());
        }
    }
}
