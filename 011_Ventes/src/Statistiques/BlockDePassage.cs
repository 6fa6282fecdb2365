using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using RepCommon;
using VegaControl;

// Écrit pour le lot 011 (absent du premier commit) : la bande de choix des statistiques de vente, que AnalyseRFS et
// AnalyseCaTrancheHoraire emploient sans préfixe (d'où l'espace Ventes.Statistiques).
namespace Ventes.Statistiques
{
    /// <summary>La commande (sous-requête SQL des journées de vente retenues) que la bande de choix vient de construire.</summary>
    public class CommandeEventArgs : EventArgs
    {
        public readonly string Commande;

        public CommandeEventArgs(string Commande)
        {
            this.Commande = Commande;
        }
    }

    /// <summary>
    /// La bande de choix des statistiques de vente : la période (du … au …), les caisses (de … à …) et le magasin de
    /// ParameCaisse ; Commande() rend la sous-requête des numéros des journées de vente (entvte) retenues, CommandeN_1()
    /// celle de la même période un an plus tôt, au même jour de la semaine (52 semaines avant). Lecture() (ou le bouton
    /// Actualiser) prévient l'écran par EvActionCommande. En mode semaine, la période va du lundi au dimanche.
    /// </summary>
    public class BlockDePassage : UserControl
    {
        readonly VLabel _Du, _Au, _Caisses, _A, _InfoN_1;
        readonly AvDate _DateDeb, _DateFin;
        readonly VNumericUpDown _CaisseDeb, _CaisseFin;
        readonly VButton _Actualiser;
        ParameCaisse _ParameCaisse;
        bool _ModeSemaine, _AnneeN_1, _Lecture;

        /// <summary>La période ou les caisses ont été validées : la commande de lecture.</summary>
        public event EventHandler<CommandeEventArgs> EvActionCommande;

        public BlockDePassage()
        {
            _Du = Etiquette(LoadPack.Translate("Du"), 26);
            _DateDeb = new AvDate { Width = 101 };
            _Au = Etiquette(LoadPack.Translate("au"), 22);
            _DateFin = new AvDate { Width = 101, DateMin = null };
            _Caisses = Etiquette(LoadPack.Translate("Caisses"), 50);
            _CaisseDeb = new VNumericUpDown { Width = 46, Minimum = 0, Maximum = 99 };
            _A = Etiquette(LoadPack.Translate("à"), 16);
            _CaisseFin = new VNumericUpDown { Width = 46, Minimum = 0, Maximum = 99, Value = 99 };
            _Actualiser = new VButton { Text = LoadPack.Translate("Actualiser"), Width = 80, Height = 23 };
            _InfoN_1 = Etiquette("", 200);
            _InfoN_1.ForeColor = SystemColors.GrayText;
            _InfoN_1.Visible = false;
            _DateFin.DateMin = _DateDeb;
            int x = 0;
            foreach (Control c in new Control[] { _Du, _DateDeb, _Au, _DateFin, _Caisses, _CaisseDeb, _A, _CaisseFin, _Actualiser, _InfoN_1 })
            {
                c.Location = new Point(x, 0);
                x += c.Width + 4;
                Controls.Add(c);
            }
            _Actualiser.Click += (s, e) => Lecture();
            _DateDeb.DataChanged += (s, e) => MettreAJourN_1();
            _DateFin.DataChanged += (s, e) => MettreAJourN_1();
            Height = 24;
            ParameCaisse = null;
        }

