/*
 * Imports transfer updates from fixed-width text files, as a scheduled task driven by
 * CronArgsRalvemexImport. Run empties a temporary ImportSed folder and fills it with every file
 * whose name starts with dx, taken from an FTP server or a local folder. It then decompresses them
 * and imports every file left in that folder. ControleDuFichier skips files whose hash and size
 * are already recorded in filecontrol, and it stores the hash in MD5, which AddControlFile reads
 * later, so the check must run first for the same file. Parsed lines are grouped by tag into
 * CodeTag records and applied to the single transfer that matches each tag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using TemplateObjet;
using IOLicence;
using NetworkLayer.Utilitaires;
using RepGestionBase;
using norteRo.Metier.Mouvement;
using RepGestionSQL;
using System.IO;
using logger;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using mellaNia.Utilitaire;
using LoadResources;

namespace evleNex
{
    public class TacheRalvemexImport : CronTacheWithArgs<CronArgsRalvemexImport>
    {
        /// <summary>
        /// Taken from ctx.Logs at the start of Run and passed by ref to MiseTransfertBarre, which
        /// may therefore replace it.
        /// </summary>
        private ULog _ULog;

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {

            OutArgs.IsError = false;

            using (ctx.UseLog("Importation", true, true, false, false, (string)null))
            {
                _ULog = ctx.Logs;

                _ULog.Info("Importation de sed");


                // Any exception that escapes the per-file handling, such as a failed download,
                // marks the whole run as an error and puts the exception text in the message.
                try
                {
                    // Used as a set of file names, with empty values: first for the fetched files,
                    // then for the files found in the working folder.
                    Dictionary<string, string> ListFiles = new Dictionary<string, string>();
                    String PathPackage = ctx.Daemon.Config.TmpPath + "ImportSed";
                    DirectoryInfo DossiersIn = null;

                    // The folder is passed to IOPlus.DeleteDossier when it exists and is then
                    // recreated, because the scan after decompression imports every file left in
                    // it.
                    if (Directory.Exists(PathPackage))
                    {
                        DossiersIn = new DirectoryInfo(PathPackage);
                        IOPlus.DeleteDossier(PathPackage);
                    }
                    DossiersIn = Directory.CreateDirectory(PathPackage);
                    

                    // A non-empty host selects FTP; otherwise URL.Path is read as a local folder.
                    if (_Configuration.URL.Host != "") // en ftp
                    {
                        FtpClient Ftp = new FtpClient(ctx.Daemon.Config.Proxy);

                        Ftp.URL = _Configuration.URL;
                        Ftp.Login(ctx.ProgressTraitment);
                        try
                        {
                            foreach (string API in Ftp.GetFileList(ctx.ProgressTraitment))
                            {
                                // Only names starting with dx are taken, and each name is
                                // downloaded once. A download failure is rethrown with the local
                                // path, which ends the whole run through the outer catch.
                                if (!ListFiles.ContainsKey(API) && _ControleMapp(API))
                                {
                                    ListFiles.Add(API, "");
                                    try
                                    {
                                        Ftp.Download(ctx.ProgressTraitment, API, PathPackage + Path.DirectorySeparatorChar + API);
                                    }
                                    catch (Exception e)
                                    {
                                        throw new Exception("Erreur sur le fichier " + PathPackage + Path.DirectorySeparatorChar + API, e);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The connection is closed even when a download throws.
                            Ftp.Close();
                        }
                    }
                    else
                    {
                        // Converts '/' to the platform separator and drops trailing separators,
                        // writing the result back into the settings object. Example: in/sed/
                        // becomes in\sed on Windows.
                        _Configuration.URL.Path = _Configuration.URL.Path.Replace( '/', Path.DirectorySeparatorChar).TrimEnd(new char[] { Path.DirectorySeparatorChar });
                        foreach (FileInfo API in new DirectoryInfo(_Configuration.URL.Path).GetFiles())
                        {
                            if (!ListFiles.ContainsKey(API.Name) && _ControleMapp(API.Name))
                            {
                                ListFiles.Add(API.Name, "");
                                // Overwrites any file of the same name already in the working
                                // folder.
                                API.CopyTo(PathPackage + Path.DirectorySeparatorChar + API.Name, true);
                            }
                        }
                    }
                    // The listed files are decompressed in the working folder. The list is then
                    // rebuilt from the folder, so from here on files are no longer filtered on the
                    // dx prefix.
                    Extracteur.DecompressionLocal(PathPackage, ListFiles, (List<string>)null);

                    
                    ListFiles.Clear();
                    // recupère les fichiers décompréssés
                    foreach (FileSystemInfo FileInfo in DossiersIn.GetFileSystemInfos())
                    {
                        // Subfolders are skipped; only plain files are imported.
                        if ((FileInfo.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                        {
                            ListFiles.Add(FileInfo.Name, "");
                        }
                    }

                    _ULog.Info(LoadPack.Translate("Mise à jour du fichier transfert"));

                    foreach (string NomFichier in ListFiles.Keys)
                    {
                        // Compares the file's hash and size with filecontrol, so a file already
                        // imported in an earlier run is logged and left alone.
                        bool ETrouve = ControleDuFichier(ctx.ProgressTraitment, PathPackage + Path.DirectorySeparatorChar + NomFichier, ctx.SqlConnection);
                        if (ETrouve)
                        {
                            _ULog.Info(LoadPack.StringFormat("Le fichier \"{0}\" a déjà été traité. Il est donc ignoré", new FileInfo(NomFichier).Name.ToUpper()));
                            continue;
                        }

                        // An audit entry is written for every file that passes the check, before
                        // the file is parsed.
                        ctx.Logs.NF525.Audit140_ImportationDonnees(LoadPack.StringFormat("Importation d'un transfert SED du fichier : {0}", NomFichier));

                        StreamReader FichierIn = new StreamReader(PathPackage + Path.DirectorySeparatorChar + NomFichier);
                        try
                        {
                            _ULog.Info(LoadPack.StringFormat("Mise à jour du fichier : {0}",NomFichier));

                            // Counts every line read, blank lines and the trailer included, for
                            // comparison with the trailer's count.
                            Int32 NLigneLu = 0;

                            // Keys are the lowercased, trimmed tag text, so tags that differ only
                            // in case or padding are merged.
                            Dictionary<string, CodeTag> DicMiseATour = new Dictionary<string, CodeTag>();

                            while (FichierIn.EndOfStream == false)
                            {
                                string TacheEnCours = FichierIn.ReadLine();
                                NLigneLu++;
                                // Blank lines are counted but otherwise ignored.
                                if (TacheEnCours.Length > 0) //portage parano
                                {
                                    // Header line of at least 62 characters. The tag is characters
                                    // 8 to 27, and the creation date is characters 54 to 61: four
                                    // digits of year, two of month, two of day. The date is kept
                                    // only when the header is the first line seen for its tag.
                                    if (TacheEnCours.Substring(0, 3).ToLower() == "eoe")
                                    {
                                        if (TacheEnCours.Length < 62)
                                        {
                                            throw new UEG_Exception(eThrowErrNetworkLayer.DaemonMain_Exception11, LoadPack.StringFormat("Erreur de format sur la ligne {0}", TacheEnCours));
                                        }

                                        string Tag = TacheEnCours.Substring(8, 20).ToLower().Trim();
                                        string DateCreationTaga = TacheEnCours.Substring(54, 8).ToLower().Trim();
                                        if (!DicMiseATour.ContainsKey(Tag))
                                        {
                                            CodeTag NouveauCodeSaisi = new CodeTag();
                                            NouveauCodeSaisi.Tag = Tag;

                                            NouveauCodeSaisi.Date = new DateTime(Convert.ToInt32(DateCreationTaga.Substring(0, 4)),
                                                Convert.ToInt32(DateCreationTaga.Substring(4, 2)), Convert.ToInt32(DateCreationTaga.Substring(6, 2)));

                                            DicMiseATour.Add(Tag, NouveauCodeSaisi);
                                        }
                                    }
                                    else if (TacheEnCours.Substring(0, 3).ToLower() == "eol")
                                    {
                                        // Detail line of at least 60 characters. The tag is
                                        // characters 8 to 27, the barcode 35 to 50 and the
                                        // quantity 51 to 59, read as a whole number. A non-numeric
                                        // quantity throws, and the file goes to the error list.
                                        if (TacheEnCours.Length < 60)
                                        {
                                            throw new UEG_Exception(eThrowErrNetworkLayer.DaemonMain_Exception11, LoadPack.StringFormat("Erreur de format sur la ligne {0}", TacheEnCours));
                                        }

                                        string Tag = TacheEnCours.Substring(8, 20).ToLower().Trim();
                                        string CodeBar = TacheEnCours.Substring(35, 16).ToLower().Trim();
                                        Int32 Qte = Convert.ToInt32(TacheEnCours.Substring(51, 9).ToLower().Trim());
                                        if (!DicMiseATour.ContainsKey(Tag)) //On vérifie et si le dico comprends pas l'elt deja déposer on l'ajoute
                                        {
                                            CodeTag NouveauCodeSaisi = new CodeTag();
                                            NouveauCodeSaisi.Tag = Tag;

                                            DicMiseATour.Add(Tag, NouveauCodeSaisi);
                                        }
                                        // Each detail adds its own barcode and quantity entry;
                                        // repeated barcodes are not merged. A detail read before
                                        // its header creates the record with no date, and the
                                        // later header does not add one.
                                        DicMiseATour[Tag].DicCode.Add(new MetierMvt.CodeQte(CodeBar, Qte));
                                    }
                                    else if (TacheEnCours.Substring(0, 1).ToLower() == "f")
                                    {

                                        // Trailer: characters 1 to 9 hold the expected line count,
                                        // the trailer included. Example: one header, two details
                                        // and a trailer holding 4 give NLigneLu 4, which ends the
                                        // read; any other count throws. Lines after the trailer
                                        // are never read, and a file without a trailer is applied
                                        // as read up to its end.
                                        Int32 NbLignes = Convert.ToInt32(TacheEnCours.Substring(1, 9).ToLower().Trim());
                                        if (NLigneLu == NbLignes)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            throw new UEG_Exception(eThrowErrNetworkLayer.DaemonMain_Exception11, LoadPack.StringFormat("Erreur sur le nombre de ligne du fichier", TacheEnCours));
                                        }
                                    }
                                }
                            }

                            // Tags are applied only after the whole file has parsed, so a format
                            // error anywhere in a file stops every update from that file.
                            foreach (var Dico in DicMiseATour.Values)
                            {
                                 MetierMvt METMVT  = MetierMvt.LoadFromMetierMvtTag(ctx, Dico.Tag);

                                // Per the logged message, a null result means the tag is missing
                                // or not unique; the tag is skipped and the other tags still
                                // apply.
                                if (METMVT == null)
                                {
                                    _ULog.Error(LoadPack.StringFormat("Le Tag : {0} n'existe pas ou et n'est pas unique", Dico.Tag));
                                    continue;
                                }

                                List<Int64> MvtMagNo = METMVT.GetMvtMagasinsNoMvtMagasins(MetierMvt.TypeRealMvt.Transfert);

                                // Exactly one transfer must belong to the movement; none or
                                // several log an error and skip the tag.
                                if (MvtMagNo.Count == 0)
                                {
                                    _ULog.Error(LoadPack.StringFormat("Impossible de trouver le transfert correspondant au Tag : {0}", Dico.Tag));
                                    continue;
                                }
                                else if(MvtMagNo.Count > 1)
                                {
                                    _ULog.Error(LoadPack.StringFormat("Trop de transfert avec le même Tag : {0}", Dico.Tag));
                                    continue;
                                }

                                // Applies the tag's barcode quantities to that transfer as of now
                                // and passes along the filecontrol instructions built by
                                // AddControlFile. These instructions are built again for each tag
                                // of the file.
                                MetierMvt.MiseTransfertBarre(ctx, Dico.DicCode, MvtMagNo[0], ref _ULog, DateTime.Now, true, MetierMvt.TypeUniversalMvt.TSMS,"",1m, AddControlFile(PathPackage + Path.DirectorySeparatorChar + NomFichier));
                            }
                        }
                        catch(Exception e)
                        {
                            // A failure in one file is recorded with the file name, and the loop
                            // moves on to the next file.
                            ListeErreur.Add(NomFichier + " " + e.ToString());
                        }
                        finally
                        {
                            // Also closes the reader when the read ends through the trailer break
                            // or an exception.
                            FichierIn.Close();
                        }
                    }

                    // Errors from all files are joined into the message, one per line, and the run
                    // is flagged as an error.
                    if (ListeErreur.Count > 0)
                    {
                        StringBuilder Erreur = new StringBuilder();
                        foreach (string s in ListeErreur)
                        {
                            Erreur.AppendLine(s);
                        }

                        OutArgs.Message = Erreur.ToString();
                        OutArgs.IsError = true;
                    }
                }
                catch (Exception e)
                {
                    OutArgs.IsError = true;
                    OutArgs.Message = e.ToString();
                }
                finally
                {
                    // Runs on success and failure alike; the log link is appended after any error
                    // text.
                    _ULog.Info("Fin du traitement");
                    OutArgs.Message += "\n" + TemplateObjet.API.SUlogInfo.GetLien(_ULog);
                }
            }
        }


        private bool _ControleMapp(string fichier)
        {
            // True when the first two characters are dx in any case. Math.Min stops short names
            // from throwing, so an empty or one-letter name returns false.
            if (fichier.Substring(0, Math.Min(2, fichier.Length)).ToLower() == "dx")
                return true;

            return false;
        }

        /// <summary>
        /// on réduit le donnée à une taille définie
        /// </summary>
        /// <param name="Donnne">la valeur qu'on veux faire entrée dans la colonne</param>
        /// <param name="DChamp">la colonne ou l'on veux unsérer la donné</param>
        /// <returns></returns>
        protected string ALaBonneTaille(String Donnne, DescriptionChamp DChamp)
        {
            // Cuts the value to the column's Taille or keeps it whole when shorter: with Taille 5,
            // ABCDEFG becomes ABCDE and ABC stays ABC.
            return Donnne.Substring(0, Math.Min(Convert.ToInt32(DChamp.Taille), Donnne.Length));
        }

        /// <summary>
        /// Holds one entry per failed file for the final message.
        /// </summary>
        private List<string> ListeErreur = new List<string>();
        /// <summary>
        /// Hash of the file last checked by ControleDuFichier; AddControlFile writes this value, so
        /// it must belong to the file being recorded.
        /// </summary>
        protected string MD5 = "";

        

        /// <summary>
        /// Vérifie que le fichier a déjà été traité ou pas
        /// </summary>
        /// <param name="Source"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool ControleDuFichier(ProgressTraitment Source, string fileName, IDbConnection SqlConnection)
        {
            // The hash comes from Md5Hash applied to fileName and is kept in MD5 for
            // AddControlFile.
            MD5 = Md5Hash.HexaHash(Md5Hash.Hash(fileName));

            FileInfo MonFich = new FileInfo(fileName);
            // Counts filecontrol rows with this hash, this file size and type 0, the same three
            // values that AddControlFile writes.
            SQLDirectReader controle = new SQLDirectReader(SqlConnection, String.Format("SELECT Count(*) FROM filecontrol WHERE md5 = '{0}' AND size = '{1}' AND type = '{2}'", MD5, MonFich.Length, 0));
            controle.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                // The callback keeps the first count read; ContextReturnData stays null when the
                // query returns no row.
                Reader.ContextReturnData = null;
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    Reader.ContextReturnData = SqlDataResult.DataReader.GetInt32(0);
                    break;
                }
            };
            controle.Execute(Source);

            // With no result it throws rather than treat the file as new; a count of one or more
            // means the file was already imported.
            if (controle.ContextReturnData == null)
            {
                throw new UEG_Exception(eThrowErrNetworkLayer.TransfertFiles_Exception01);
            }
            else
            {
                return ((int)controle.ContextReturnData >= 1);
            }
        }


        /// <summary>
        /// Instructions pour l'ajout d'un fichier dans la table des fichiers contrôlés.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        protected RepGestionBase.Replication.Instructions AddControlFile(string fileName)
        {
            RepGestionBase.Replication.Instructions Instructions = new RepGestionBase.Replication.Instructions();
            FileInfo MonFich = new FileInfo(fileName);
            // A single instruction on filecontrol with the hash, the size and type 0, matching the
            // lookup in ControleDuFichier; the size is read from the file again at this point.
            RepGestionBase.Replication.InstInsToUpdate insert = new RepGestionBase.Replication.InstInsToUpdate("filecontrol",
                new RepGestionBase.Replication.Field("md5", MD5),
                new RepGestionBase.Replication.Field("size", MonFich.Length),
                new RepGestionBase.Replication.Field("type", 0));
            Instructions.Add(insert);
            return Instructions;
        }

        /// <summary>
        /// Paquet de données utilisé pour remplir le DicMiseATour
        /// </summary>
        private class CodeTag
        {
            public string Tag = "";
            public DateTime Date = DateTime.MinValue;
            /// <summary>
            /// Barcode and quantity pairs in file order, one per detail line.
            /// </summary>
            public List<MetierMvt.CodeQte> DicCode = new List<MetierMvt.CodeQte>();
        }
		
		private class DonneTraMaj
        {
            public string No_MagasinC
            {
                get
                {
                    return _No_MagasinC;
                }
                set
                {
                    // "0" means unset. The first real value is accepted, after that only the same
                    // value is accepted, and anything else throws. Example: 0 to 12 passes, 12 to
                    // 12 passes, 12 to 15 throws.
                    if (_No_MagasinC != "0" && _No_MagasinC != value)
                    {
                        throw new UEG_Exception(eThrowErrNetworkLayer.DaemonMain_Exception11, LoadPack.Translate("les transferts à sens multiple ne sont pas pris en charge par le programme"));
                    }
                    _No_MagasinC = value;
                }
            }
            public string No_MagasinD
            {
                get
                {
                    return _No_MagasinD;
                }
                set
                {
                    // Same single-direction rule as No_MagasinC, applied to the other store
                    // number.
                    if (_No_MagasinD != "0" && _No_MagasinD != value)
                    {
                        throw new UEG_Exception(eThrowErrNetworkLayer.DaemonMain_Exception11, LoadPack.Translate("les transferts à sens multiple ne sont pas pris en charge par le programme"));
                    }
                    _No_MagasinD = value;
                }
            }
            public String Code_Modele = "";
            public String Niveau1 = "";
            public String Niveau2 = "";
            public String Niveau3 = "";
            public String Niveau4 = "";
            public String Taille = "";
            public string Code = "";
            public string _No_MagasinC = "0";
            public string _No_MagasinD = "0";
            public string No_CritMod = "";
            public string No_Libtaille = "";
            /// <summary>
            /// Two separate lists of quantity lines, each kept in the order added.
            /// </summary>
            public List<LigQte> QteSaisies = new List<LigQte>();
            public List<LigQte> QteTransferts = new List<LigQte>();


        }

        private class LigQte
        {
            public int QteDemander;
            public int QteAjour;
            public long Code_Ent = 0;
            public string No_Dettail = "";
            public string No_Collection = "";
            /// <summary>
            /// Sets the two quantities and the detail number; the longer constructor chains here
            /// and then adds Code_Ent and No_Collection.
            /// </summary>
            public LigQte(int QteDemander, string No_Dettail, int QteAjour)
            {
                this.QteDemander = QteDemander;
                this.No_Dettail = No_Dettail;
                this.QteAjour = QteAjour;
            }

            public LigQte(int QteDemander, string No_Dettail, int QteAjour, long Code_Ent, string No_Collection)
                : this(QteDemander, No_Dettail, QteAjour)
            {
                this.Code_Ent = Code_Ent;
                this.No_Collection = No_Collection;
            }
        }

        private class MiseTra
        {
            /// <summary>
            /// Plain record whose fields start at zero, empty text or DateTime.MinValue.
            /// </summary>
            public long Code_Ent = 0;
            public DateTime Date = DateTime.MinValue;
            public string No_Collection = "";
            public string Libelle = "";
            public string No_EntTra = "";
        }
    }
}
