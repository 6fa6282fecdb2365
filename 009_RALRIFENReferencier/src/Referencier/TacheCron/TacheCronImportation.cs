/*
 * Runs every configured import in turn. For each one it fetches the matching files from an FTP
 * server or a local folder into its own numbered temporary folder and expands archives there. It
 * then feeds the files in name order to a fresh importer of the import's type, built with the
 * import's settings. Each file is counted as imported, rejected or already imported. The task is
 * flagged as failed when a file is rejected or the log holds errors or warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using LoadResources;
using logger;
using mellaNia.Common;
using mellaNia.Importateur;
using mellaNia.Utilitaire;
using NetworkLayer.Utilitaires;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using TemplateObjet;

namespace mellaNia.TacheCron
{
    /// <summary>Arguments de la tâche « Importations » : les importations à faire, chacune avec son paramétrage et ses fichiers.</summary>
    public class CronArgsImportation : SerializableXml<CronArgsImportation>
    {
        /// <summary>
        /// Une importation : son genre, le paramétrage du fournisseur (param_referencier), où sont ses fichiers (URL : serveur FTP, ou
        /// dossier quand elle n'a pas d'hôte ; Masque : les noms pris, « *.csv » par défaut) et les valeurs que ses fichiers ne donnent
        /// pas (collection, marque, saison, magasins, coefficient et frais d'achat, délai de livraison des commandes, genre de
        /// commande, sous-famille et vendeur des ventes, monnaie des prix).
        /// </summary>
        public class Importation
        {
            /// <summary>
            /// The importer type; CreerImportateur maps it to the importer class and throws on a
            /// type it does not handle.
            /// </summary>
            public TImp Type = TImp.Modele;
            public string No_Param_Referencier = "";
            public VNWURL URL = new VNWURL();
            /// <summary>
            /// Wildcard pattern: * matches any run of characters and ? one character,
            /// case-insensitive; empty means every name.
            /// </summary>
            public string Masque = "*.csv";
            public string No_Collection = "16384";
            public string No_Marque = "16384";
            public string No_Saison = "16384";
            public List<string> Magasins = new List<string>();
            public string No_Magasin = "";
            /// <summary>
            /// Purchase price coefficient and fees; only the reception, reception-order and order
            /// importers receive them (order gets the coefficient only).
            /// </summary>
            public decimal Coef_Pa = 1;
            public decimal Frais;
            /// <summary>
            /// Days added to today to give the delivery date of imported orders; 0 means today.
            /// </summary>
            public int DelaiLivraison;
            public TypeCde TypeCde = TypeCde.Cde;
            public string No_Sous_Famille = "16384";
            public string No_Vendeur = "";
            public bool SansModifStock;
            /// <summary>
            /// Passed with No_Monnaies to every importer except the category ones.
            /// </summary>
            public bool ForcerMonnaies;
            public string No_Monnaies = "16384";
        }

        public List<Importation> Importations = new List<Importation>();
    }

    /// <summary>
    /// Tâche « Importations » : pour chaque importation des arguments, prend les fichiers de son dossier ou de son serveur FTP (dans le
    /// dossier temporaire du serveur, archives décompressées), et les donne à l'importateur de son genre avec son paramétrage. Un
    /// fichier déjà importé est écarté ; un fichier en erreur est rejeté en entier (la tâche est alors en erreur, avec ses messages).
    /// </summary>
    public class TacheCronImportation : CronTacheWithArgs<CronArgsImportation>
    {
        /// <summary>
        /// Imports are numbered from 1 in list order, and each gets its own temporary folder named
        /// by that number.
        /// </summary>
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            using (ctx.UseLog("Importations", true, true, false, false))
            {
                ULog Log = ctx.Logs;
                // Run-wide counters over all imports, used for the final message and the error
                // flag.
                int Importes = 0, Rejetes = 0, Ignores = 0;
                int NoImportation = 0;
                foreach (CronArgsImportation.Importation Imp in _Configuration.Importations)
                {
                    NoImportation++;
                    // Built by string concatenation, so TmpPath must already end with a directory
                    // separator.
                    string Dossier = ctx.Daemon.Config.TmpPath + "Referencier" + Path.DirectorySeparatorChar + NoImportation.ToString();
                    // The folder is wiped first, so files left from an earlier run are never
                    // imported again.
                    if (Directory.Exists(Dossier)) Directory.Delete(Dossier, true);
                    Directory.CreateDirectory(Dossier);

                    Dictionary<string, string> Fichiers = new Dictionary<string, string>();
                    // Pattern to regex: "*.csv" becomes "^.*\.csv$" after escaping, with the
                    // escaped \* and \? turned back into .* and .
                    Regex Masque = new Regex("^" + Regex.Escape(string.IsNullOrEmpty(Imp.Masque) ? "*" : Imp.Masque).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
                    // A host means FTP; without a host the URL path is taken as a local folder.
                    if (Imp.URL != null && !string.IsNullOrEmpty(Imp.URL.Host))
                    {
                        FtpClient Ftp = new FtpClient(ctx.Daemon.Config.Proxy);
                        Ftp.URL = Imp.URL;
                        Ftp.Login(ctx.ProgressTraitment);
                        try
                        {
                            foreach (string Nom in Ftp.GetFileList(ctx.ProgressTraitment))
                            {
                                // .zip files are fetched even when the mask does not match, so
                                // that decompression can bring out matching files.
                                if (Fichiers.ContainsKey(Nom) || !(Masque.IsMatch(Nom) || Nom.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))) continue;
                                Ftp.Download(ctx.ProgressTraitment, Nom, Path.Combine(Dossier, Nom));
                                Fichiers.Add(Nom, "");
                            }
                        }
                        finally
                        {
                            // The FTP session is closed even when a download fails; the exception
                            // still ends the task.
                            Ftp.Close();
                        }
                    }
                    else if (Imp.URL != null && Directory.Exists(Imp.URL.Path))
                    {
                        foreach (FileInfo Fichier in new DirectoryInfo(Imp.URL.Path).GetFiles())
                        {
                            if (Fichiers.ContainsKey(Fichier.Name) || !(Masque.IsMatch(Fichier.Name) || Fichier.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))) continue;
                            Fichier.CopyTo(Path.Combine(Dossier, Fichier.Name), true);
                            Fichiers.Add(Fichier.Name, "");
                        }
                    }
                    else
                    {
                        // A missing folder only logs a warning and skips this import; the warning
                        // alone later marks the task as failed.
                        Log.Warning(LoadPack.StringFormat("Importation {0} : le dossier {1} n'existe pas", NoImportation, Imp.URL == null ? "" : Imp.URL.ToSecureString()));
                        continue;
                    }
                    // Receives the folder and the name dictionary; the names are listed only after
                    // this call.
                    Extracteur.DecompressionLocal(Dossier, Fichiers, null);

                    List<string> Noms = new List<string>(Fichiers.Keys);
                    // Case-insensitive name order fixes the order in which files of the same
                    // import are processed.
                    Noms.Sort(StringComparer.OrdinalIgnoreCase);
                    if (Noms.Count == 0)
                        Log.Info(LoadPack.StringFormat("Importation {0} ({1}) : aucun fichier", NoImportation, Imp.Type));

                    // One IEReplicateur per import, bound to that import's settings and sharing
                    // the task log.
                    IEReplicateur IE = new IEReplicateur(ctx.ProgressTraitment, ctx.SqlConnection, ctx.RepEnvironment, Imp.No_Param_Referencier);
                    IE.SetLog(Log);
                    foreach (string Nom in Noms)
                    {
                        // Non-matching names, such as the archives themselves, were copied only so
                        // they could be decompressed and are not imported.
                        if (!Masque.IsMatch(Nom)) continue;
                        ctx.ProgressTraitment.CancelCheck();
                        // A new importer for each file, so no counts or state carry over from one
                        // file to the next.
                        Extracteur Importateur = CreerImportateur(ctx, IE, Imp);
                        Importateur.Importer(Path.Combine(Dossier, Nom), ctx.ProgressTraitment);
                        // DejaImporte is checked first, so a skipped file is never counted as
                        // rejected even if CptError is non-zero.
                        if (Importateur.DejaImporte) Ignores++;
                        else if (Importateur.CptError != 0) Rejetes++;
                        else Importes++;
                    }
                }
                OutArgs.Message = LoadPack.StringFormat("{0} fichier(s) importé(s), {1} rejeté(s), {2} déjà importé(s)", Importes, Rejetes, Ignores);
                Log.Info(OutArgs.Message);
                // Any warning also flags the task, including warnings from a missing folder.
                if (Rejetes > 0 || Log.HasErrors || Log.HasWarning) OutArgs.IsError = true;
            }
        }

        /// <summary>L'importateur du genre de l'importation, avec son paramétrage et ses valeurs.</summary>
        static Extracteur CreerImportateur(ContexteReplicateur ctx, IEReplicateur IE, CronArgsImportation.Importation Imp)
        {
            OptionImp Options = IE.OptionImp;
            DateTime Jour = DateTime.Today;
            // A null shop list becomes an empty one before it reaches the importers.
            List<string> Magasins = Imp.Magasins ?? new List<string>();
            switch (Imp.Type)
            {
                case TImp.Modele:
                    return new IModele(IE, ctx.UserParams, Options, Imp.No_Param_Referencier, Imp.No_Collection, Imp.No_Marque, Imp.No_Saison, Magasins, Imp.ForcerMonnaies, Imp.No_Monnaies);
                case TImp.ChangementPrix:
                    return new IPrix(IE, ctx.UserParams, Options, Imp.No_Param_Referencier, Imp.No_Collection, Imp.No_Marque, Magasins, Jour, Imp.ForcerMonnaies, Imp.No_Monnaies);
                case TImp.Reception:
                    return new IReception(IE, ctx.UserParams, Options, Imp.No_Param_Referencier, Imp.No_Collection, Imp.No_Marque, Imp.No_Magasin, Jour, Imp.Coef_Pa, Imp.Frais, Imp.ForcerMonnaies, Imp.No_Monnaies);
                case TImp.RecCde:
                    return new IRecCde(IE, ctx.UserParams, Options, Imp.No_Param_Referencier, Imp.No_Collection, Imp.No_Marque, Imp.No_Magasin, Jour, Imp.Coef_Pa, Imp.Frais, Imp.ForcerMonnaies, Imp.No_Monnaies);
                case TImp.Commande:
                    // The delivery date is today plus DelaiLivraison: with a delay of 14, an order
                    // imported today is due two weeks later.
                    return new ICommande(IE, ctx.UserParams, Options, Imp.No_Param_Referencier, Imp.No_Collection, Imp.No_Marque, Imp.No_Magasin, Jour, Imp.Coef_Pa, Jour.AddDays(Imp.DelaiLivraison), Imp.TypeCde, Imp.ForcerMonnaies, Imp.No_Monnaies);
                case TImp.Vente:
                    return new IVente(IE, ctx.UserParams, Options, Imp.No_Param_Referencier, Imp.No_Sous_Famille, Imp.No_Vendeur, Imp.ForcerMonnaies, Imp.No_Monnaies, Imp.SansModifStock);
                case TImp.Categorie1:
                    return new ICategorie1(IE, ctx.UserParams, Options, Imp.No_Param_Referencier);
                case TImp.Categorie2:
                    return new ICategorie2(IE, ctx.UserParams, Options, Imp.No_Param_Referencier);
                case TImp.Categorie3:
                    return new ICategorie3(IE, ctx.UserParams, Options, Imp.No_Param_Referencier);
                case TImp.Categorie4:
                    return new ICategorie4(IE, ctx.UserParams, Options, Imp.No_Param_Referencier);
                // Any type not handled above, such as a value read from a hand-edited
                // configuration, stops the task with an error.
                default:
                    throw new UEG_Exception(ErrorSystem.BadValueImport, Imp.Type.ToString());
            }
        }
    }
}
