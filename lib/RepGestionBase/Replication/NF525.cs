using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LoadResources;
using logger;
using RepCommon;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Signature NF525 d'une facture, d'un duplicata, d'un ticket de caisse (ligvte) ou d'un grand total (grandticket, grandtotal,
    /// grandtotalperiode) (loi de finances 2016, art. 88), faite dans la transaction qui l'écrit.
    ///
    /// Les documents d'une table signés sur un nœud forment une chaîne (« facture:&lt;NUR&gt; », « ligvte:&lt;NUR&gt; »…) dont la dernière
    /// signature est gardée dans nf525_chaine, verrouillée (SELECT … FOR UPDATE) le temps de la signature : deux documents ne
    /// peuvent pas prendre la même précédente. La colonne signature du document reçoit « O|N \t précédente \t signature » :
    /// O pour le premier document de la chaîne (précédente vide), N ensuite.
    ///
    /// Données signées (séparées par des virgules, montants en centimes, taux en centièmes de %, dates aaaaMMjjHHmmss) :
    ///   facture :   montantpartaux, pvtttc, datecreation, numéro « année-NUR-compteur » (année de datecreation, codefacture &amp; 0x3FFF,
    ///               codefacture &gt;&gt; 14), type, sens, n_ligne, O|N, signature précédente ;
    ///   duplicata : numéro de la facture dupliquée, type_impression, ticket (rang de la réimpression), no_rev_user, heure, O|N,
    ///               signature précédente ;
    ///   ligvte (ticket) : montantpartaux, pvtttc, heure, numéro du ticket (Signature.FormatNF525DocumentTicket), V (vente) ou A
    ///               (annulation d'un ticket), n_ligne, O|N, signature précédente ;
    ///   duplicataticket (impression d'un ticket) : numéro du ticket, rang de l'impression (0 le ticket, puis les duplicatas), sans prix,
    ///               profil, heure, O|N, signature précédente ;
    ///   grands totaux : montantpartaux, gt, gtp, heurecloture, numéro (FormatNF525DocumentNoInterne du numéro de la ligne), O|N,
    ///               signature précédente.
    /// Signature : RSA 2048, PKCS#1 v1.5, SHA-256 des données en UTF-8, écrite en base64url sans remplissage. La clé est celle de la
    /// base pour le nœud : créée au premier document signé, gardée dans nf525_cle (clé privée et clé publique, empreinte SHA-256,
    /// NUR) ; toute signature se vérifie avec les clés publiques des nœuds et les données relues du document.
    ///
    /// Un document déjà signé ne l'est pas une deuxième fois : sa signature est vérifiée sur ses données actuelles (une
    /// facture dont seule la note change est réenregistrée) ; si elle ne correspond plus, l'écriture est refusée. Un document
    /// inséré dans cette transaction (son numéro donné par le réplicateur : la copie d'une facture modifiée ou annulée) est signé, quelle
    /// que soit la signature copiée.
    /// SQL : INSERT INTO nf525_chaine (chaine) VALUES (…) ON CONFLICT DO NOTHING ; SELECT derniere_signature FROM nf525_chaine
    /// WHERE chaine = … FOR UPDATE ; INSERT INTO nf525_cle … ON CONFLICT DO NOTHING ; lecture du document ;
    /// UPDATE facture SET signature = … WHERE no_facture = n ; UPDATE nf525_chaine SET derniere_signature = …, nombre = nombre + 1.
    /// </summary>
    public class InsSignerVente : Instruction
    {
        public readonly MagicField Document;

        /// <summary>Les tables dont les lignes sont signées.</summary>
        public static readonly string[] Tables = { "facture", "duplicata", "ligvte", "duplicataticket", "grandticket", "grandtotal", "grandtotalperiode" };

        public InsSignerVente(string Table, MagicField Document) : base(Table)
        {
            // Table is put into SQL as a table name and selects the layout of the signed data, so
            // only the listed tables are accepted.
            if (Array.IndexOf(Tables, Table) < 0)
                throw new ArgumentException(LoadPack.StringFormat("La table {0} n'a pas de signature NF525", Table));
            this.Document = Document;
        }

        public override void Executer(Replicateur Replicateur)
        {
            // IsMagicConnu tells whether the replicator gave the number in this transaction. Such
            // a row is signed again instead of verified.
            Signer(Replicateur, Table, Document.ValeurSQL(Replicateur), Replicateur.IsMagicConnu(Document.MagicID));
        }

        /// <summary>
        /// Signe la ligne No de la table dans sa chaîne ; une ligne déjà signée qui n'a pas été insérée dans cette transaction
        /// (Inseree faux) est vérifiée, et son écriture refusée si sa signature ne correspond plus à ses données.
        /// </summary>
        internal static void Signer(Replicateur Replicateur, string Table, string No, bool Inseree)
        {
            CleNF525 Cle = CleNF525.Obtenir(Replicateur);
            string Chaine = Table + ":" + Replicateur.NURCode.ToString(CultureInfo.InvariantCulture);
            Replicateur.NonQuery("INSERT INTO nf525_chaine (chaine) VALUES ('" + StringSQL.AddSlash(Chaine) + "') ON CONFLICT (chaine) DO NOTHING");
            // FOR UPDATE holds this chain row until the transaction ends, so a second signer of
            // the same chain waits and then reads the new last signature. The INSERT above makes
            // sure there is a row to lock even for the first document. A null value reads as "",
            // which marks the first document ("O").
            string Precedente = Convert.ToString(Replicateur.Scalar("SELECT derniere_signature FROM nf525_chaine WHERE chaine = '" + StringSQL.AddSlash(Chaine) + "' FOR UPDATE"), CultureInfo.InvariantCulture) ?? "";

            string Signee;
            string Donnees = DonneesDocument(Replicateur, Table, No, out Signee);
            if (!string.IsNullOrEmpty(Signee) && !Inseree)
            {
                string[] Parties = Signee.Split('\t');
                // The stored flag and previous signature are reused as they stand, not recomputed,
                // so an old document still verifies after its chain has moved on. Three
                // tab-separated parts are expected; base64url never contains a tab.
                if (Parties.Length != 3 || !CleNF525.Verifier(Replicateur, Donnees + "," + Parties[0] + "," + Parties[1], Parties[2]))
                    throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("La signature NF525 du document {0} {1} ne correspond plus à ses données : il ne peut pas être enregistré", Table, No));
                // A verified document leaves nf525_chaine untouched: the chain's last signature
                // and its count do not move.
                return;
            }
            string Premier = Precedente == "" ? "O" : "N";
            string Valeur = Cle.Signer(Donnees + "," + Premier + "," + Precedente);
            int Lignes = Replicateur.NonQuery(string.Format("UPDATE {0} SET signature = '{1}' WHERE no_{0} = {2}", Table, StringSQL.AddSlash(Premier + "\t" + Precedente + "\t" + Valeur), No));
            // Throwing here stops before the chain update below, so the chain never advances for a
            // row that was not written.
            if (Lignes != 1)
                throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le document {0} {1} à signer n'existe pas", Table, No));
            // This runs after the document update and in the same transaction. Document and chain
            // are therefore committed together or not at all.
            Replicateur.NonQuery("UPDATE nf525_chaine SET derniere_signature = '" + StringSQL.AddSlash(Valeur) + "', nombre = nombre + 1 WHERE chaine = '" + StringSQL.AddSlash(Chaine) + "'");
        }

        /// <summary>
        /// Vrai si la signature de la ligne No de la table correspond à ses données (avec les clés publiques du nœud qui l'a signée) ;
        /// Precedente reçoit la signature précédente qu'elle chaîne (vide pour la première de la chaîne).
        /// </summary>
        internal static bool Verifier(Replicateur Replicateur, string Table, string No, out string Precedente)
        {
            Precedente = null;
            string Signee;
            string Donnees = DonneesDocument(Replicateur, Table, No, out Signee);
            // A null signature splits into one part and fails as unsigned.
            string[] Parties = (Signee ?? "").Split('\t');
            if (Parties.Length != 3) return false;
            // Precedente is set before verification, so a caller can follow the chain even when
            // the signature fails.
            Precedente = Parties[1];
            return CleNF525.Verifier(Replicateur, Donnees + "," + Parties[0] + "," + Parties[1], Parties[2]);
        }

        static string Date(IDataRecord Ligne, int i)
        {
            // A null date gives an empty field.
            return Ligne.IsDBNull(i) ? "" : Ligne.GetDateTime(i).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        static string Numero(IDataRecord Ligne, int iDate, int iAnnee, int iCode)
        {
            // The year comes from datecreation if set, otherwise from annee, otherwise 0.
            int Annee = !Ligne.IsDBNull(iDate) ? Ligne.GetDateTime(iDate).Year : Ligne.IsDBNull(iAnnee) ? 0 : Convert.ToInt32(Ligne.GetValue(iAnnee), CultureInfo.InvariantCulture);
            long Code = Ligne.IsDBNull(iCode) ? 0 : Convert.ToInt64(Ligne.GetValue(iCode), CultureInfo.InvariantCulture);
            // The low 14 bits of the code are the NUR and the rest is the counter. Example: a code
            // of 49164 (3 × 16384 + 12) in year Y gives "Y-0012-000003".
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:0000}-{2:000000}", Annee, Code & 0x3FFF, Code >> 14);
        }

        static string Texte(IDataRecord Ligne, int i)
        {
            return Ligne.IsDBNull(i) ? "" : Convert.ToString(Ligne.GetValue(i), CultureInfo.InvariantCulture);
        }

        static string Montant(IDataRecord Ligne, int i)
        {
            // A null amount is signed as a formatted 0, while Texte gives an empty field.
            return RepGestionBase.Signature.FormatNF525DocumentDecimal(Ligne.IsDBNull(i) ? 0m : Convert.ToDecimal(Ligne.GetValue(i), CultureInfo.InvariantCulture));
        }

        /// <summary>Les données signées du document, sans la partie chaîne ; Signee : sa signature actuelle.</summary>
        static string DonneesDocument(Replicateur Replicateur, string Table, string No, out string Signee)
        {
            string Sql;
            switch (Table)
            {
                case "facture":
                    // The column order must match the indexes read in the callback below, with the
                    // signature last.
                    Sql = "SELECT f.montantpartaux, f.pvtttc, f.datecreation, f.annee, f.codefacture, f.type, f.sens, f.n_ligne, f.signature FROM facture AS f WHERE f.no_facture = " + No;
                    break;
                case "duplicata":
                    // LEFT JOIN: if the facture is missing, its columns are null and the number
                    // becomes "0-0000-000000" instead of failing.
                    Sql = "SELECT f.datecreation, f.annee, f.codefacture, d.type_impression, d.ticket, d.no_rev_user, d.heure, d.signature FROM duplicata AS d LEFT JOIN facture AS f ON (f.no_facture = d.no_facture) WHERE d.no_duplicata = " + No;
                    break;
                case "ligvte":
                    // A non-null no_ligvteann marks the cancellation of a ticket ("A"); otherwise
                    // it is a sale ("V").
                    Sql = "SELECT l.montantpartaux, l.pvtttc, l.heure, l.no_ligvte, l.no_ligvteann, l.n_ligne, l.signature FROM ligvte AS l WHERE l.no_ligvte = " + No;
                    break;
                case "duplicataticket":
                    Sql = "SELECT d.no_ligvte, d.ticket, d.sansprix, d.no_profil, d.heure, d.signature FROM duplicataticket AS d WHERE d.no_duplicataticket = " + No;
                    break;
                default:
                    // This covers grandticket, grandtotal and grandtotalperiode, which share the
                    // same columns.
                    Sql = string.Format("SELECT g.montantpartaux, g.gt, g.gtp, g.heurecloture, g.no_{0}, g.signature FROM {0} AS g WHERE g.no_{0} = {1}", Table, No);
                    break;
            }
            string Donnees = null, Signature = null;
            Replicateur.Lire(Sql, Ligne =>
            {
                switch (Table)
                {
                    case "facture":
                        // The field order and formatting here are the signed format. Changing any
                        // of them makes every stored signature of this table fail verification,
                        // because verification rebuilds these same data from the row.
                        Donnees = string.Join(",", Texte(Ligne, 0), Montant(Ligne, 1), Date(Ligne, 2), Numero(Ligne, 2, 3, 4), Texte(Ligne, 5), Texte(Ligne, 6), Texte(Ligne, 7));
                        Signature = Texte(Ligne, 8);
                        break;
                    case "duplicata":
                        Donnees = string.Join(",", Numero(Ligne, 0, 1, 2), Texte(Ligne, 3), Texte(Ligne, 4), Texte(Ligne, 5), Date(Ligne, 6));
                        Signature = Texte(Ligne, 7);
                        break;
                    case "ligvte":
                        Donnees = string.Join(",", Texte(Ligne, 0), Montant(Ligne, 1), Date(Ligne, 2),
                            RepGestionBase.Signature.FormatNF525DocumentTicket(Convert.ToInt64(Ligne.GetValue(3), CultureInfo.InvariantCulture)),
                            Ligne.IsDBNull(4) ? "V" : "A", Texte(Ligne, 5));
                        Signature = Texte(Ligne, 6);
                        break;
                    case "duplicataticket":
                        Donnees = string.Join(",", RepGestionBase.Signature.FormatNF525DocumentTicket(Convert.ToInt64(Ligne.GetValue(0), CultureInfo.InvariantCulture)),
                            Texte(Ligne, 1), Texte(Ligne, 2), Texte(Ligne, 3), Date(Ligne, 4));
                        Signature = Texte(Ligne, 5);
                        break;
                    default:
                        Donnees = string.Join(",", Texte(Ligne, 0), Montant(Ligne, 1), Montant(Ligne, 2), Date(Ligne, 3),
                            RepGestionBase.Signature.FormatNF525DocumentNoInterne(Convert.ToInt64(Ligne.GetValue(4), CultureInfo.InvariantCulture)));
                        Signature = Texte(Ligne, 5);
                        break;
                }
            });
            // Donnees stays null only when the query returned no row.
            if (Donnees == null)
                throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le document {0} {1} à signer n'existe pas", Table, No));
            Signee = Signature;
            return Donnees;
        }
    }

    /// <summary>
    /// Grand total NF525, calculé, écrit et signé dans la transaction qui clôt sa période :
    ///   Ticket(no_ligvte) : une ligne de grandticket pour le ticket (gt = son total pvtttc, montantpartaux le sien) ;
    ///   Journee(no_entvte) : une ligne de grandtotal pour la journée (gt = somme des tickets validés, par taux les lignes de vente) ;
    ///   Periode(magasin, caisse, début, fin) : une ligne de grandtotalperiode (gt = somme des grands totaux des journées de la période).
    /// gtp, le total perpétuel, est celui de la dernière ligne du nœud (no_x &amp; 16383 = NUR) plus gt : les lignes d'un nœud sont
    /// écrites une à une (verrou nommé « grandtotal:&lt;table&gt;:&lt;NUR&gt; »). La ligne est ensuite signée dans sa chaîne (InsSignerVente).
    /// Document reçoit le numéro de la ligne écrite.
    /// </summary>
    public class InsGrandTotalNF525 : Instruction
    {
        public readonly MagicField Source;
        public readonly MagicField Document;
        readonly long _No_Magasin;
        readonly int _Caisse;
        readonly DateTime _Debut, _Fin;

        InsGrandTotalNF525(string Table, MagicField Source, long No_Magasin, int Caisse, DateTime Debut, DateTime Fin) : base(Table)
        {
            this.Source = Source;
            this.Document = new MagicField("no_" + Table);
            _No_Magasin = No_Magasin;
            _Caisse = Caisse;
            _Debut = Debut;
            _Fin = Fin;
        }

        /// <summary>Le grand total du ticket (ligvte).</summary>
        public static InsGrandTotalNF525 Ticket(MagicField No_LigVte)
        {
            // Magasin, caisse and the dates are used only by Periode.
            return new InsGrandTotalNF525("grandticket", No_LigVte, 0, 0, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>Le grand total de la journée de ventes (entvte).</summary>
        public static InsGrandTotalNF525 Journee(MagicField No_EntVte)
        {
            return new InsGrandTotalNF525("grandtotal", No_EntVte, 0, 0, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>Le grand total des journées d'un magasin et d'une caisse, du jour Debut au jour Fin inclus.</summary>
        public static InsGrandTotalNF525 Periode(long No_Magasin, int Caisse, DateTime Debut, DateTime Fin)
        {
            // Only the day is kept from Debut and Fin, so the period is compared by day with both
            // ends inclusive.
            return new InsGrandTotalNF525("grandtotalperiode", null, No_Magasin, Caisse, Debut.Date, Fin.Date);
        }

        /// <summary>« taux:montant|… » (taux en centièmes de %, montants en centimes), par taux croissant, d'une requête (taxe1, montant).</summary>
        static string MontantParTaux(Replicateur Replicateur, string Sql)
        {
            List<string> Parties = new List<string>();
            Replicateur.Lire(Sql, Ligne =>
            {
                decimal Taxe = Ligne.IsDBNull(0) ? 1m : Convert.ToDecimal(Ligne.GetValue(0), CultureInfo.InvariantCulture);
                decimal Montant = Ligne.IsDBNull(1) ? 0m : Convert.ToDecimal(Ligne.GetValue(1), CultureInfo.InvariantCulture);
                Parties.Add(RepGestionBase.Signature.FormatNF525DocumentTaxe(Taxe) + ":" + RepGestionBase.Signature.FormatNF525DocumentDecimal(Montant));
            });
            // A query with no rows gives an empty string.
            return string.Join("|", Parties);
        }

        public override void Executer(Replicateur Replicateur)
        {
            string Nur = Replicateur.NURCode.ToString(CultureInfo.InvariantCulture);
            // Taken before reading the previous gtp. The read and the insert therefore happen
            // under the same per-table, per-node lock.
            Replicateur.Verrouiller("grandtotal:" + Table + ":" + Nur);

            decimal Gt = 0m;
            int NbTicket = 0;
            string MontantPartaux = "";
            string Colonnes, Valeurs;
            switch (Table)
            {
                case "grandticket":
                    {
                        string No = Source.ValeurSQL(Replicateur);
                        bool Trouve = false;
                        Replicateur.Lire("SELECT pvtttc, montantpartaux FROM ligvte WHERE no_ligvte = " + No, Ligne =>
                        {
                            Trouve = true;
                            Gt = Ligne.IsDBNull(0) ? 0m : Convert.ToDecimal(Ligne.GetValue(0), CultureInfo.InvariantCulture);
                            // The ticket's own montantpartaux is copied as stored, not recomputed.
                            MontantPartaux = Ligne.IsDBNull(1) ? "" : Ligne.GetString(1);
                        });
                        if (!Trouve)
                            throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le ticket {0} du grand total n'existe pas", No));
                        Colonnes = "no_ligvte";
                        Valeurs = No;
                        break;
                    }
                case "grandtotal":
                    {
                        string No = Source.ValeurSQL(Replicateur);
                        // This ticket filter must stay the same in both queries, so that gt and
                        // the per-rate split count the same tickets.
                        const string Tickets = "FROM ligvte AS l WHERE l.no_entvte = {0} AND l.flag & 1 = 0 AND l.quarantaine = 0";
                        // COALESCE and COUNT always return one row, so a day without tickets gives
                        // gt 0 and 0 tickets.
                        Replicateur.Lire("SELECT COALESCE(SUM(l.pvtttc), 0), COUNT(*) " + string.Format(Tickets, No), Ligne =>
                        {
                            Gt = Convert.ToDecimal(Ligne.GetValue(0), CultureInfo.InvariantCulture);
                            NbTicket = Convert.ToInt32(Ligne.GetValue(1), CultureInfo.InvariantCulture);
                        });
                        MontantPartaux = MontantParTaux(Replicateur, "SELECT d.taxe1, SUM(d.pvtttc) FROM detvte AS d JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) " +
                            "WHERE l.no_entvte = " + No + " AND l.flag & 1 = 0 AND l.quarantaine = 0 AND d.quarantaine = 0 GROUP BY d.taxe1 ORDER BY d.taxe1");
                        Colonnes = "no_entvte, nb_ticket, code_grandtotal";
                        // The subquery writes code_grandtotal as the sale date in YYYYMMDD, a
                        // dash, then the caisse.
                        Valeurs = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, (SELECT to_char(date_vte, 'YYYYMMDD') || '-' || caisse FROM entvte WHERE no_entvte = {0})", No, NbTicket);
                        break;
                    }
                default:
                    {
                        string Jours = string.Format(CultureInfo.InvariantCulture, "e.no_magasin = {0} AND e.caisse = {1} AND e.date_vte >= '{2}' AND e.date_vte <= '{3}' AND e.quarantaine = 0",
                            _No_Magasin, _Caisse, StringSQL.FormatSQLDate(_Debut), StringSQL.FormatSQLDate(_Fin));
                        Replicateur.Lire("SELECT COALESCE(SUM(g.gt), 0), COALESCE(SUM(g.nb_ticket), 0) FROM grandtotal AS g JOIN entvte AS e ON (e.no_entvte = g.no_entvte) WHERE " + Jours, Ligne =>
                        {
                            Gt = Convert.ToDecimal(Ligne.GetValue(0), CultureInfo.InvariantCulture);
                            NbTicket = Convert.ToInt32(Ligne.GetValue(1), CultureInfo.InvariantCulture);
                        });
                        MontantPartaux = MontantParTaux(Replicateur, "SELECT d.taxe1, SUM(d.pvtttc) FROM detvte AS d JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) " +
                            "JOIN entvte AS e ON (e.no_entvte = l.no_entvte) WHERE " + Jours + " AND l.flag & 1 = 0 AND l.quarantaine = 0 AND d.quarantaine = 0 GROUP BY d.taxe1 ORDER BY d.taxe1");
                        Colonnes = "no_magasin, caisse, date_debut, date_fin, nb_ticket, code_grandtotalperiode";
                        // The code is Debut's month as yyyyMM, a dash, then the caisse; for caisse
                        // 3 it ends in "-3".
                        Valeurs = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, '{2}', '{3}', {4}, '{5:yyyyMM}-{1}'", _No_Magasin, _Caisse,
                            StringSQL.FormatSQLDate(_Debut), StringSQL.FormatSQLDate(_Fin), NbTicket, _Debut);
                        break;
                    }
            }

            // The mask keeps only this node's rows: with BitsNUR 14 it is 16383, the low bits that
            // hold the NUR. The newest closure wins, and ties go to the highest number. With no
            // earlier row, Precedent is null and gtp starts from 0.
            object Precedent = Replicateur.Scalar(string.Format("SELECT gtp FROM {0} WHERE no_{0} & {1} = {2} ORDER BY heurecloture DESC, no_{0} DESC LIMIT 1",
                Table, (1 << Replicateur.BitsNUR) - 1, Nur));
            // Example: a previous gtp of 1000.00 plus a gt of 250.50 gives 1250.50.
            decimal Gtp = (Precedent == null ? 0m : Convert.ToDecimal(Precedent, CultureInfo.InvariantCulture)) + Gt;
            object No_Document = Replicateur.Scalar(string.Format(CultureInfo.InvariantCulture,
                "INSERT INTO {0} (no_{0}, gt, gtp, heurecloture, montantpartaux, {1}) VALUES ({2}, {3}, {4}, date_trunc('second', localtimestamp), '{5}', {6}) RETURNING no_{0}",
                Table, Colonnes, Replicateur.ExpressionNo_Interne, Gt, Gtp, StringSQL.AddSlash(MontantPartaux), Valeurs));
            long No_Ligne = Convert.ToInt64(No_Document, CultureInfo.InvariantCulture);
            // Document gets the new number before signing, so later instructions can refer to the
            // row.
            Replicateur.SetMagic(Document.MagicID, No_Ligne, Table, "no_" + Table);
            // Inseree is true because the row is new and has no signature to verify.
            InsSignerVente.Signer(Replicateur, Table, No_Ligne.ToString(CultureInfo.InvariantCulture), true);
        }
    }

    /// <summary>
    /// La clé RSA (2048 bits) qui signe les documents NF525 d'une base sur un nœud (voir InsSignerVente). Elle est propre à la base :
    /// créée au premier document signé sur le nœud, dans la transaction qui le signe (verrou nommé « nf525_cle:&lt;NUR&gt; » : deux
    /// signatures ne créent pas deux clés), et gardée dans nf525_cle avec sa clé publique. Les signatures se vérifient avec toutes les
    /// clés publiques de nf525_cle (celles des autres nœuds et celles d'avant aussi).
    /// </summary>
    internal class CleNF525
    {
        static readonly object _Sync = new object();
        /// <summary>
        /// Parsed keys are shared across threads and keyed by their private XML. Entries are never
        /// removed.
        /// </summary>
        static readonly Dictionary<string, CleNF525> _Cles = new Dictionary<string, CleNF525>();

        readonly RSACryptoServiceProvider _Rsa;
        readonly string _Publique;
        readonly string _Empreinte;

        CleNF525(RSACryptoServiceProvider Rsa)
        {
            _Rsa = Rsa;
            _Publique = Rsa.ToXmlString(false);
            _Empreinte = Empreinte(_Publique);
        }

        static string Empreinte(string Publique)
        {
            using (SHA256 Sha = SHA256.Create())
                return BitConverter.ToString(Sha.ComputeHash(Encoding.UTF8.GetBytes(Publique))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>La clé du nœud, lue dans nf525_cle, ou créée et écrite si le nœud n'en a pas encore.</summary>
        public static CleNF525 Obtenir(Replicateur Replicateur)
        {
            string Nur = Replicateur.NURCode.ToString(CultureInfo.InvariantCulture);
            // The first read is done without the lock, so the usual case, where a key exists,
            // takes no lock. When several keys exist, the oldest is chosen, with the fingerprint
            // breaking ties, so every call picks the same one.
            string Privee = Convert.ToString(Replicateur.Scalar("SELECT cle_privee FROM nf525_cle WHERE nur = " + Nur + " AND cle_privee IS NOT NULL ORDER BY date_creation, empreinte LIMIT 1"), CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(Privee))
            {
                Replicateur.Verrouiller("nf525_cle:" + Nur);
                // Read again under the lock: a concurrent transaction may have created the key in
                // between. Without this, the node could end up with two keys.
                Privee = Convert.ToString(Replicateur.Scalar("SELECT cle_privee FROM nf525_cle WHERE nur = " + Nur + " AND cle_privee IS NOT NULL ORDER BY date_creation, empreinte LIMIT 1"), CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(Privee))
                {
                    using (RSACryptoServiceProvider Nouvelle = new RSACryptoServiceProvider(2048))
                    {
                        Privee = Nouvelle.ToXmlString(true);
                        string Publique = Nouvelle.ToXmlString(false);
                        Replicateur.NonQuery(string.Format(CultureInfo.InvariantCulture,
                            "INSERT INTO nf525_cle (empreinte, nur, cle_publique, cle_privee) VALUES ('{0}', {1}, '{2}', '{3}')",
                            Empreinte(Publique), Nur, StringSQL.AddSlash(Publique), StringSQL.AddSlash(Privee)));
                    }
                    Replicateur.Contexte.Logs.Info(LoadPack.StringFormat("Clé de signature NF525 créée pour le nœud {0} de la base", Nur));
                }
            }
            lock (_Sync)
            {
                CleNF525 Cle;
                // _Sync guards the dictionary only. Signing is serialized per key in Signer.
                if (!_Cles.TryGetValue(Privee, out Cle))
                {
                    RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider();
                    Rsa.FromXmlString(Privee);
                    // A stored key without private parameters cannot sign, so it is refused here
                    // rather than failing at SignData.
                    if (Rsa.PublicOnly)
                        throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("La clé de signature NF525 du nœud {0} n'a pas de partie privée", Nur));
                    Cle = new CleNF525(Rsa);
                    _Cles[Privee] = Cle;
                }
                return Cle;
            }
        }

        static string Base64Url(byte[] Octets)
        {
            // A 2048-bit signature is 256 bytes: 344 base64 characters including "==", stored as
            // 342 characters.
            return Convert.ToBase64String(Octets).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] DepuisBase64Url(string Texte)
        {
            string B = Texte.Replace('-', '+').Replace('_', '/');
            // Restores the padding: 342 % 4 = 2 adds "==", and a multiple of 4 adds none. A length
            // with remainder 1 stays invalid and throws FormatException.
            return Convert.FromBase64String(B + new string('=', (4 - B.Length % 4) % 4));
        }

        public string Signer(string Donnees)
        {
            // The instance comes from the shared cache, so concurrent signatures with the same key
            // are serialized.
            lock (_Rsa)
                return Base64Url(_Rsa.SignData(Encoding.UTF8.GetBytes(Donnees), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>Vrai si la signature est celle des données par l'une des clés publiques des nœuds de la base (nf525_cle).</summary>
        public static bool Verifier(Replicateur Replicateur, string Donnees, string Valeur)
        {
            byte[] Octets;
            // A malformed value is reported as a failed verification, not as an exception.
            try { Octets = DepuisBase64Url(Valeur); }
            catch (FormatException) { return false; }
            byte[] Texte = Encoding.UTF8.GetBytes(Donnees);
            List<string> Publiques = new List<string>();
            // Every stored public key is tried, for all nodes and older keys alike. The first
            // match wins. An empty table gives false.
            Replicateur.Lire("SELECT cle_publique FROM nf525_cle ORDER BY nur, date_creation",
                Ligne => Publiques.Add(Ligne.GetString(0)));
            foreach (string Publique in Publiques)
                using (RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider())
                {
                    Rsa.FromXmlString(Publique);
                    if (Rsa.VerifyData(Texte, Octets, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return true;
                }
            return false;
        }
    }
}
