/*
 * Imports product photos from a local folder, or from an FTP folder copied into a temporary
 * folder. Each image file name is resolved to variants (critmod) through a barcode or, failing
 * that, a model code. If neither matches, it tries again without a trailing "-N" or "_N" rank.
 * Each variant's images are sorted by rank then name, shrunk to the configured maximum size and
 * hashed. They are saved as a new photo sequence, and the critmod is repointed at it. A variant
 * whose current sequence already holds the same hashes in the same order is left alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using IOLicence;
using LoadResources;
using logger;
using NetworkLayer.Utilitaires;
using norteRo.Metier.Mouvement;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;

namespace mellaNia.TacheCron
{
    /// <summary>Arguments de l'importation de photos par dossier : le dossier des images (URL : serveur FTP, ou dossier sans hôte).</summary>
    public class CronArgsPhotoParDossier : SerializableXml<CronArgsPhotoParDossier>
    {
        public VNWURL URL = new VNWURL();
    }

    /// <summary>
    /// Tâche « Importation de photos » : chaque image du dossier (jpg, jpeg, png, gif, bmp) nommée d'après un code barres, ou d'après
    /// un code modèle (toutes ses déclinaisons), est rangée dans la séquence de photos de la déclinaison. Le nom peut finir par un
    /// rang (« ROBE01-2.jpg », « 3663665000017_1.jpg ») qui ordonne les photos d'une même déclinaison. Les photos sont retaillées à la
    /// taille maximale des photos (DiaporamaInsertPhotoMaxSize) ; une déclinaison dont la séquence a déjà ces photos n'est pas réécrite.
    /// « Nombre de photos importées : N ».
    /// </summary>
    public class TacheCronPhotoParDossier : CronTacheWithArgs<CronArgsPhotoParDossier>
    {
        /// <summary>
        /// Compared against the lower-cased extension, so ".JPG" is accepted; other files in the
        /// folder are ignored.
        /// </summary>
        static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        /// <summary>
        /// The lazy code group keeps everything before the last separator: "ROBE01-2" gives code
        /// ROBE01 and rank 2, and "3663665000017_1" gives rank 1. A rank has one or two digits, so
        /// "X-123" does not match.
        /// </summary>
        static readonly Regex Rang = new Regex(@"^(?<code>.+?)[-_](?<rang>\d{1,2})$");

        /// <summary>
        /// One image file bound for one variant; a file that matches a model with several variants
        /// yields one entry per variant.
        /// </summary>
        class PhotoFichier
        {
            public string Chemin;
            public int Rang;
            public string Nom;
        }

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            using (ctx.UseLog("Importation de photos", true, true, false, false))
            {
                ULog Log = ctx.Logs;
                // Null when the URL is missing or the local folder does not exist; the task then
                // fails without reading anything.
                string Dossier = LireDossier(ctx);
                if (Dossier == null)
                {
                    OutArgs.IsError = true;
                    OutArgs.Message = LoadPack.Translate("Le dossier des photos n'existe pas");
                    return;
                }

                // Les images par déclinaison, dans l'ordre de leur rang.
                Dictionary<long, List<PhotoFichier>> ParCritmod = new Dictionary<long, List<PhotoFichier>>();
                // Counts files that matched nothing; any such file marks the task as failed at the
                // end.
                int Inconnues = 0;
                foreach (FileInfo Fichier in new DirectoryInfo(Dossier).GetFiles())
                {
                    if (Array.IndexOf(Extensions, Fichier.Extension.ToLowerInvariant()) < 0) continue;
                    string Nom = Path.GetFileNameWithoutExtension(Fichier.Name);
                    int NoRang = 0;
                    // The full name is tried first, so a code that itself ends in "-2" is found
                    // before the rank is split off.
                    List<long> Critmods = Declinaisons(ctx, Nom);
                    if (Critmods.Count == 0)
                    {
                        Match m = Rang.Match(Nom);
                        if (m.Success)
                        {
                            Critmods = Declinaisons(ctx, m.Groups["code"].Value);
                            // Files without a rank keep rank 0 and sort before ranked files of the
                            // same variant.
                            NoRang = int.Parse(m.Groups["rang"].Value, CultureInfo.InvariantCulture);
                        }
                    }
                    if (Critmods.Count == 0)
                    {
                        Inconnues++;
                        Log.Warning(LoadPack.StringFormat("Aucun modèle ni code barres pour la photo {0}", Fichier.Name));
                        continue;
                    }
                    // With a model code, the same file goes to every variant of the model:
                    // ROBE01.jpg for a model with 3 variants adds 3 entries.
                    foreach (long Critmod in Critmods)
                    {
                        if (!ParCritmod.ContainsKey(Critmod)) ParCritmod.Add(Critmod, new List<PhotoFichier>());
                        ParCritmod[Critmod].Add(new PhotoFichier { Chemin = Fichier.FullName, Rang = NoRang, Nom = Fichier.Name });
                    }
                }

                // A value of 0 or less disables resizing.
                int TailleMax = ctx.UserParams.Comportement.DiaporamaInsertPhotoMaxSize;
                int Importees = 0;
                foreach (KeyValuePair<long, List<PhotoFichier>> Critmod in ParCritmod)
                {
                    ctx.ProgressTraitment.CancelCheck();
                    // Orders by rank, then by file name case-insensitively, so ROBE01.jpg (rank 0)
                    // comes before ROBE01-1.jpg and ROBE01-2.jpg.
                    Critmod.Value.Sort((a, b) => a.Rang != b.Rang ? a.Rang.CompareTo(b.Rang) : string.Compare(a.Nom, b.Nom, StringComparison.OrdinalIgnoreCase));
                    List<KeyValuePair<string, byte[]>> Photos = new List<KeyValuePair<string, byte[]>>();
                    foreach (PhotoFichier Photo in Critmod.Value)
                    {
                        try
                        {
                            byte[] Octets;
                            // An image is resized only when one side exceeds the maximum;
                            // otherwise it is copied into a new Bitmap. In both cases it is saved
                            // again in the format of the file read.
                            using (Image Lue = Image.FromFile(Photo.Chemin))
                            using (Image Retaillee = TailleMax > 0 && (Lue.Width > TailleMax || Lue.Height > TailleMax) ? LoadPack.RetailImg(Lue, TailleMax) : new Bitmap(Lue))
                                Octets = LoadPack.HiResSaveImg(Retaillee, Lue.RawFormat);
                            // The hex hash of the saved bytes is the key that MemesPhotos compares
                            // with the stored md5 column.
                            Photos.Add(new KeyValuePair<string, byte[]>(Md5Hash.HexaHash(Octets), Octets));
                        }
                        catch (Exception e)
                        {
                            // An unreadable file is skipped with a warning; the warning alone does
                            // not flag the task, because only errors and unknown files are
                            // checked.
                            Log.Warning(LoadPack.StringFormat("La photo {0} n'est pas une image lisible : {1}", Photo.Nom, e.Message));
                        }
                    }
                    // When no file of the variant could be read, the variant's current sequence
                    // stays untouched.
                    if (Photos.Count == 0) continue;

                    // The current sequence number, or null or DBNull when the variant has none.
                    object Ancienne = ctx.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_sequencephoto FROM critmod WHERE no_critmod = {0}", Critmod.Key));
                    // Unchanged photos in the same order are not rewritten, so rerunning on the
                    // same folder causes no new writes.
                    if (Ancienne != null && !(Ancienne is DBNull) && MemesPhotos(ctx, Convert.ToInt64(Ancienne), Photos))
                    {
                        Log.Info(LoadPack.StringFormat("Les photos de la déclinaison {0} sont déjà à jour", Critmod.Key));
                        continue;
                    }

                    MetierSequencePhoto Sequence = new MetierSequencePhoto(ctx.UserParams);
                    // Passes the old sequence number, or the "%nil%" marker when the variant has
                    // no sequence.
                    Sequence.SetOldNoSequencePhoto(Ancienne == null || Ancienne is DBNull ? "%nil%" : Convert.ToString(Ancienne, CultureInfo.InvariantCulture));
                    foreach (KeyValuePair<string, byte[]> Photo in Photos) Sequence.AddPhoto(Photo.Key, Photo.Value);
                    Sequence.Sauvegarde(ctx, true);
                    // Sent only after Sauvegarde, so the critmod points at the number of the
                    // sequence that was just saved.
                    ctx.SendToReplicateur(new InstUpdateNoInterne("critmod", new Field("no_sequencephoto", Sequence.GetSequencePhotoNoSequencePhoto()), Critmod.Key.ToString(CultureInfo.InvariantCulture)));
                    // Counts photos per variant, so one model image spread over 3 variants adds 3.
                    Importees += Photos.Count;
                    Log.Info(LoadPack.StringFormat("{0} photo(s) pour la déclinaison {1}", Photos.Count, Critmod.Key));
                }

                OutArgs.Message = LoadPack.StringFormat("Nombre de photos importées : {0}", Importees);
                Log.Info(OutArgs.Message);
                // Warnings from unreadable images or up-to-date variants do not make the task
                // fail.
                if (Inconnues > 0 || Log.HasErrors) OutArgs.IsError = true;
            }
        }

        /// <summary>Le dossier local des images : celui de l'URL, ou celui où elles sont téléchargées du serveur FTP ; null s'il n'existe pas.</summary>
        string LireDossier(ContexteReplicateur ctx)
        {
            if (_Configuration.URL == null) return null;
            if (string.IsNullOrEmpty(_Configuration.URL.Host))
                return Directory.Exists(_Configuration.URL.Path) ? _Configuration.URL.Path : null;
            // Concatenated onto TmpPath, which must end with a separator. The folder is recreated
            // on each run so that images from an earlier download are not imported again.
            string Dossier = ctx.Daemon.Config.TmpPath + "PhotoParDossier";
            if (Directory.Exists(Dossier)) Directory.Delete(Dossier, true);
            Directory.CreateDirectory(Dossier);
            FtpClient Ftp = new FtpClient(ctx.Daemon.Config.Proxy);
            Ftp.URL = _Configuration.URL;
            Ftp.Login(ctx.ProgressTraitment);
            try
            {
                // Only names with an image extension are downloaded.
                foreach (string Nom in Ftp.GetFileList(ctx.ProgressTraitment))
                    if (Array.IndexOf(Extensions, Path.GetExtension(Nom).ToLowerInvariant()) >= 0)
                        Ftp.Download(ctx.ProgressTraitment, Nom, Path.Combine(Dossier, Nom));
            }
            finally
            {
                Ftp.Close();
            }
            return Dossier;
        }

        /// <summary>Les déclinaisons du code barres, sinon celles du modèle de ce code.</summary>
        static List<long> Declinaisons(ContexteReplicateur ctx, string Code)
        {
            List<long> Critmods = new List<long>();
            // Quotes are doubled because the code is put straight into both queries.
            string Sql = Code.Replace("'", "''");
            // DISTINCT keeps one row per variant, even when several links join the barcode to it.
            // The extra condition from RetourWhereArticle restricts which codes count as articles.
            ctx.SQLReader(string.Format("SELECT DISTINCT cc.no_critmod FROM code AS c JOIN critcode AS cc ON (cc.no_code = c.no_code AND cc.quarantaine = 0) " +
                "JOIN critmod AS cm ON (cm.no_critmod = cc.no_critmod AND cm.quarantaine = 0) WHERE c.code = '{0}' AND c.quarantaine = 0 AND {1}", Sql, RepCommon.ConditionCode.RetourWhereArticle("c")),
                Ligne => Critmods.Add(Ligne.DataReader.GetInt64(0)));
            // The model lookup runs only when no barcode matched, ignores case and lists variants
            // by number.
            if (Critmods.Count == 0)
                ctx.SQLReader(string.Format("SELECT cm.no_critmod FROM modele AS m JOIN critmod AS cm ON (cm.no_modele = m.no_modele AND cm.quarantaine = 0) " +
                    "WHERE lower(m.code_modele) = lower('{0}') AND m.quarantaine = 0 ORDER BY cm.no_critmod", Sql),
                    Ligne => Critmods.Add(Ligne.DataReader.GetInt64(0)));
            return Critmods;
        }

        /// <summary>Vrai si la séquence a exactement ces photos (empreintes), dans cet ordre.</summary>
        static bool MemesPhotos(ContexteReplicateur ctx, long Sequence, List<KeyValuePair<string, byte[]>> Photos)
        {
            // Hashes of the sequence's active photos, in the order of their index.
            List<string> Empreintes = new List<string>();
            ctx.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT p.md5 FROM listesequencephoto AS l JOIN photo AS p ON (p.no_photo = l.no_photo) " +
                "WHERE l.no_sequencephoto = {0} AND l.quarantaine = 0 ORDER BY l.index", Sequence), Ligne => Empreintes.Add(Ligne.DataReader.GetString(0)));
            // A different count means different photos. Otherwise the hashes are compared position
            // by position, so the same photos in another order count as a change.
            if (Empreintes.Count != Photos.Count) return false;
            for (int i = 0; i < Photos.Count; i++)
                if (Empreintes[i] != Photos[i].Key) return false;
            return true;
        }
    }
}
