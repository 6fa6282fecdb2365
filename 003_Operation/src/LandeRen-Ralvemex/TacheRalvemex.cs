/*
 * Runs a scheduled export that, depending on four configuration switches, writes up to four
 * fixed-width ASCII files and then mails them together. The four files cover article rows, order
 * lines from detcde, store movement lines from mvtdet and lines from si_detcdecli. Each enabled
 * block reads a per-export file counter through ReturnCptFile, builds a query, and attaches a
 * DatasTraitment handler that streams the rows into a temporary file between a D header and an F
 * trailer. After closing the file, each handler stores the counter back with SauveCptFile; the
 * three order-like blocks also send queued tag updates to the replicator in batches. Temps and
 * Jointes grow in step, so each temporary path pairs with its attachment name when SendFiles runs,
 * and the finally block in Run deletes every collected temporary path.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Collections.Generic;

using TemplateObjet;
using TemplateObjet.API;
using LoadResources;
using ralrifen_Systeme.Utilitaire;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace evleNex
{
    /// <summary>
    /// Cron task driven by a CronArgsRalvemex argument object, read here through _Configuration.
    /// Run holds all the export logic, and the private helpers handle counters, padding, quoting
    /// and replication.
    /// </summary>
    public class TacheRalvemex : CronTacheWithArgs<CronArgsRalvemex>
    {
        /// <summary>
        /// The two prefixes a type 1 code must start with to be chosen as an article barcode. Every
        /// query compares substr(code, 1, Length) against each prefix, so changing a prefix's
        /// length also changes the compared length.
        /// </summary>
        private string DebutCode = "88";
        private string AutreDebutCode = "3663665";

        private Dictionary<string, string> _DicLibelle = new Dictionary<string, string>();

        public TacheRalvemex()
        {
        }

        /// <summary>
        /// Each export block is independent and guarded by its own configuration flag, so any
        /// subset may run. With no flag set, Temps and Jointes stay empty and SendFiles is still
        /// called with empty arrays.
        /// </summary>
        protected override void Run(RepGestionBase.ContexteReplicateur ctx, ralrifen_Systeme.Utilitaire.CronTache.CronTacheRunOutArgs OutArgs)
        {
            // Set before any work. An exception thrown later still leaves Run through the finally
            // below, which removes the temporary files.
            OutArgs.IsError = false;

            // Declared outside the try so the finally can delete every temporary path added by the
            // blocks that got far enough to add one.
            List<string> Temps = new List<string>();

            try
            {

                // Attachment names, appended right after the matching path in Temps, so index i of
                // both lists describes the same export.
                List<string> Jointes = new List<string>();
                IDbConnection SqlConnection = ctx.SqlConnection;
                ProgressTraitment Source = ctx.ProgressTraitment;

                if (_Configuration.ExportArticle)
                {
                    // The next file number for the article export, already incremented and kept
                    // within 1..999999 by ReturnCptFile. It is written back only inside the
                    // handler, after the file has been produced.
                    int cptfile = ReturnCptFile("ralvemexcptarticle", SqlConnection, Source);

                    //le nombre de fichier ne peut pas dépassé 6 chiffre
                    StringBuilder sqlcmd = new StringBuilder();
                    // The selected columns are read by position in the handler, so their order
                    // here must match the GetString indexes below: barcode, model code, niveau2
                    // label, size label, model label, categorie4 label, categorie3 label.
                    sqlcmd.Append("SELECT ");
                    sqlcmd.Append("barre.code, ");
                    sqlcmd.Append("m.code_modele, n2.libelle, lt.libelle, m.libelle, ");
                    sqlcmd.Append("c4.libelle, ");
                    sqlcmd.Append("c3.libelle ");
                    sqlcmd.Append("FROM article AS a ");
                    sqlcmd.Append("LEFT JOIN critmod as cm ON (a.no_critmod = cm.no_critmod) ");
                    sqlcmd.Append("LEFT JOIN niveau2 as n2 ON (n2.no_niveau2 = cm.no_niveau2) ");
                    sqlcmd.Append("LEFT JOIN modele AS m ON (m.no_modele = cm.no_modele) ");
                    sqlcmd.Append("LEFT JOIN categorie3 as c3 ON (c3.no_categorie3 = m.no_categorie3) ");
                    sqlcmd.Append("LEFT JOIN categorie4 as c4 ON (c4.no_categorie4 = m.no_categorie4) ");
                    sqlcmd.Append("LEFT JOIN libtaille as lt ON (lt.no_libtaille = a.no_libtaille) ");
                    // Builds one barcode per (no_critmod, no_libtaille) pair: type 1 codes
                    // matching either prefix are sorted descending, accumulated into an array, and
                    // element 1 of that array is kept.
                    sqlcmd.Append("LEFT JOIN (");
                    sqlcmd.Append("SELECT  (array_accum(bar.code) :: character(30)[])[1] as code, bar.no_critmod, bar.no_libtaille ");
                    sqlcmd.Append("FROM (SELECT c.code, cc.no_critmod, cc.no_libtaille ");
                    sqlcmd.Append("FROM code AS c ");
                    sqlcmd.Append("LEFT JOIN critcode cc ON (c.no_code = cc.no_code) ");
                    sqlcmd.AppendFormat("WHERE c.type = 1 AND (substr(c.code, 1, {0}) = '{1}' or substr(c.code, 1, {2}) = '{3}') ", DebutCode.Length, DebutCode, AutreDebutCode.Length, AutreDebutCode);
                    sqlcmd.Append("ORDER BY c.code desc ");
                    sqlcmd.Append(") AS bar ");
                    sqlcmd.Append("GROUP BY bar.no_critmod, bar.no_libtaille");
                    sqlcmd.Append(") AS barre ON(barre.no_libtaille = a.no_libtaille AND barre.no_critmod = a.no_critmod) ");
                    // Restricts rows to the configured store, and the IS NOT NULL test drops any
                    // article that has no matching barcode. _EchapperSql doubles single quotes so
                    // the store value stays inside its SQL literal.
                    sqlcmd.AppendFormat("WHERE a.no_magasin = '{0}' AND barre.code IS NOT NULL", _EchapperSql(_Configuration.No_Magasin));

                    string tmpFilename = ctx.GetTempFilename();

                    // Six-digit zero-padded name, for example counter 42 gives DA000042. Since
                    // ReturnCptFile keeps the counter between 1 and 999999, the number part is
                    // always exactly six digits.
                    string NomFile = string.Format("DA{0:000000}", cptfile);

                    SQLDirectReader Requete = new SQLDirectReader(SqlConnection, sqlcmd.ToString());
                    // The whole file is written inside this handler. Everything after
                    // Requete.Execute assumes the handler has already produced tmpFilename.
                    Requete.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        // append is false, so any existing content of the temporary file is
                        // overwritten. ASCII encoding turns characters outside 7-bit ASCII, such
                        // as accented letters, into '?'.
                        StreamWriter sw = new StreamWriter(tmpFilename, false, Encoding.ASCII);
                        try
                        {
                            DateTime now = DateTime.Now;
                            // Starts at 2 to count the header and trailer lines, so the trailer
                            // reports the file's total line count. For example, 3 articles give 2
                            // + 3 × 2 = 8, matching 1 header, 6 records and 1 trailer.
                            int cptlig = 2;
                            StringBuilder temp = new StringBuilder();
                            temp.Append("D");
                            temp.Append(NomFile.PadRight(20));
                            // Fourteen digits, year to second. now is captured once, so the header
                            // and trailer carry the same timestamp.
                            temp.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(temp.ToString());

                            while (SqlDataResult.DataReader.Read())
                            {
                                Reader.CancelCheck();
                                string numBarre = SqlDataResult.DataReader.GetString(0);
                                string data2 = SqlDataResult.DataReader.GetString(1);
                                string data3 = SqlDataResult.DataReader.GetString(2);
                                // Column 4 (model label) goes to data4 and column 3 (size label)
                                // to data5. The 35-character field below therefore combines model
                                // code, niveau2 label and size label, while the 70-character field
                                // holds the model label.
                                string data4 = SqlDataResult.DataReader.GetString(4);
                                string data5 = SqlDataResult.DataReader.GetString(3);
                                string data12 = SqlDataResult.DataReader.GetString(5);
                                string data11 = SqlDataResult.DataReader.GetString(6);


                                // ReturnNum keeps the leading signed digits of the categorie3
                                // label, skipping spaces, and returns 0 when none parse. That
                                // value is written in the last of the five 9-digit numeric fields.
                                int Prix1 = ReturnNum(data11);
                                int Prix2 = 0;
                                int Prix3 = 0;
                                int Prix4 = 0;

                                // The categorie4 label is split on 'x' or 'X' into up to three
                                // numbers. For example "30x40x50" gives Prix3 30, Prix2 40 and
                                // Prix4 50, and a label with no separator fills only Prix3. Split
                                // always returns at least one element, so the first test always
                                // passes.
                                string[] splitted = data12.Split(new char[] { 'x', 'X' });
                                if (splitted.Length > 0)
                                {
                                    Prix3 = ReturnNum(splitted[0]);
                                }
                                if (splitted.Length > 1)
                                {
                                    Prix2 = ReturnNum(splitted[1]);
                                }
                                if (splitted.Length > 2)
                                {
                                    Prix4 = ReturnNum(splitted[2]);
                                }

                                // Article record made of fixed pieces:
                                // 3+1+5+16+35+70+210+8+5+10+45+45+60+1 = 514 characters ending in
                                // 'X'. The width holds while each price fits in 9 digits, since
                                // PadLeft only pads and never truncates.
                                temp = new StringBuilder();
                                temp.Append("RAE");
                                temp.Append("M");
                                temp.Append(_PadRight(_Configuration.CodeSociete, 5));
                                temp.Append(_PadRight(numBarre, 16));
                                // SansChaineVide combines model code, niveau2 label and size
                                // label. _PadRight then forces the result to exactly 35
                                // characters, cutting anything longer.
                                temp.Append(_PadRight(FormatString.SansChaineVide(new string[] { data2, data3, data5 }), 35));
                                temp.Append(_PadRight(data4, 70));
                                temp.Append("".PadRight(70));
                                temp.Append("".PadRight(70));
                                temp.Append("".PadRight(70));
                                temp.Append("1"); //code statut 
                                temp.Append("0"); //code matiere
                                temp.Append("0"); //Top tva sur marge article d'occasion
                                temp.Append("0"); //Code mode de calcul du prix TTC = TarifTTC
                                temp.Append("0");//Type unité de gestion du prix catalogue
                                temp.Append("1"); //Type insertion en composée ou directe 0 =composée, 1 = directe
                                temp.Append("0");
                                temp.Append("A");
                                temp.Append("0".PadLeft(5, '0'));//code fournisseur principal
                                temp.Append("0".PadLeft(10, '0'));//code fa TVA vente
                                // The numeric fields are written in the order Prix3, Prix2, Prix4,
                                // a zero field, then Prix1, not in the order the variables are
                                // numbered.
                                temp.Append(Prix3.ToString().PadLeft(9, '0'));
                                temp.Append(Prix2.ToString().PadLeft(9, '0'));
                                temp.Append(Prix4.ToString().PadLeft(9, '0'));
                                temp.Append("0".PadLeft(9, '0'));
                                temp.Append(Prix1.ToString().PadLeft(9, '0'));
                                temp.Append("".PadLeft(15));//prix d'achat HT 
                                temp.Append("".PadLeft(15));//Coefficient
                                temp.Append("".PadLeft(15));
                                temp.Append("".PadLeft(60));
                                temp.Append("X");
                                sw.WriteLine(temp.ToString());
                                cptlig++;

                                // Second record for the same article: the barcode appears twice,
                                // once in a 16-character field and once in a 35-character field,
                                // giving a 91-character line ending in 'X'. Each article row
                                // therefore adds 2 to cptlig.
                                temp = new StringBuilder();
                                temp.Append("RAB");
                                temp.Append("M");
                                temp.Append(_PadRight(_Configuration.CodeSociete, 5));
                                temp.Append(_PadRight(numBarre, 16));
                                temp.Append(_PadRight(numBarre, 35));
                                temp.Append("".PadLeft(30));
                                temp.Append("X");
                                sw.WriteLine(temp.ToString());
                                cptlig++;
                            }

                            // Trailer: 'F', the line count as nine digits, then the same timestamp
                            // as the header. With no rows it reads 000000002, for the header and
                            // trailer alone.
                            StringBuilder End = new StringBuilder();
                            End.Append("F");
                            End.Append(String.Format("{0:000000000}", cptlig));
                            End.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(End.ToString());
                        }
                        finally
                        {
                            
                            // Closing in finally releases the file handle even if reading fails
                            // midway, so the cleanup in Run can still delete the file.
                            sw.Close();
                        }
                        // Reached only when writing completed without an exception. A failed write
                        // therefore does not advance the stored counter, and the next run reuses
                        // the same file number.
                        SauveCptFile(ctx, cptfile, "ralvemexcptarticle");
                    };
                    // Runs the query and the handler above, passing the progress object through.
                    Requete.Execute(Source);

                    // Added after Execute, keeping Temps and Jointes aligned by index. The
                    // attachment is named NomFile plus ".Txt", not after the temporary path.
                    Temps.Add(tmpFilename);
                    Jointes.Add(NomFile + ".Txt");

                    ctx.Logs.NF525.Audit110_ExportationDonnees(String.Format("Exportation des articles SED dans le fichier : {0}", NomFile + ".Txt"));
                }
                if (_Configuration.ExportCde)
                {
                    // Same counter mechanism as the article export, under its own params_base key,
                    // so order files are numbered independently.
                    int cptfile = ReturnCptFile("ralvemexcptcde", SqlConnection, Source);

                    //le nombre de fichier ne peut pas dépassé 6 chiffre
                    StringBuilder sqlcmd = new StringBuilder();
                    sqlcmd.Append("SELECT ");
                    sqlcmd.Append("barre.code, ");
                    // The quantity is what remains to deliver: ordered minus delivered minus
                    // cancelled. For example 10 − 4 − 1 = 5. min(l.date_liv) is needed because the
                    // query groups rows.
                    sqlcmd.Append("e.no_entcde, min(l.date_liv), l.no_ligcde, d.qt_cde - d.qt_liv - d.qt_ann, e.tag  ");
                    sqlcmd.Append("FROM detcde AS d ");
                    sqlcmd.Append("LEFT JOIN ligcde AS l ON(l.no_ligcde = d.no_ligcde) ");
                    sqlcmd.Append("LEFT JOIN entcde AS e ON(l.no_entcde = e.no_entcde) ");
                    sqlcmd.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                    sqlcmd.Append("LEFT JOIN critmod as cm ON (a.no_critmod = cm.no_critmod) ");
                    sqlcmd.Append("LEFT JOIN (");
                    sqlcmd.Append("SELECT  (array_accum(bar.code) :: character(30)[])[1] as code, bar.no_critmod, bar.no_libtaille ");
                    sqlcmd.Append("FROM (SELECT c.code, cc.no_critmod, cc.no_libtaille ");
                    sqlcmd.Append("FROM code AS c ");
                    sqlcmd.Append("LEFT JOIN critcode cc ON (c.no_code = cc.no_code) ");
                    sqlcmd.AppendFormat("WHERE c.type = 1 AND (substr(c.code, 1, {0}) = '{1}' or substr(c.code, 1, {2}) = '{3}') ", DebutCode.Length, DebutCode, AutreDebutCode.Length, AutreDebutCode);
                    sqlcmd.Append("ORDER BY c.code desc ");
                    sqlcmd.Append(") AS bar ");
                    sqlcmd.Append("GROUP BY bar.no_critmod, bar.no_libtaille");
                    sqlcmd.Append(") AS barre ON(barre.no_libtaille = a.no_libtaille AND barre.no_critmod = a.no_critmod) ");
                    // Keeps lines of the configured store that have a barcode and maj = 2 and
                    // whose low two flag_type bits are 0 or 1 (flag_type 5 passes, 6 does not).
                    // Their header date must also be at least NJour days after now, or their tag
                    // must be empty, so untagged orders are always picked up.
                    sqlcmd.AppendFormat("WHERE e.no_magasin = '{0}' AND barre.code IS NOT NULL AND maj = 2 AND ((flag_type & 3) = 0 OR (flag_type & 3) = 1) and (e.date_ent - interval '{1} day' >= now() OR e.tag = '') ", _EchapperSql(_Configuration.No_Magasin), _EchapperSql(_Configuration.NJour));
                    // Including d.no_detcde in the grouping keeps each detail row separate while
                    // still allowing the min aggregate. The ORDER BY keeps each order's lines
                    // together, which the header logic in the handler depends on.
                    sqlcmd.Append("GROUP BY barre.code, e.no_entcde, l.no_ligcde, d.qt_cde - d.qt_liv - d.qt_ann, d.no_detcde, e.tag ");
                    sqlcmd.Append("ORDER BY e.no_entcde, l.no_ligcde, d.no_detcde ");
                    string tmpFilename = ctx.GetTempFilename();

                    string NomFile = string.Format("DR{0:000000}", cptfile);
                    // Collects tag updates while rows are read. They are sent only after the file
                    // is closed and the counter saved.
                    Instructions ins = new Instructions();

                    SQLDirectReader Requete = new SQLDirectReader(SqlConnection, sqlcmd.ToString());
                    Requete.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        StreamWriter sw = new StreamWriter(tmpFilename, false, Encoding.ASCII);
                        try
                        {
                            DateTime now = DateTime.Now;
                            int cptlig = 2;
                            StringBuilder temp = new StringBuilder();
                            temp.Append("D");
                            temp.Append(NomFile.PadRight(20));
                            temp.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(temp.ToString());

                            // Identifier of the order whose header was last written. It starts
                            // empty, so the first row always produces a header.
                            string cdeEnCours = "";
                            StringBuilder LC;

                            while (SqlDataResult.DataReader.Read())
                            {
                                Reader.CancelCheck();
                                string numBarre = SqlDataResult.DataReader.GetString(0);
                                string numcde = SqlDataResult.DataReader.GetString(1);
                                // Order identifiers are the database numbers prefixed with "C",
                                // for example order 1234 becomes C1234.
                                string idnumcde = "C" + numcde;
                                DateTime datecde = SqlDataResult.DataReader.GetDateTime(2);
                                string idnumcdeLig = "C" + SqlDataResult.DataReader.GetString(3);
                                int qte = SqlDataResult.DataReader.GetInt32(4);
                                string tagCli = SqlDataResult.DataReader.GetString(5);
                                // Lignes de commande 
                        
                                LC = null;
                                // One RPE header per order. This works only because rows arrive
                                // sorted by e.no_entcde; if an order's lines were not contiguous,
                                // its header would be written again.
                                if (cdeEnCours != idnumcde)
                                {
                                    LC = new System.Text.StringBuilder();
                                    LC.Append("RPE");
                                    LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                    LC.Append("RCP");
                                    LC.Append(_PadRight(idnumcde, 20));
                                    LC.Append(" ");
                                    LC.Append("".PadRight(13));
                                    LC.Append("".PadRight(13));
                                    LC.AppendFormat("{0:0000}{1:00}{2:00}", datecde.Year, datecde.Month, datecde.Day); ;
                                    LC.Append("".PadLeft(100));
                                    LC.Append("X");
                                    sw.WriteLine(LC.ToString());
                                    cptlig++;
                                    cdeEnCours = idnumcde;

                                    // An order whose tag is still empty gets an update setting tag
                                    // to the lowercased identifier, for example "c1234". Once
                                    // tagged, it matches the WHERE clause only through the date
                                    // condition.
                                    if (tagCli == "")// Si le tag n'est pas remplis on le fait 
                                    {
                                        Field[] DestinationFields = new Field[] { new Field("tag", idnumcde.ToLower()) };
                                        ins.Add(new InstructionUpdate("entcde", DestinationFields, numcde));
                                    }
                                }

                                // One RPL line per detail row, carrying the order id, the
                                // "C"-prefixed line id, the barcode and the remaining quantity.
                                LC = new System.Text.StringBuilder();
                                LC.Append("RPL");
                                LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                LC.Append("RCP");
                                LC.Append(_PadRight(idnumcde, 20));
                                LC.Append(_PadRight(idnumcdeLig, 20));
                                LC.Append(_PadRight(numBarre, 16));
                                LC.Append("STD");
                                // Positive values become nine zero-padded digits, negatives a
                                // minus sign and eight digits, and zero nine zeros. For example 5
                                // gives 000000005 and −3 gives -00000003, so the field stays nine
                                // characters wide within that range.
                                LC.Append(String.Format("{0:000000000;-00000000;000000000}", qte));
                                LC.Append("0".PadLeft(9, '0'));
                                LC.Append("0".PadLeft(9, '0'));
                                LC.Append("0".PadLeft(9, '0'));
                                LC.Append("".PadLeft(30));
                                LC.Append("".PadLeft(30));
                                LC.Append("X");
                                sw.WriteLine(LC.ToString());
                                cptlig++;
                            }

                            StringBuilder End = new StringBuilder();
                            End.Append("F");
                            End.Append(String.Format("{0:000000000}", cptlig));
                            End.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(End.ToString());
                        }
                        finally
                        {     
                            sw.Close();
                        }
                        // Saved after the file is complete, and before the tag updates below are
                        // sent.
                        SauveCptFile(ctx, cptfile, "ralvemexcptcde");

                        // Tag updates go to the replicator in chunks. A chunk is flushed when it
                        // goes over 40, so each full chunk holds 41 instructions; for example 100
                        // updates go out as 41, 41 and 18.
                        Instructions i = new Instructions();
                        foreach (Instruction instruct in ins)
                        {
                            i.Add(instruct);
                            if (i.Count > 40)
                            {
                                SendToReplicateur(ctx, i, RepPriorities.LowDeffered);                    
                                i.Clear();
                            }
                        }
                        // Sends whatever remains after the loop, so no queued update is dropped
                        // when the total is not a multiple of 41.
                        if (i.Count > 0)
                        {
                            SendToReplicateur(ctx, i, RepPriorities.LowDeffered);                    
                            i.Clear();
                        }
                    };
                    Requete.Execute(Source);

                    Temps.Add(tmpFilename);
                    Jointes.Add(NomFile + ".Txt");

                    ctx.Logs.NF525.Audit110_ExportationDonnees(String.Format("Exportation des commandes SED dans le fichier : {0}", NomFile + ".Txt"));
                }

                if (_Configuration.ExportTranfert)
                {
                    // Transfer export with its own counter key and a DO file prefix.
                    int cptfile = ReturnCptFile("ralvemexcpttra", SqlConnection, Source);
                    //le nombre de fichier ne peut pas dépassé 6 chiffre
                    StringBuilder sqlcmd = new StringBuilder();
                    sqlcmd.Append("SELECT ");
                    sqlcmd.Append("barre.code, ");
                    // Besides the movement, line, detail quantity and barcode, the query reads the
                    // address fields of the magasin joined on mm.no_magasin, so the OPE header
                    // below shows that store's name and address.
                    sqlcmd.Append("mm.no_mvtmagasin, min(mm.datevaleur), l.no_mvtlig, d.qt_cde - d.qt_a, ");
                    sqlcmd.Append("ma.t_nomsociete, ma.adresse1, ma.adresse2, ma.adresse3, ma.code_postal, ma.ville, ma.tel1, ma.mail1,  ");
                    sqlcmd.Append("e.libelle, l.code_ligne, mo.code_modele, n2.libelle,lt.libelle, ma.code_magasin, mm.tag, p.codeiso ");
                    sqlcmd.Append("FROM mvtdet AS d ");
                    sqlcmd.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
                    sqlcmd.Append("LEFT JOIN mvtmagasin AS mm ON(l.no_mvtmagasin = mm.no_mvtmagasin) ");
                    sqlcmd.Append("LEFT JOIN mvtent AS e ON(mm.no_mvtent = e.no_mvtent) ");
                    sqlcmd.Append("LEFT JOIN article AS ac ON(ac.no_article = d.no_article) ");
                    sqlcmd.Append("LEFT JOIN libtaille AS lt ON(ac.no_libtaille = lt.no_libtaille) ");
                    sqlcmd.Append("LEFT JOIN critmod AS cm ON (l.no_critmod = cm.no_critmod) ");
                    sqlcmd.Append("LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = cm.no_niveau2) ");
                    sqlcmd.Append("LEFT JOIN modele AS mo ON (mo.no_modele = cm.no_modele) ");
                    sqlcmd.Append("LEFT JOIN magasin AS ma ON (ma.no_magasin = mm.no_magasin) ");
                    sqlcmd.Append("LEFT JOIN pays AS p ON (p.no_pays = ma.no_pays) ");
                    sqlcmd.Append("LEFT JOIN (");
                    sqlcmd.Append("SELECT  (array_accum(bar.code) :: character(30)[])[1] as code, bar.no_critmod, bar.no_libtaille ");
                    sqlcmd.Append("FROM (SELECT c.code, cc.no_critmod, cc.no_libtaille ");
                    sqlcmd.Append("FROM code AS c ");
                    sqlcmd.Append("LEFT JOIN critcode cc ON (c.no_code = cc.no_code) ");
                    sqlcmd.AppendFormat("WHERE c.type = 1 AND (substr(c.code, 1, {0}) = '{1}' or substr(c.code, 1, {2}) = '{3}') ", DebutCode.Length, DebutCode, AutreDebutCode.Length, AutreDebutCode);
                    sqlcmd.Append("ORDER BY c.code desc ");
                    sqlcmd.Append(") AS bar ");
                    sqlcmd.Append("GROUP BY bar.no_critmod, bar.no_libtaille");
                    sqlcmd.Append(") AS barre ON(barre.no_libtaille = ac.no_libtaille AND barre.no_critmod = ac.no_critmod) ");
                    // Keeps movements whose no_magasinlien is the configured store and which have
                    // a barcode, maj other than 0, no cancellation and typeent 128. Their value
                    // date must also be at least NJour days after now, or their tag must be empty.
                    sqlcmd.AppendFormat("WHERE mm.no_magasinlien = '{0}' AND barre.code IS NOT NULL AND mm.maj <> 0 AND mm.annulation = false and (mm.datevaleur - interval '{1} day' >= now() OR mm.tag = '') AND mm.typeent = {2} ", _EchapperSql(_Configuration.No_Magasin), _EchapperSql(_Configuration.NJour), 128);
                    // Grouping on d.no_mvtdet with every selected column keeps one row per detail
                    // while allowing min(mm.datevaleur). The ORDER BY keeps each movement's rows
                    // contiguous.
                    sqlcmd.Append("GROUP BY barre.code, mm.no_mvtmagasin, l.no_mvtlig, d.qt_cde, d.qt_a, ma.t_nomsociete, ma.adresse1, ma.adresse2, ma.adresse3, ma.code_postal, ma.ville, ma.tel1, ma.mail1, e.libelle, l.code_ligne, mo.code_modele, n2.libelle,lt.libelle, d.no_mvtdet, ma.code_magasin, mm.tag, p.codeiso ");
                    sqlcmd.Append("ORDER BY mm.no_mvtmagasin, l.no_mvtlig, d.no_mvtdet ");

                    string tmpFilename = ctx.GetTempFilename();

                    string NomFile = string.Format("DO{0:000000}", cptfile);
                    Instructions ins = new Instructions();

                    SQLDirectReader Requete = new SQLDirectReader(SqlConnection, sqlcmd.ToString());
                    Requete.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        StreamWriter sw = new StreamWriter(tmpFilename, false, Encoding.ASCII);
                        try
                        {

                            DateTime now = DateTime.Now;
                            int cptlig = 2;
                            StringBuilder temp = new StringBuilder();
                            temp.Append("D");
                            temp.Append(NomFile.PadRight(20));
                            temp.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(temp.ToString());

                            string tra = "";
                            StringBuilder LC;

                            while (SqlDataResult.DataReader.Read())
                            {
                                Reader.CancelCheck();
                                string numBarre = SqlDataResult.DataReader.GetString(0);
                                string numtra = SqlDataResult.DataReader.GetString(1);
                                // The movement number plus 1000, prefixed with "T". For example
                                // movement 25 becomes T1025. Line ids use the same rule.
                                string idnumtra = "T" + (SqlDataResult.DataReader.GetInt64(1) + 1000).ToString();
                                DateTime datetra = SqlDataResult.DataReader.GetDateTime(2);
                                string idnumtraLig = "T" + (SqlDataResult.DataReader.GetInt64(3) + 1000).ToString();
                                int qte = SqlDataResult.DataReader.GetInt32(4);
                                string societe = SqlDataResult.DataReader.GetString(5);
                                string adr1 = SqlDataResult.DataReader.GetString(6);
                                string adr2 = SqlDataResult.DataReader.GetString(7);
                                string adr3 = SqlDataResult.DataReader.GetString(8);
                                string cp = SqlDataResult.DataReader.GetString(9);
                                string ville = SqlDataResult.DataReader.GetString(10);
                                string tel = SqlDataResult.DataReader.GetString(11);
                                string mal = SqlDataResult.DataReader.GetString(12);
                                string libelleMvt = SqlDataResult.DataReader.GetString(13);
                                long codeLigne = SqlDataResult.DataReader.GetInt64(14);
                                string modele = SqlDataResult.DataReader.GetString(15);
                                string couleur = SqlDataResult.DataReader.GetString(16);
                                string taille = SqlDataResult.DataReader.GetString(17);
                                string codeMagasin = SqlDataResult.DataReader.GetString(18);
                                string tagCli = SqlDataResult.DataReader.GetString(19);
                                // Keeps only the part of the country code between the first and
                                // second '-'. That part is appended without padding, so its length
                                // sets the width of the header record.
                                string CodeIso = SqlDataResult.DataReader.GetString(20).Split(new char[] { '-' })[1];

                                // Lignes de commande 
                                LC = null;
                                // One OPE header and one OPC line per movement, written only when
                                // the movement id changes; this depends on the ORDER BY above.
                                if (tra != idnumtra)
                                {
                                    LC = new System.Text.StringBuilder();
                                    LC.Append("OPE");
                                    LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                    LC.Append(_PadRight(idnumtra, 20));
                                    LC.Append("".PadRight(13));
                                    LC.Append(_PadRight(codeMagasin, 13));
                                    LC.Append(_PadRight(societe, 35));
                                    LC.Append(_PadRight(adr1, 35));
                                    LC.Append(_PadRight(adr2, 35));
                                    LC.Append(_PadRight(adr3, 35));
                                    LC.Append("".PadRight(35));
                                    LC.Append(_PadRight(cp, 9));
                                    LC.Append(_PadRight(ville, 35));
                                    LC.Append(CodeIso);
                                    LC.Append(_PadRight(tel, 20));
                                    LC.Append(_PadRight(mal, 60));
                                    // Unlike _PadRight, plain PadRight does not truncate, so a
                                    // transport code longer than 13 characters widens the record.
                                    LC.Append(_Configuration.CodeTransport.PadRight(13));
                                    LC.Append("".PadRight(13));
                                    LC.AppendFormat("{0:0000}{1:00}{2:00}", datetra.Year, datetra.Month, datetra.Day); ;
                                    LC.Append("".PadRight(20));
                                    LC.Append("1");
                                    LC.Append("0".PadRight(9, '0'));
                                    LC.Append("EUR");
                                    LC.Append("FR ");
                                    LC.Append("1");
                                    LC.Append("0".PadRight(9, '0'));
                                    LC.Append("".PadRight(15));
                                    LC.Append("".PadLeft(85));
                                    LC.Append("X");
                                    sw.WriteLine(LC.ToString());
                                    cptlig++;
                                    tra = idnumtra;

                                    if (tagCli == "")// Si le tag n'est pas remplis on le fait 
                                    {
                                        // Tags the mvtmagasin row with the lowercased id, for
                                        // example "t1025", when its tag is empty.
                                        Field[] DestinationFields = new Field[] { new Field("tag", idnumtra.ToLower()) };
                                        ins.Add(new InstructionUpdate("mvtmagasin", DestinationFields, numtra));
                                    }

                                    // Comment line for the movement: type LIV followed by the
                                    // movement entry label in a 70-character field.
                                    LC = new System.Text.StringBuilder();
                                    LC.Append("OPC");
                                    LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                    LC.Append(_PadRight(idnumtra, 20));
                                    LC.Append("LIV");
                                    LC.Append(_PadRight(libelleMvt, 70));
                                    LC.Append("X");
                                    sw.WriteLine(LC.ToString());
                                    cptlig++;
                                }

                                // One OPL line and one OLC line per detail row, so each row adds 2
                                // to cptlig on top of the header lines.
                                LC = new System.Text.StringBuilder();
                                LC.Append("OPL");
                                LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                LC.Append(_PadRight(idnumtra, 20));
                                // Line number field: codeLigne shifted right by 14 bits,
                                // zero-padded to seven digits. For example 49152 >> 14 = 3 gives
                                // 0000003.
                                LC.Append((codeLigne >> 14).ToString().PadLeft(7, '0'));
                                LC.Append(_PadRight(numBarre, 16));
                                LC.Append("".PadLeft(15));
                                LC.Append(String.Format("{0:000000000;-00000000;000000000}", qte));
                                LC.Append(_PadRight(idnumtraLig, 20));
                                LC.Append("".PadLeft(30));
                                LC.Append("X");
                                sw.WriteLine(LC.ToString());
                                cptlig++;

                                LC = new System.Text.StringBuilder();
                                LC.Append("OLC");
                                LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                LC.Append(_PadRight(idnumtra, 20));
                                LC.Append((codeLigne >> 14).ToString().PadLeft(7, '0'));
                                LC.Append("LIV");
                                // Line comment built from model code, colour label and size label
                                // through SansChaineVide, cut or padded to 70 characters.
                                LC.Append(_PadRight(FormatString.SansChaineVide(new string[] { modele, couleur, taille }), 70));
                                LC.Append("X");
                                sw.WriteLine(LC.ToString());
                                cptlig++;
                            }

                            StringBuilder End = new StringBuilder();
                            End.Append("F");
                            End.Append(String.Format("{0:000000000}", cptlig));
                            End.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(End.ToString());
                        }
                        finally
                        {
                            sw.Close();
                        }
                        // Counter saved after writing, followed by the same batched tag updates as
                        // the order export.
                        SauveCptFile(ctx, cptfile, "ralvemexcpttra");

                        Instructions i = new Instructions();
                        foreach (Instruction instruct in ins)
                        {
                            i.Add(instruct);
                            if (i.Count > 40)
                            {
                                SendToReplicateur(ctx, i, RepPriorities.LowDeffered);                    
                                i.Clear();
                            }
                        }
                        if (i.Count > 0)
                        {
                            SendToReplicateur(ctx, i, RepPriorities.LowDeffered);                    
                            i.Clear();
                        }
                    };

                    Requete.Execute(Source);

                    Temps.Add(tmpFilename);
                    Jointes.Add(NomFile + ".Txt");

                    ctx.Logs.NF525.Audit110_ExportationDonnees(String.Format("Exportation des transferts SED dans le fichier : {0}", NomFile + ".Txt"));
                }

                if (_Configuration.ExportCdeClient)
                {
                    // Reads the same counter key, and uses the same DO file prefix, as the
                    // transfer block above.
                    int cptfile = ReturnCptFile("ralvemexcpttra", SqlConnection, Source);
                    //le nombre de fichier ne peut pas dépassé 6 chiffre
                    StringBuilder sqlcmd = new StringBuilder();
                    sqlcmd.Append("SELECT ");
                    sqlcmd.Append("barre.code, ");
                    // The columns mirror the transfer export's positions so the record-building
                    // code matches. Column 13 is the constant '', and columns 18 to 22 add card
                    // codes, first name, carrier number, relay reference and tag.
                    sqlcmd.Append("e.no_si_entcdecli, e.date_cde, l.no_si_ligcdecli, d.qte_cde - d.qte_annul, ");
                    sqlcmd.Append("me.nom, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, ad2.tel1, me.mail,  ");
                    sqlcmd.Append("'', l.codeligne, mo.code_modele, n2.libelle,lt.libelle, cd.codes, me.prenom, e.no_si_transporteur, e.refrelais, e.tag, p.codeiso ");
                    sqlcmd.Append("FROM si_detcdecli AS d ");
                    sqlcmd.Append("LEFT JOIN si_ligcdecli AS l ON(l.no_si_ligcdecli = d.no_si_ligcdecli) ");
                    sqlcmd.Append("LEFT JOIN si_entcdecli AS e ON(l.no_si_entcdecli = e.no_si_entcdecli) ");
                    sqlcmd.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                    sqlcmd.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                    sqlcmd.Append("LEFT JOIN critmod AS cm ON (a.no_critmod = cm.no_critmod) ");
                    sqlcmd.Append("LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = cm.no_niveau2) ");
                    sqlcmd.Append("LEFT JOIN modele AS mo ON (mo.no_modele = cm.no_modele) ");
                    sqlcmd.Append("LEFT JOIN adresses AS ad ON (ad.no_adresses = e.no_adresses) ");
                    sqlcmd.Append("LEFT JOIN pays AS p ON (ad.no_pays = p.no_pays) ");
                    sqlcmd.Append("LEFT JOIN membre AS me ON (me.no_membre = e.no_membre) ");
                    sqlcmd.Append("LEFT JOIN familleclient AS fc ON (me.no_familleclient = fc.no_familleclient) ");
                    sqlcmd.Append("LEFT JOIN adresses AS ad2 ON (ad2.no_adresses = fc.no_adresses) ");

                    sqlcmd.Append("LEFT JOIN (");
                    sqlcmd.Append("SELECT  (array_accum(bar.code) :: character(30)[])[1] as code, bar.no_critmod, bar.no_libtaille ");
                    sqlcmd.Append("FROM (SELECT c.code, cc.no_critmod, cc.no_libtaille ");
                    sqlcmd.Append("FROM code AS c ");
                    sqlcmd.Append("LEFT JOIN critcode cc ON (c.no_code = cc.no_code) ");
                    sqlcmd.AppendFormat("WHERE c.type = 1 AND (substr(c.code, 1, {0}) = '{1}' or substr(c.code, 1, {2}) = '{3}') ", DebutCode.Length, DebutCode, AutreDebutCode.Length, AutreDebutCode);
                    sqlcmd.Append("ORDER BY c.code desc ");
                    sqlcmd.Append(") AS bar ");
                    sqlcmd.Append("GROUP BY bar.no_critmod, bar.no_libtaille");
                    sqlcmd.Append(") AS barre ON(barre.no_libtaille = a.no_libtaille AND barre.no_critmod = a.no_critmod) ");

                    // For each member, an array of the trimmed codes linked to their cards, with
                    // '0' for a card that has no code. The handler reads it as a string array.
                    sqlcmd.Append("LEFT JOIN(SELECT c.no_membre, array_accum(trim(both from COALESCE(co.code, '0'))) AS codes ");
                    sqlcmd.Append("FROM carte AS c ");
                    sqlcmd.Append("LEFT JOIN codecarte AS cc ON(c.no_carte = cc.no_carte) ");
                    sqlcmd.Append("LEFT JOIN code AS co ON(cc.no_code = co.no_code) ");
                    sqlcmd.Append("GROUP BY c.no_membre ");
                    sqlcmd.Append(") AS cd ON(cd.no_membre = me.no_membre) ");
                    // Keeps orders of the configured site with a barcode, etat other than 50 and
                    // 51, and typecommande 0. Their order date must also be at least NJour days
                    // after now, or their tag must be empty.
                    sqlcmd.AppendFormat("WHERE e.no_si_site = '{0}' AND barre.code IS NOT NULL  AND (e.etat <> {1} and e.etat <> {3}) AND e.typecommande = 0 and (e.date_cde - interval '{2} day' >= now() OR e.tag = '') ", _EchapperSql(_Configuration.No_Si_Site), 50, _EchapperSql(_Configuration.NJour), 51);
                    sqlcmd.Append("ORDER BY e.no_si_entcdecli, l.no_si_ligcdecli, d.no_si_detcdecli ");

                    string tmpFilename = ctx.GetTempFilename();

                    string NomFile = string.Format("DO{0:000000}", cptfile);
                    Instructions ins = new Instructions();

                    SQLDirectReader Requete = new SQLDirectReader(SqlConnection, sqlcmd.ToString());
                    Requete.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        StreamWriter sw = new StreamWriter(tmpFilename, false, Encoding.ASCII);
                        try
                        {
                            DateTime now = DateTime.Now;
                            int cptlig = 2;
                            StringBuilder temp = new StringBuilder();
                            temp.Append("D");
                            temp.Append(NomFile.PadRight(20));
                            temp.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(temp.ToString());

                            string tra = "";
                            StringBuilder LC;
                            // Maps each configured carrier number to its code. When a carrier
                            // number appears twice in the configuration, the first entry wins
                            // because later ones are skipped.
                            Dictionary<string, string> DicTransporteur = new Dictionary<string, string>();
                            foreach (CronArgsRalvemex.CodeTransPort codetrans in _Configuration.CodeTransPorts)
                            {
                                if (!DicTransporteur.ContainsKey(codetrans.No_Transporteur))
                                {
                                    DicTransporteur.Add(codetrans.No_Transporteur, codetrans.Code);
                                }
                            }

                            while (SqlDataResult.DataReader.Read())
                            {
                                Reader.CancelCheck();
                                string numBarre = SqlDataResult.DataReader.GetString(0);
                                string numtra = SqlDataResult.DataReader.GetString(1);
                                string idnumtra = "CC" + numtra;
                                DateTime datetra = SqlDataResult.DataReader.GetDateTime(2);
                                string idnumtraLig = "CC" + SqlDataResult.DataReader.GetString(3);
                                int qte = SqlDataResult.DataReader.GetInt32(4);
                                string societe = SqlDataResult.DataReader.GetString(5);
                                string adr1 = SqlDataResult.DataReader.GetString(6);
                                string adr2 = SqlDataResult.DataReader.GetString(7);

                                string adr3 = SqlDataResult.DataReader.GetString(8);
                                string cp = SqlDataResult.DataReader.GetString(9);
                                string ville = SqlDataResult.DataReader.GetString(10);
                                string tel = SqlDataResult.DataReader.GetString(11);
                                string mal = SqlDataResult.DataReader.GetString(12);
                                string libelleLiv = SqlDataResult.DataReader.GetString(13);
                                long codeLigne = SqlDataResult.DataReader.GetInt64(14);
                                string modele = SqlDataResult.DataReader.GetString(15);
                                string couleur = SqlDataResult.DataReader.GetString(16);
                                string taille = SqlDataResult.DataReader.GetString(17);
                                // When the card-code column is not a string array (for example a
                                // database NULL), a single empty code is used, so codesCartes[0]
                                // below has an element to read.
                                string[] codesCartes = SqlDataResult.DataReader.GetValue(18) as string[] ?? new string[] { "" };
                                string prenomCli = SqlDataResult.DataReader.GetString(19);
                                string noTransporteur = SqlDataResult.DataReader.GetString(20);
                                string codepartenaire = SqlDataResult.DataReader.GetString(21);

                                string tagCli = SqlDataResult.DataReader.GetString(22);
                                string CodeIso = SqlDataResult.DataReader.GetString(23).Split(new char[] { '-' })[1];
                                //Recherche du centre de service
                                string codeserv = "";
                                // An order whose carrier is not in the configured map gets an
                                // empty service code, written as 13 spaces.
                                if (DicTransporteur.ContainsKey(noTransporteur))
                                {
                                    codeserv = DicTransporteur[noTransporteur];
                                }
                                // Recipient name: the first name passed through StylePrenom, a
                                // space, then the member name in upper case.
                                string rsoc = FormatString.StylePrenom(prenomCli) + " " + societe.ToUpper();


                                // Picks the first card code that, left-padded with zeros to 13
                                // characters, starts with "099". For example "0991234567890"
                                // matches but "99123" becomes "0000000099123" and does not.
                                // Without a match, the first code is kept.
                                string fc = codesCartes[0];
                                foreach (string cpt in codesCartes)
                                {
                                    if (cpt.PadLeft(13, '0').Substring(0, 3) == "099")
                                    {
                                        fc = cpt;
                                        break;
                                    }
                                }

                                // Lignes de commande 
                                LC = null;
                                if (tra != idnumtra)
                                {
                                    LC = new System.Text.StringBuilder();
                                    LC.Append("OPE");
                                    LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                    LC.Append(_PadRight(idnumtra, 20));
                                    LC.Append("".PadRight(13));
                                    // The chosen card code fills the 13-character field that holds
                                    // the store code in transfer headers.
                                    LC.Append(_PadRight(fc, 13));
                                    LC.Append(_PadRight(rsoc, 35));
                                    LC.Append(_PadRight(adr1, 35));
                                    LC.Append(_PadRight(adr2, 35));
                                    LC.Append(_PadRight(adr3, 35));
                                    LC.Append("".PadRight(35));
                                    LC.Append(_PadRight(cp, 9));
                                    LC.Append(_PadRight(ville, 35));
                                    LC.Append(CodeIso);
                                    LC.Append(_PadRight(tel, 20));
                                    LC.Append(_PadRight(mal, 60));
                                    LC.Append(codeserv.PadRight(13));
                                    // The relay reference from the order goes into the second
                                    // 13-character field, without truncation.
                                    LC.Append(codepartenaire.PadRight(13));
                                    LC.AppendFormat("{0:0000}{1:00}{2:00}", datetra.Year, datetra.Month, datetra.Day); ;
                                    LC.Append("".PadRight(20));
                                    LC.Append("1");
                                    LC.Append("0".PadRight(9, '0'));
                                    LC.Append("EUR");
                                    LC.Append("FR ");
                                    LC.Append("1");
                                    LC.Append("0".PadRight(9, '0'));
                                    LC.Append("".PadRight(15));
                                    LC.Append("".PadLeft(85));
                                    LC.Append("X");
                                    sw.WriteLine(LC.ToString());
                                    cptlig++;
                                    tra = idnumtra;

                                    if (tagCli == "")// Si le tag n'est pas remplis on le fait 
                                    {
                                        Field[] DestinationFields = new Field[] { new Field("tag", idnumtra.ToLower()) };
                                        // Tags the si_entcdecli row with the lowercased "CC"
                                        // identifier when its tag is empty.
                                        ins.Add(new InstructionUpdate("si_entcdecli", DestinationFields, numtra));
                                    }

                                    LC = new System.Text.StringBuilder();
                                    LC.Append("OPC");
                                    LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                    LC.Append(_PadRight(idnumtra, 20));
                                    LC.Append("LIV");
                                    // libelleLiv comes from column 13, which the query selects as
                                    // '', so this field is always 70 spaces.
                                    LC.Append(_PadRight(libelleLiv, 70));
                                    LC.Append("X");
                                    sw.WriteLine(LC.ToString());
                                    cptlig++;
                                }

                                LC = new System.Text.StringBuilder();
                                LC.Append("OPL");
                                LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                LC.Append(_PadRight(idnumtra, 20));
                                LC.Append((codeLigne >> 14).ToString().PadLeft(7, '0'));
                                LC.Append(_PadRight(numBarre, 16));
                                LC.Append("".PadLeft(15));
                                LC.Append(String.Format("{0:000000000;-00000000;000000000}", qte));
                                LC.Append(_PadRight(idnumtraLig, 20));
                                LC.Append("".PadLeft(30));
                                LC.Append("X");
                                sw.WriteLine(LC.ToString());
                                cptlig++;

                                LC = new System.Text.StringBuilder();
                                LC.Append("OLC");
                                LC.Append(_PadRight(_Configuration.CodeSociete, 5));
                                LC.Append(_PadRight(idnumtra, 20));
                                LC.Append((codeLigne >> 14).ToString().PadLeft(7, '0'));
                                LC.Append("LIV");
                                LC.Append(_PadRight(FormatString.SansChaineVide(new string[] { modele, couleur, taille }), 70));
                                LC.Append("X");
                                sw.WriteLine(LC.ToString());
                                cptlig++;
                            }

                            StringBuilder End = new StringBuilder();
                            End.Append("F");
                            End.Append(String.Format("{0:000000000}", cptlig));
                            End.AppendFormat("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                            sw.WriteLine(End.ToString());
                        }
                        finally
                        {
                            sw.Close();
                        }
                        SauveCptFile(ctx, cptfile, "ralvemexcpttra");

                        Instructions i = new Instructions();
                        foreach (Instruction instruct in ins)
                        {
                            i.Add(instruct);
                            if (i.Count > 40)
                            {
                                SendToReplicateur(ctx, i, RepPriorities.LowDeffered);                   
                                i.Clear();
                            }
                        }
                        if (i.Count > 0)
                        {
                            SendToReplicateur(ctx, i, RepPriorities.LowDeffered);
                            i.Clear();
                        }
                    };

                    Requete.Execute(Source);

                    Temps.Add(tmpFilename);
                    Jointes.Add(NomFile + ".Txt");

                    ctx.Logs.NF525.Audit110_ExportationDonnees(String.Format("Exportation des commandes clients SED dans le fichier : {0}", NomFile + ".Txt"));
                }

                // HTML body of the notification email. Each sentence goes through LoadPack for
                // translation.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<p class=\"hello\">");
                sb.AppendLine(LoadPack.Translate("Bonjour,"));
                sb.AppendLine("</p>");
                sb.AppendLine("<p>");
                sb.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
                sb.AppendLine("</p>");
                sb.AppendLine("<p>");
                sb.AppendLine(LoadPack.Translate("Cette exportation étant terminée, vous en trouverez, jointe à ce message électronique, une copie au format CSV."));
                sb.AppendLine("</p>");
                sb.AppendLine("<p class=\"sign\">");
                sb.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
                sb.AppendLine("</p>");

                // A configured subject is used as is. An empty one is replaced by the translated
                // default.
                string objet = _Configuration.EmailSubject;
                if (objet == string.Empty)
                {
                    objet = LoadPack.Translate("Exportation de données Polaris terminée");
                }

                // Sends the temporary files under the names in Jointes. The two arrays must stay
                // index-aligned, which the blocks above ensure by adding to both together.
                SendFiles(ctx, _Configuration.URL, _Configuration.EmailAddress, NoProfil, "", objet, sb.ToString(), Temps.ToArray(), Jointes.ToArray(), true, false);

            }
            finally
            {
                // Runs on success and on failure. File.Delete does not throw when a path does not
                // exist.
                foreach (string temp in Temps)
                {
                    File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// Reads a signed integer from the start of a label. Digits and '-' are kept, spaces are
        /// skipped, and the first other character stops the scan. For example "120 cm" gives 120
        /// and "1 2" gives 12.
        /// </summary>
        private int ReturnNum(string donnee)
        {
            string result = "";
            foreach (char c in donnee)
            {
                if ((c >= '0' && c <= '9') || c == '-')
                {
                    result += c.ToString();
                }
                else
                {
                    if (c != ' ')
                    {
                        break;
                    }
                }
            }
            // An empty result, a lone or misplaced '-', or a value too large for an int throws
            // inside Convert.ToInt32 and is turned into 0.
            try
            {
                return Convert.ToInt32(result);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Wraps a batch of instructions in one Operation with the given priority and processes it
        /// on a new connection obtained from ctx, which is disposed after the call.
        /// </summary>
        private RepGestionBase.Replication.NoReturns SendToReplicateur(RepGestionBase.ContexteReplicateur ctx, RepGestionBase.Replication.Instructions Instructions, RepCommon.Constantes.RepPriorities RepPriorities)
        {
            using (var tempContext = ctx.GetNewConnexion())
            {
                Operation op = new Operation();
                op.Priority = RepPriorities;
                op.Instructions.Add(Instructions);

                return op.TraitementOperation(tempContext);
            }
        }


        /// <summary>
        /// Single-instruction overload with the same behaviour. SauveCptFile uses it with Normal
        /// priority.
        /// </summary>
        private RepGestionBase.Replication.NoReturns SendToReplicateur(RepGestionBase.ContexteReplicateur ctx, RepGestionBase.Replication.Instruction Instruction, RepCommon.Constantes.RepPriorities RepPriorities)
        {
            using (var tempContext = ctx.GetNewConnexion())
            {
                Operation op = new Operation();
                op.Priority = RepPriorities;
                op.Instructions.Add(Instruction);

                return op.TraitementOperation(tempContext);
            }
        }

        /// <summary>
        /// Returns the next file number for a params_base key. The stored value is read,
        /// incremented, and wrapped to 1 outside 1..999999. For example 41 gives 42, 999999 gives
        /// 1, and a missing row gives 1.
        /// </summary>
        private int ReturnCptFile(string Variable, IDbConnection SqlConnection, ProgressTraitment Source)
        {
            int cptfile = 0;
            SQLDirectReader Requete = new SQLDirectReader(SqlConnection, string.Format("SELECT params_value FROM params_base WHERE params_key ='{0}'", _EchapperSql(Variable)));
            Requete.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                if (SqlDataResult.DataReader.Read())
                {
                    try
                    {
                        // A value that does not parse leaves cptfile at 0, so the result becomes 1
                        // after the increment.
                        cptfile = Convert.ToInt32(SqlDataResult.DataReader.GetString(0));
                    }
                    catch
                    {
                    }
                }
            };
            Requete.Execute(Source);
            cptfile++;
            // Keeps the number within six digits for the file name; a stored negative value also
            // lands here.
            if (cptfile < 1 || cptfile > 999999)
            {
                cptfile = 1;
            }
            return cptfile;
        }

        /// <summary>
        /// Sends a single InstInsToUpdate for params_base, carrying the key and the new counter
        /// value, so the next ReturnCptFile call reads this number.
        /// </summary>
        private void SauveCptFile(ContexteReplicateur ctx, int CptFile, string Variable)
        {
            InstInsToUpdate Instruct = new InstInsToUpdate("params_base", new Field[] { new Field("params_key", Variable), new Field("params_value", CptFile) });
            SendToReplicateur(ctx, Instruct, RepPriorities.Normal);
        }

        /// <summary>
        /// Forces a value to exactly Taille characters: "ABC" with 5 gives "ABC  " and "ABCDEFG"
        /// gives "ABCDE". A null value throws, because PadRight is called on it.
        /// </summary>
        private string _PadRight(string Donnee, int Taille)
        {
            return Donnee.PadRight(Taille).Substring(0, Taille);
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a quoted SQL literal: l'a becomes l''a.
        /// Convert.ToString turns a null object into an empty string.
        /// </summary>
        private string _EchapperSql(object Valeur)
        {
            return Convert.ToString(Valeur).Replace("'", "''");
        }
    }
}
