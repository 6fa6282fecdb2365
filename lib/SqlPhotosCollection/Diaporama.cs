using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using LienSGBDM;
using LoadResources;
using logger;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace SqlPhotosCollection
{
    /// <summary>Un diaporama vient d'être lié à une séquence de photos (Source.NoDiaporama : son numéro).</summary>
    public delegate void StdDiaporamaEvent(Diaporama Source);

    /// <summary>Qui peut modifier les photos d'un diaporama.</summary>
    public enum DiaporamaModifiableState
    {
        /// <summary>L'utilisateur ajoute et retire les photos.</summary>
        Modifiable,
        /// <summary>La fiche qui le contient décide : les photos se modifient quand elle est modifiable (le contrôle actif).</summary>
        automaticByTemplate,
    }

    /// <summary>
    /// Les photos d'une séquence (sequencephoto ; listesequencephoto : no_photo à la position index ; photo : l'image en base64 dans
    /// data, ou dans la ressource no_ressource), montrées l'une après l'autre toutes les SlideTime millisecondes. NoDiaporama est le
    /// numéro de la séquence (0 : aucune). Modifiable, le diaporama ajoute des photos (menu « Ajouter une photo… » ou fichiers déposés)
    /// et en retire (menu « Retirer cette photo ») : la séquence est créée à la première photo, sous le titre TitleDiaporamaByDefault,
    /// et DiaporamaBinded est alors levé pour que la fiche qui le contient garde son numéro. Les photos plus grandes que PhotosSizeMax
    /// pixels (0 : sans limite) sont réduites ; une photo déjà en base (même empreinte MD5 et même taille) est reprise. Les
    /// instructions sont envoyées au réplicateur avec la priorité RepPriorities ; OnePictureOnly : la séquence n'a qu'une photo,
    /// qu'une nouvelle remplace.
    /// </summary>
    public class Diaporama : UserControl
    {
        class Photo
        {
            public long NoListe;
            public Image Image;
        }

        readonly PictureBox _Image = new PictureBox();
        readonly Label _Titre = new Label();
        readonly ContextMenuStrip _Menu = new ContextMenuStrip();
        readonly ToolStripMenuItem _Ajouter;
        readonly ToolStripMenuItem _Retirer;
        readonly Timer _Timer = new Timer();
        readonly List<Photo> _Photos = new List<Photo>();
        long _NoDiaporama;
        int _Courante;
        string _Libelle = "";

        /// <summary>Le diaporama vient d'être lié à une nouvelle séquence (créée à sa première photo).</summary>
        public event StdDiaporamaEvent DiaporamaBinded;

        public Diaporama()
        {
            BackColor = SystemColors.Window;
            _Timer.Interval = 2000;
            _Timer.Tick += (s, e) => Suivante();

            _Titre.Dock = DockStyle.Bottom;
            _Titre.Height = 16;
            _Titre.TextAlign = ContentAlignment.MiddleCenter;
            _Titre.ForeColor = SystemColors.GrayText;
            _Image.Dock = DockStyle.Fill;
            _Image.SizeMode = PictureBoxSizeMode.Zoom;
            _Image.Click += (s, e) => Suivante();
            AllowDrop = true;
            _Image.AllowDrop = true;
            _Image.DragEnter += (s, e) => OnDragEnter(e);
            _Image.DragDrop += (s, e) => OnDragDrop(e);

            _Ajouter = new ToolStripMenuItem(LoadPack.Translate("Ajouter une photo..."), null, (s, e) => ChoisirPhotos());
            _Retirer = new ToolStripMenuItem(LoadPack.Translate("Retirer cette photo"), null, (s, e) => RetirerPhoto());
            _Menu.Items.Add(_Ajouter);
            _Menu.Items.Add(_Retirer);
            _Menu.Opening += (s, e) =>
            {
                // Adding needs a connection pool. Removing needs a photo on show.
                _Ajouter.Enabled = PeutModifier && SGBDM.ListeConnexions != null;
                _Retirer.Enabled = PeutModifier && _Photos.Count > 0;
            };
            ContextMenuStrip = _Menu;
            _Image.ContextMenuStrip = _Menu;

            Controls.Add(_Image);
            Controls.Add(_Titre);
            AfficherTitre();
        }

        /// <summary>Le numéro de la séquence de photos (0 : aucune) ; l'affecter charge ses photos.</summary>
        [DefaultValue(0L)]
        public long NoDiaporama
        {
            get { return _NoDiaporama; }
            set
            {
                // A negative number is stored as 0. Every assignment reloads, even of the same
                // value.
                _NoDiaporama = value < 0 ? 0 : value;
                Charger();
            }
        }

        /// <summary>Qui peut modifier les photos.</summary>
        [DefaultValue(DiaporamaModifiableState.Modifiable)]
        public DiaporamaModifiableState Modifiable { get; set; } = DiaporamaModifiableState.Modifiable;

        /// <summary>La séquence n'a qu'une photo : une nouvelle remplace l'ancienne.</summary>
        [DefaultValue(false)]
        public bool OnePictureOnly { get; set; }

        /// <summary>Le plus grand côté, en pixels, des photos ajoutées (les plus grandes sont réduites) ; 0 : sans limite.</summary>
        [DefaultValue(0)]
        public int PhotosSizeMax { get; set; }

        /// <summary>La priorité des instructions envoyées au réplicateur.</summary>
        [DefaultValue(RepPriorities.Normal)]
        public RepPriorities RepPriorities { get; set; } = RepPriorities.Normal;

        /// <summary>La durée de chaque photo (ms).</summary>
        [DefaultValue(2000)]
        public int SlideTime
        {
            get { return _Timer.Interval; }
            // The interval never goes below 500 ms, so 100 becomes 500.
            set { _Timer.Interval = Math.Max(500, value); }
        }

        /// <summary>Le titre d'une séquence créée par le diaporama.</summary>
        [DefaultValue("Diaporama")]
        public string TitleDiaporamaByDefault { get; set; } = "Diaporama";

        bool PeutModifier
        {
            get { return Enabled && (Modifiable == DiaporamaModifiableState.Modifiable || Modifiable == DiaporamaModifiableState.automaticByTemplate); }
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            e.Effect = PeutModifier && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            string[] fichiers = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (fichiers != null && fichiers.Length > 0) AjouterPhotos(fichiers);
        }

        void ChoisirPhotos()
        {
            using (OpenFileDialog choix = new OpenFileDialog())
            {
                choix.Title = LoadPack.Translate("Ajouter une photo");
                choix.Filter = LoadPack.Translate("Images") + "|*.jpg;*.jpeg;*.png;*.gif;*.bmp|" + LoadPack.Translate("Tous les fichiers") + "|*.*";
                choix.Multiselect = !OnePictureOnly;
                if (choix.ShowDialog(FindForm()) == DialogResult.OK) AjouterPhotos(choix.FileNames);
            }
        }

        /// <summary>
        /// Ajoute à la séquence les photos de ces fichiers (la première seulement si OnePictureOnly, qui remplace alors la photo de la
        /// séquence) ; la séquence est créée si le diaporama n'en a pas, puis DiaporamaBinded est levé.
        /// </summary>
        public void AjouterPhotos(params string[] Fichiers)
        {
            // Does nothing when the photos cannot be modified or no file is given.
            if (!PeutModifier || Fichiers == null || Fichiers.Length == 0) return;
            List<byte[]> contenus = new List<byte[]>();
            // Every file is read and prepared before the database action. A missing file or a
            // non-image therefore throws before any instruction is sent.
            foreach (string fichier in OnePictureOnly ? Fichiers.Take(1) : Fichiers)
                contenus.Add(Preparer(File.ReadAllBytes(fichier), fichier));
            // The properties are copied into locals here, so the action and its callback use the
            // values in force when AjouterPhotos was called.
            long sequence = _NoDiaporama;
            bool nouvelle = sequence == 0;
            string titre = string.IsNullOrEmpty(TitleDiaporamaByDefault) ? LoadPack.Translate("Diaporama") : TitleDiaporamaByDefault;
            RepPriorities priorite = RepPriorities;
            bool une = OnePictureOnly;
            SGBDM.Action(FindForm(), c =>
            {
                // A sequence is created only when the control has none. Its number comes back as
                // text and is parsed with the invariant culture.
                if (sequence == 0)
                    sequence = long.Parse(c.SendToReplicateur(new InsInsertMagic("sequencephoto", new Field("libelle", titre)), priorite)
                        .ReturnNo_Interne("sequencephoto"), CultureInfo.InvariantCulture);
                else if (une)
                    c.SendToReplicateur(new InstructionUpdateWithCondition("listesequencephoto", new[] { new Field("quarantaine", 1) },
                        "no_sequencephoto = {0} AND quarantaine = 0", new Field("no_sequencephoto", sequence)), priorite);
                // Only lines not in quarantine count. No line gives index 0, otherwise MAX + 1:
                // with indexes 0, 1 and 2, two new photos get 3 and 4.
                object max = c.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT MAX(index) FROM listesequencephoto WHERE no_sequencephoto = {0} AND quarantaine = 0", sequence));
                int index = max == null || max is DBNull ? 0 : Convert.ToInt32(max, CultureInfo.InvariantCulture) + 1;
                foreach (byte[] contenu in contenus)
                {
                    string md5 = Empreinte(contenu);
                    // A photo already stored with the same MD5 and size is reused, taking the
                    // lowest no_photo. Otherwise a new photo row is inserted.
                    object no = c.SQLReader(string.Format(CultureInfo.InvariantCulture,
                        "SELECT no_photo FROM photo WHERE md5 = '{0}' AND size = {1} AND quarantaine = 0 ORDER BY no_photo LIMIT 1", md5, contenu.Length));
                    if (no == null || no is DBNull)
                        no = c.SendToReplicateur(new InsInsertMagic("photo", new Field("md5", md5), new Field("size", contenu.Length),
                            new Field("data", Convert.ToBase64String(contenu))), priorite).ReturnNo_Interne("photo");
                    c.SendToReplicateur(new InsInsertMagic("listesequencephoto", new Field("no_sequencephoto", sequence),
                        new Field("no_photo", Convert.ToInt64(no, CultureInfo.InvariantCulture)), new Field("index", index++)), priorite);
                }
                c.Logs.Info(LoadPack.StringFormat("{0} photo(s) ajoutée(s) à la séquence {1}", contenus.Count, sequence));
            }, t =>
            {
                // Setting NoDiaporama reloads the photos. DiaporamaBinded is raised only when this
                // call created the sequence.
                NoDiaporama = sequence;
                if (nouvelle && DiaporamaBinded != null) DiaporamaBinded(this);
            });
        }

        /// <summary>Retire de la séquence la photo montrée.</summary>
        void RetirerPhoto()
        {
            if (!PeutModifier || _Photos.Count == 0) return;
            // The line is quarantined, not deleted, and the photos are reloaded afterwards.
            long ligne = _Photos[_Courante].NoListe;
            RepPriorities priorite = RepPriorities;
            SGBDM.Action(FindForm(), c => c.SendToReplicateur(new InstUpdateNoInterne("listesequencephoto", new Field("quarantaine", 1),
                ligne.ToString(CultureInfo.InvariantCulture)), priorite), t => Charger());
        }

        /// <summary>Les octets rangés pour une photo : l'image réduite à PhotosSizeMax (JPEG), sinon le fichier tel quel.</summary>
        byte[] Preparer(byte[] contenu, string fichier)
        {
            using (MemoryStream lu = new MemoryStream(contenu))
            using (Image image = LireImage(lu, fichier))
            {
                int cote = Math.Max(image.Width, image.Height);
                // With no limit, or a largest side within it, the file bytes are kept unchanged in
                // their own format.
                if (PhotosSizeMax <= 0 || cote <= PhotosSizeMax) return contenu;
                // Example: 4000×3000 with PhotosSizeMax 1000 gives a scale of 0.25 and 1000×750.
                // Math.Max keeps each side at least 1 pixel: 4000×2 gives 1000×1.
                double echelle = (double)PhotosSizeMax / cote;
                using (Bitmap reduite = new Bitmap(Math.Max(1, (int)Math.Round(image.Width * echelle)), Math.Max(1, (int)Math.Round(image.Height * echelle))))
                {
                    using (Graphics g = Graphics.FromImage(reduite))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(image, 0, 0, reduite.Width, reduite.Height);
                    }
                    using (MemoryStream sortie = new MemoryStream())
                    {
                        // A reduced photo is always re-encoded as JPEG, whatever its source
                        // format.
                        reduite.Save(sortie, ImageFormat.Jpeg);
                        return sortie.ToArray();
                    }
                }
            }
        }

        static Image LireImage(Stream flux, string fichier)
        {
            // Image.FromStream throws ArgumentException for data that is not an image. That is
            // reported to the user as a UserBAD error naming the file.
            try { return Image.FromStream(flux); }
            catch (ArgumentException)
            {
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le fichier {0} n'est pas une image", Path.GetFileName(fichier)));
            }
        }

        static string Empreinte(byte[] contenu)
        {
            // Lowercase hex, 32 characters, the form compared with the md5 column.
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(contenu).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        void Vider()
        {
            _Timer.Stop();
            // The PictureBox lets go of the image before the bitmaps are disposed, so it never
            // paints a disposed image.
            _Image.Image = null;
            foreach (Photo p in _Photos) p.Image.Dispose();
            _Photos.Clear();
            _Courante = 0;
            _Libelle = "";
        }

        /// <summary>Lit les photos de la séquence (dans l'ordre de leur position), puis montre la première.</summary>
        void Charger()
        {
            Vider();
            // Nothing is read for sequence 0, without a connection pool, or in the designer.
            if (_NoDiaporama != 0 && SGBDM.ListeConnexions != null && !DesignMode)
            {
                ProgressTraitment t = new ProgressTraitment(ULog.AppLog, LoadPack.Translate("Photos"));
                SqlConnectionsPool pool = SGBDM.ListeConnexions;
                List<object[]> lignes = new List<object[]>();
                SQLDirectReader.QuickSql(t, pool, string.Format(CultureInfo.InvariantCulture,
                    "SELECT l.no_listesequencephoto, p.data, p.no_ressource, s.libelle FROM listesequencephoto AS l " +
                    "JOIN photo AS p ON (p.no_photo = l.no_photo) JOIN sequencephoto AS s ON (s.no_sequencephoto = l.no_sequencephoto) " +
                    "WHERE l.no_sequencephoto = {0} AND l.quarantaine = 0 AND p.quarantaine = 0 ORDER BY l.index, l.no_listesequencephoto", _NoDiaporama),
                    r => { while (r.Read()) lignes.Add(new object[] { r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3) }); });
                // With no readable line, the title is read from the sequence itself, so an empty
                // sequence still shows its name.
                if (lignes.Count == 0)
                    _Libelle = Convert.ToString(SQLDirectReader.Scalar(t, pool, string.Format(CultureInfo.InvariantCulture,
                        "SELECT libelle FROM sequencephoto WHERE no_sequencephoto = {0}", _NoDiaporama)) ?? "");
                foreach (object[] ligne in lignes)
                {
                    _Libelle = (string)ligne[3];
                    try
                    {
                        // An empty data column means the photo lives in a resource. A resource
                        // with no id gives null and the line is skipped.
                        byte[] octets = (string)ligne[1] != "" ? Convert.FromBase64String((string)ligne[1]) : LireRessource(t, pool, (string)ligne[2]);
                        if (octets == null) continue;
                        using (MemoryStream flux = new MemoryStream(octets))
                        using (Image lue = Image.FromStream(flux))
                            _Photos.Add(new Photo { NoListe = (long)ligne[0], Image = new Bitmap(lue) });
                    }
                    catch (Exception e)
                    {
                        // An unreadable photo is logged and skipped, and the others still load.
                        ULog.AppLog.Warning(e, LoadPack.StringFormat("Photo illisible dans la séquence {0}", _NoDiaporama));
                    }
                }
            }
            if (_Photos.Count > 0) _Image.Image = _Photos[0].Image;
            // The timer runs only when there are at least two photos to alternate.
            if (_Photos.Count > 1) _Timer.Start();
            AfficherTitre();
        }

        static byte[] LireRessource(ProgressTraitment t, SqlConnectionsPool pool, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            using (SqlResourceStream flux = new SqlResourceStream(t, pool, id))
            using (MemoryStream copie = new MemoryStream())
            {
                flux.CopyTo(copie);
                return copie.ToArray();
            }
        }

        void Suivante()
        {
            if (_Photos.Count == 0) return;
            // Wraps around: with 3 photos, index 2 goes back to 0.
            _Courante = (_Courante + 1) % _Photos.Count;
            _Image.Image = _Photos[_Courante].Image;
            AfficherTitre();
        }

        void AfficherTitre()
        {
            if (_Photos.Count == 0)
                _Titre.Text = _NoDiaporama == 0 ? LoadPack.Translate("Aucune photo") : LoadPack.StringFormat("{0} : aucune photo", _Libelle);
            else
                _Titre.Text = LoadPack.StringFormat("{0} ({1}/{2})", _Libelle, _Courante + 1, _Photos.Count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Vider disposes the photo bitmaps, which the PictureBox does not own.
                Vider();
                _Timer.Dispose();
                _Menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
