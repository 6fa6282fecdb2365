// Stand-in for the customer pole display (afficheur client) of the till: two lines of 20 characters. What the till queues for it
// (GestionAfficheur.AfficheurEnCours.QueueVente) is shown by writing the two lines, with the time, to
// <RALRIFEN_PERIPHERIQUES>/afficheur/affichage.txt; with no sale in progress (ModeVente false) it shows the welcome message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ImpressionDirect.Afficheur
{
    /// <summary>Une information pour l'afficheur client : une ligne de vente (libellé, quantité, prix) ou un total (Total vrai).</summary>
    public class DonneeVente
    {
        public string Text = "";
        public decimal Qte;
        public decimal Prix;
        public decimal PrixTotal;
        /// <summary>Reste à payer (total du débit moins les règlements)</summary>
        public decimal RestTotal;
        public string Symbole = "";
        public bool Total;

        /// <summary>Les deux lignes de 20 caractères affichées.</summary>
        public string[] Lignes()
        {
            if (Total)
            {
                string l2 = Montant(PrixTotal);
                if (RestTotal != 0m && RestTotal != PrixTotal)
                    l2 = Montant(PrixTotal) + " / " + Montant(RestTotal);
                return new[] { Cadre(Text), Droite(l2) };
            }
            string qte = Qte.ToString("0.###", CultureInfo.CurrentCulture);
            // La ligne la plus complète qui tient sur l'afficheur : quantité, prix et total ; sans les symboles ; la quantité et le total.
            string l = string.Format("{0} x {1} = {2}", qte, Montant(Prix), Montant(PrixTotal));
            if (l.Length > GestionAfficheur.Largeur)
                l = string.Format("{0} x {1} = {2}", qte, Prix.ToString("n2", CultureInfo.CurrentCulture), PrixTotal.ToString("n2", CultureInfo.CurrentCulture));
            if (l.Length > GestionAfficheur.Largeur)
                l = string.Format("{0} x = {1}", qte, Montant(PrixTotal));
            return new[] { Cadre(Text), Droite(l) };
        }

        private string Montant(decimal m)
        {
            return m.ToString("n2", CultureInfo.CurrentCulture) + (Symbole == "" ? "" : " " + Symbole);
        }

        internal static string Cadre(string t)
        {
            t = (t ?? "").Replace('\n', ' ').Replace('\r', ' ');
            return t.Length > GestionAfficheur.Largeur ? t.Substring(0, GestionAfficheur.Largeur) : t.PadRight(GestionAfficheur.Largeur);
        }

        internal static string Droite(string t)
        {
            t = t ?? "";
            return t.Length > GestionAfficheur.Largeur ? t.Substring(t.Length - GestionAfficheur.Largeur) : t.PadLeft(GestionAfficheur.Largeur);
        }
    }

    /// <summary>File des informations à afficher, vidée par l'afficheur dans l'ordre.</summary>
    public class FileVente
    {
        private readonly Queue<DonneeVente> _File = new Queue<DonneeVente>();
        private readonly GestionAfficheur _Afficheur;

        internal FileVente(GestionAfficheur Afficheur)
        {
            _Afficheur = Afficheur;
        }

        public int Count { get { lock (_File) return _File.Count; } }

        public void Enqueue(DonneeVente Donnee)
        {
            lock (_File) _File.Enqueue(Donnee);
            _Afficheur.Reveiller();
        }

        public void Clear()
        {
            lock (_File) _File.Clear();
        }

        internal DonneeVente Dequeue()
        {
            lock (_File) return _File.Count == 0 ? null : _File.Dequeue();
        }
    }

    /// <summary>L'afficheur client de la caisse.</summary>
    public class GestionAfficheur
    {
        public const int Largeur = 20;

        private static GestionAfficheur _AfficheurEnCours;
        private readonly AutoResetEvent _Signal = new AutoResetEvent(false);
        private readonly FileVente _QueueVente;
        private bool _ModeVente;
        private Thread _Thread;

        /// <summary>Message affiché hors vente</summary>
        public string Accueil = "Bienvenue";

        public static GestionAfficheur AfficheurEnCours
        {
            get
            {
                if (_AfficheurEnCours == null)
                    _AfficheurEnCours = new GestionAfficheur();
                return _AfficheurEnCours;
            }
        }

        private GestionAfficheur()
        {
            _QueueVente = new FileVente(this);
        }

        public FileVente QueueVente { get { return _QueueVente; } }

        /// <summary>Vente en cours : l'afficheur montre la file ; hors vente, le message d'accueil.</summary>
        public bool ModeVente
        {
            get { return _ModeVente; }
            set
            {
                bool change = _ModeVente != value;
                _ModeVente = value;
                if (change && !value)
                    Afficher(new[] { DonneeVente.Cadre(Accueil), DonneeVente.Cadre("") });
            }
        }

        internal void Reveiller()
        {
            if (ParamIDirect.OptionIDirect.PortAfficheur.TypeDePort == ParamIDirect.TypeDePortAfficheur.Aucun)
            {
                _QueueVente.Clear();
                return;
            }
            lock (this)
            {
                if (_Thread == null)
                {
                    _Thread = new Thread(Vider) { IsBackground = true, Name = "Afficheur client" };
                    _Thread.Start();
                }
            }
            _Signal.Set();
        }

        private void Vider()
        {
            while (true)
            {
                _Signal.WaitOne(1000);
                DonneeVente d;
                while ((d = _QueueVente.Dequeue()) != null)
                    Afficher(d.Lignes());
            }
        }

        /// <summary>Écrit les deux lignes affichées dans le fichier de l'afficheur.</summary>
        internal void Afficher(string[] Lignes)
        {
            string dossier = ParamIDirect.OptionIDirect.PortAfficheur.Dossier;
            if (dossier == null) return;
            lock (this)
            {
                Directory.CreateDirectory(dossier);
                var sb = new StringBuilder();
                sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                foreach (string l in Lignes) sb.AppendLine("|" + l + "|");
                File.AppendAllText(Path.Combine(dossier, "affichage.txt"), sb.ToString(), Encoding.UTF8);
            }
        }
    }
}
