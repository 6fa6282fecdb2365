/*
 * Manages "si_modele" child rows held directly on the parent row, keeping at most one child per
 * site number (no_si_site). The _DicSiSite cache maps each site number to its child magic; it is
 * rebuilt after load and after clone, and AddSiModele uses it to avoid adding a duplicate child.
 * Getters and setters act on the child named by its magic, and the save handlers switch the rows'
 * read/write mode around persistence. Unlike the critmod plugin, no selection call is needed,
 * because the rows hang directly on the parent.
 */
using System;
using System.Collections.Generic;
using static RepMetier.CMetier;
using RepGestionBase.Replication;
using RepCommon;
using RepMetier;
using sydaZo.PluginMetier;

namespace sydaZo
{
    public class PMSiModele : PMInternet
    {
        private readonly object _Mutex = new object();
        private PSiModele _PSiModele = new PSiModele();

        /// <summary>
        /// Maps site number to child magic, for example {3: m1, 7: m2}.
        /// </summary>
        Dictionary<long, MagicNumber> _DicSiSite = new Dictionary<long, MagicNumber>();

        public PMSiModele() : base("modele")
        {
            // Rebuilds the cache from the loaded children; a duplicate no_si_site makes Add throw,
            // and the field must hold a boxed long.
            base.EvApresLoad += new EventHandler<ContexteMetierForLoadEventArgs>((sender, e) =>
            {
                lock (_Mutex)
                {
                    _DicSiSite.Clear();
                    foreach (TClassTable t_si_modele in (TClassTable)_Parent.GetTables("si_modele"))
                        _DicSiSite.Add((long)t_si_modele["no_si_site"], t_si_modele.MagicNumber);
                }
            });

            // Runs the same rebuild after cloning, so the cache matches the cloned rows.
            base.EvClone += new EventHandler((sender, e) =>
            {
                lock (_Mutex)
                {
                    _DicSiSite.Clear();
                    foreach (TClassTable t_si_modele in (TClassTable)_Parent.GetTables("si_modele"))
                        _DicSiSite.Add((long)t_si_modele["no_si_site"], t_si_modele.MagicNumber);
                }
            });

            // Uses the same rule as the critmod plugin: a child created with no changed fields
            // gets Write mode, and every other child gets Ecriture.
            base.EvAvantSauvegarde += new EventHandler<ContexteMetierEventArgs>((sender, e) =>
            {
                foreach (TClassTable t_si_modele in (TClassTable)_Parent.GetTables("si_modele"))
                {
                    if (t_si_modele.IsCreation && !t_si_modele.IsModificationChamps)
                        t_si_modele.LectureON(TypeRW.Write);
                    else
                        t_si_modele.LectureON(TypeRW.Ecriture);
                }
            });

            // Resets every child to Ecriture once the save is done.
            base.EvApresSauvegarde += new EventHandler<ContexteMetierNoReturnsEventArgs>((sender, e) =>
            {
                // on remet en lecture seule
                foreach (TClassTable t_si_modele in _Parent.GetTables("si_modele"))
                    t_si_modele.LectureON(TypeRW.Ecriture);
            });
        }

        protected override TPluginTable PluginTable
        {
            get { return _PSiModele; }
        }

        /// <summary>
        /// Forwards the parent row's own creation state.
        /// </summary>
        public bool IsCreation
        {
            get { return _Parent.IsCreation; }
        }

        #region Getters

        /// <summary>
        /// A null no_modele gives ""; otherwise Convert.ToString is used, so 125 gives "125".
        /// </summary>
        public string GetModeleNoModele()
        {
            var n = _Parent["no_modele"];
            if (n == null)
                return "";
            return Convert.ToString(n);
        }

        /// <summary>
        /// The getters have no null check, so callers must pass the magic of an existing child.
        /// </summary>
        public string GetSiModeleLibelle(MagicNumber MagicSiModele)
        {
            return (string)_Parent.GetTables("si_modele")[MagicSiModele]["libelle"];
        }

        public string GetSiModeleSummary(MagicNumber MagicSiModele)
        {
            return (string)_Parent.GetTables("si_modele")[MagicSiModele]["summary"];
        }

        public string[] GetSiModeleDescription(MagicNumber MagicSiModele)
        {
            // Removes "\r" before splitting on "\n", so "a\r\nb" gives ["a", "b"]; an empty text
            // gives [""].
            return ((string)_Parent.GetTables("si_modele")[MagicSiModele]["description"]).Replace("\r", "").Split('\n');
        }

        public int GetSiModeleHomeRating(MagicNumber MagicSiModele)
        {
            return (int)_Parent.GetTables("si_modele")[MagicSiModele]["home_rating"];
        }
        #endregion

        #region Setters

        //every "si_modele" must be added with this method
        public MagicNumber AddSiModele(long No_Si_Site)
        {
            // A site number of 0 returns null, and no row is added.
            if (No_Si_Site == 0)
                return null;
            lock (_Mutex)
            {
                // Under the lock, a repeated call for the same site returns the existing child's
                // magic instead of adding a second row.
                if (_DicSiSite.ContainsKey(No_Si_Site))
                    return _DicSiSite[No_Si_Site];

                // The new row is given its site number and cached immediately, so a later call for
                // the same site finds it.
                TClassTable t_si_modele = _Parent.GetTables("si_modele").AddNewClassTable();
                t_si_modele["no_si_site"] = No_Si_Site;
                _DicSiSite.Add(No_Si_Site, t_si_modele.MagicNumber);
                return t_si_modele.MagicNumber;
            }
        }

        public void SetSiModeleSummary(MagicNumber MagicSiModele, string Summary)
        {
            if (MagicSiModele == null)
                return;
            // Texts here are only trimmed, with case kept, unlike the critmod plugin; a null
            // string throws.
            _Parent.GetTables("si_modele")[MagicSiModele]["summary"] = Summary.Trim();
        }

        public void SetSiModeleLibelle(MagicNumber MagicSiModele, string Libelle)
        {
            if (MagicSiModele == null)
                return;
            _Parent.GetTables("si_modele")[MagicSiModele]["libelle"] = Libelle.Trim();
        }

        public void SetSiModeleDescription(MagicNumber MagicSiModele, string Description)
        {
            if (MagicSiModele == null)
                return;
            _Parent.GetTables("si_modele")[MagicSiModele]["description"] = Description.Trim();
        }

        public void SetSiModeleHomeRating(MagicNumber MagicSiModele, int Home_Rating)
        {
            if (MagicSiModele == null)
                return;
            // Stored as given, with no range check.
            _Parent.GetTables("si_modele")[MagicSiModele]["home_rating"] = Home_Rating;
        }
        #endregion

        //table
        private class PSiModele : TPluginTable
        {
            public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
            {
                new TClassTables(e.Parent, new Ref_SiModele());
            }
        }

        private class Ref_SiModele : TRefTable
        {
            public Ref_SiModele() : base("si_modele")
            {
                // si_modele uses NoRigths, whereas si_critmod uses WithLimitedRigths.
                TypeInsWrite = TypeInsWrite.NoRigths;

                // Defaults for each new child: empty texts and zero ratings, including
                // user_rating, which has no accessor in this class.
                base.EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("description", "");
                    e.Parent.SetLecture("home_rating", 0);
                    e.Parent.SetLecture("user_rating", 0);
                    e.Parent.SetLecture("summary", "");
                });
            }
        }
    }
}
