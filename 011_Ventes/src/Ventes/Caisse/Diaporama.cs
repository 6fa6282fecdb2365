/*
 * Shows the photos of one photo sequence in turn in a zoomed picture box. Setting NoDiaporama to a
 * new value reloads everything: Vider stops the timer and disposes the kept bitmaps, then Charger
 * reads the sequence's resource ids in list order and decodes each one into a Bitmap. The first
 * photo is shown at once, and the timer runs only when there are at least two. Each tick calls
 * Suivante, which advances cyclically. Dispose empties the list and frees the timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using LienSGBDM;
using LoadResources;
using logger;
using RepGestionSQL;
using TemplateObjet;

namespace Ventes
{
    /// <summary>
    /// Les photos du produit de la ligne choisie du détail, l'une après l'autre : NoDiaporama est la séquence de photos
    /// (sequencephoto) de la déclinaison ; ses photos (listesequencephoto, dans l'ordre) sont lues dans les ressources de la base
    /// (photo.no_ressource) et défilent toutes les Intervalle millisecondes. 0 : rien à montrer.
    /// </summary>
    public class Diaporama : PictureBox
    {
        /// <summary>
        /// 0 means no sequence; assigning the current number again does nothing, so no reload
        /// happens.
        /// </summary>
        private long _NoDiaporama;
        private readonly List<Image> _Images = new List<Image>();
        /// <summary>
        /// Index in _Images of the photo on screen; reset to 0 by every reload.
        /// </summary>
        private int _Courante;
        private readonly Timer _Timer = new Timer();

        public Diaporama()
        {
            SizeMode = PictureBoxSizeMode.Zoom;
            BackColor = SystemColors.Window;
            _Timer.Interval = 3000;
            _Timer.Tick += (s, e) => Suivante();
        }

        /// <summary>Durée d'une photo (ms)</summary>
        public int Intervalle
        {
            get { return _Timer.Interval; }
            // Values under 500 are raised, e.g. 200 gives a 500 ms photo.
            set { _Timer.Interval = Math.Max(500, value); }
        }

        /// <summary>Le nombre de photos chargées.</summary>
        public int NombrePhotos { get { return _Images.Count; } }

        public long NoDiaporama
        {
            get { return _NoDiaporama; }
            set
            {
                if (value == _NoDiaporama) return;
                _NoDiaporama = value;
                Charger();
            }
        }

        private void Vider()
        {
            _Timer.Stop();
            // Image is cleared before the bitmaps are disposed, so the box never keeps a disposed
            // image.
            Image = null;
            foreach (Image i in _Images) i.Dispose();
            _Images.Clear();
            _Courante = 0;
        }

        private void Charger()
        {
            Vider();
            // With 0 or no connection list the box simply stays empty after Vider.
            if (_NoDiaporama == 0 || SGBDM.ListeConnexions == null) return;
            ProgressTraitment t = new ProgressTraitment(ULog.AppLog, LoadPack.Translate("Photos du produit"));
            var ressources = new List<string>();
            SQLDirectReader.QuickSql(t, SGBDM.ListeConnexions, string.Format(CultureInfo.InvariantCulture,
                "SELECT p.no_ressource FROM listesequencephoto AS l JOIN photo AS p ON (p.no_photo = l.no_photo) " +
                "WHERE l.no_sequencephoto = {0} AND p.quarantaine = 0 AND p.no_ressource IS NOT NULL ORDER BY l.index", _NoDiaporama),
                r => { while (r.Read()) ressources.Add(r.GetString(0)); });
            foreach (string id in ressources)
            {
                try
                {
                    // Each resource is copied to memory and redrawn into a new Bitmap, so the kept
                    // image no longer needs the stream Image.FromStream read.
                    using (var flux = new SqlResourceStream(t, SGBDM.ListeConnexions, id))
                    using (var copie = new MemoryStream())
                    {
                        flux.CopyTo(copie);
                        copie.Position = 0;
                        using (Image lue = Image.FromStream(copie))
                            _Images.Add(new Bitmap(lue));
                    }
                }
                catch (Exception e)
                {
                    // An unreadable photo is logged and skipped; the others still load.
                    ULog.AppLog.Warning(e, LoadPack.StringFormat("Photo {0} illisible", id));
                }
            }
            if (_Images.Count > 0) Image = _Images[0];
            if (_Images.Count > 1) _Timer.Start();
        }

        private void Suivante()
        {
            if (_Images.Count == 0) return;
            // Wraps around: with 3 photos, index 2 goes back to 0.
            _Courante = (_Courante + 1) % _Images.Count;
            Image = _Images[_Courante];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Vider();
                _Timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