        static VLabel Etiquette(string texte, int largeur)
        {
            return new VLabel { Text = texte, Width = largeur, Height = 23, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>Le magasin, la période et les caisses de départ (null : aujourd'hui, toutes les caisses, tous les magasins).</summary>
        public ParameCaisse ParameCaisse
        {
            get
            {
                if (_ParameCaisse == null) _ParameCaisse = new ParameCaisse();
                _ParameCaisse.DateDeb = _DateDeb.Date.Date;
                _ParameCaisse.DateFin = _DateFin.Date.Date;
                _ParameCaisse.CaisseDeb = (int)_CaisseDeb.Value;
                _ParameCaisse.CaisseFin = (int)_CaisseFin.Value;
                return _ParameCaisse;
            }
            set
            {
                _ParameCaisse = value;
                ParameCaisse p = value ?? new ParameCaisse();
                _DateDeb.Date = p.DateDeb.Date;
                _DateFin.Date = p.DateFin.Date < p.DateDeb.Date ? p.DateDeb.Date : p.DateFin.Date;
                _CaisseDeb.Value = Math.Max(0, Math.Min(99, p.CaisseDeb));
                _CaisseFin.Value = Math.Max(0, Math.Min(99, p.CaisseFin));
                Semaine();
                MettreAJourN_1();
            }
        }

        /// <summary>La période est prise en semaines entières (du lundi au dimanche).</summary>
        public bool ModeSemaine
        {
            get { return _ModeSemaine; }
            set { _ModeSemaine = value; Semaine(); MettreAJourN_1(); }
        }

        /// <summary>La bande montre la période de comparaison de l'année précédente.</summary>
        public bool AnneeN_1
        {
            get { return _AnneeN_1; }
            set { _AnneeN_1 = value; _InfoN_1.Visible = value; MettreAJourN_1(); }
        }

        void Semaine()
        {
            if (!_ModeSemaine) return;
            DateTime deb = _DateDeb.Date.Date;
            DateTime fin = _DateFin.Date.Date;
            deb = deb.AddDays(-(((int)deb.DayOfWeek + 6) % 7));
            fin = fin.AddDays((7 - (int)fin.DayOfWeek) % 7);
            _DateDeb.Date = deb;
            _DateFin.Date = fin < deb ? deb.AddDays(6) : fin;
        }

        void MettreAJourN_1()
        {
            DateTime deb, fin;
            Periode(true, out deb, out fin);
            _InfoN_1.Text = LoadPack.StringFormat("N-1 : du {0:d} au {1:d}", deb, fin);
        }

        void Periode(bool n_1, out DateTime deb, out DateTime fin)
        {
            deb = _DateDeb.Date.Date;
            fin = _DateFin.Date.Date;
            if (fin < deb) fin = deb;
            if (n_1)
            {
                deb = deb.AddDays(-364);
                fin = fin.AddDays(-364);
            }
        }

        /// <summary>La sous-requête des numéros des journées de vente de la période, des caisses et du magasin choisis.</summary>
        public string Commande()
        {
            return Sql(false);
        }

        /// <summary>La même sous-requête pour la période de l'année précédente (52 semaines plus tôt : mêmes jours de la semaine).</summary>
        public string CommandeN_1()
        {
            return Sql(true);
        }

        string Sql(bool n_1)
        {
            DateTime deb, fin;
            Periode(n_1, out deb, out fin);
            int c1 = (int)Math.Min(_CaisseDeb.Value, _CaisseFin.Value), c2 = (int)Math.Max(_CaisseDeb.Value, _CaisseFin.Value);
            string sql = string.Format(CultureInfo.InvariantCulture,
                "SELECT ev.no_entvte FROM entvte AS ev WHERE ev.quarantaine = 0 AND ev.date_vte >= '{0}' AND ev.date_vte <= '{1}' AND ev.caisse % 100 BETWEEN {2} AND {3}",
                StringSQL.FormatSQLDate(deb), StringSQL.FormatSQLDate(fin), c1, c2);
            long magasin;
            if (_ParameCaisse != null && long.TryParse(_ParameCaisse.No_Magasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out magasin))
                sql += string.Format(CultureInfo.InvariantCulture, " AND ev.no_magasin = {0}", magasin);
            return sql;
        }

        /// <summary>Prévient l'écran (EvActionCommande) avec la commande de la période choisie.</summary>
        public void Lecture()
        {
            if (_Lecture) return;
            _Lecture = true;
            try
            {
                Semaine();
                if (EvActionCommande != null) EvActionCommande(this, new CommandeEventArgs(Commande()));
            }
            finally
            {
                _Lecture = false;
            }
        }
    }
}
