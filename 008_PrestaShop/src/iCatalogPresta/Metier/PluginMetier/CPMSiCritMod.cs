/*
 * Manages "si_critmod" child rows stored under each "critmod" row of the parent, keeping at most
 * one child per site number (no_si_site) within a critmod. A cache, _DicSiSite, maps each critmod
 * magic to its site numbers and child magics; it is rebuilt after load and after clone, and
 * AddSiCritMod consults it to return an existing child instead of adding a second one. SetData
 * must select the current critmod first, because every getter and setter reads or writes the child
 * rows of that critmod. Save handlers switch the child rows' read/write mode around persistence,
 * and the nested table classes register the child collection and its default field values.
 */
using System;
using System.Collections.Generic;
using static RepMetier.CMetier;
using RepGestionBase.Replication;
using RepCommon;
using RepMetier;
using System.ComponentModel;
using sydaZo.PluginMetier;

namespace sydaZo
{
    public class PMSiCritMod : PMInternet
    {
        /// <summary>
        /// Guards _DicSiSite across the two rebuild handlers and AddSiCritMod; the save handlers do
        /// not touch the cache and take no lock.
        /// </summary>
        private readonly object _Mutex = new object();
        /// <summary>
        /// A single table plugin instance, returned by PluginTable for the whole lifetime of this
        /// object.
        /// </summary>
        private PSiCritMod _PSiCritMod = new PSiCritMod();

        /// <summary>
        /// Bit flags combined with | and &amp;; AlswaysStock is bit 0 (value 1), so a stored flags
        /// value of 0 means no flag is set.
        /// </summary>
        [Flags]
        public enum SICritmodFlags : int
        {
            [Description("Aucun")]
            None = 0,
            [Description("Toujours en stock")]
            AlswaysStock = 1 << 0
        }

        /// <summary>
        /// Two-level cache. For example, critmod magic 42 with children for sites 3 and 7 gives
        /// {42: {3: m1, 7: m2}}.
        /// </summary>
        Dictionary<long, Dictionary<long, MagicNumber>> _DicSiSite = new Dictionary<long, Dictionary<long, MagicNumber>>();

        public PMSiCritMod() : base("critmod")
        {
            // Rebuilds the cache from every loaded critmod and its children. The inner Add throws
            // if two children of one critmod share a no_si_site, and the (long) cast requires that
            // field to hold a boxed long.
            base.EvApresLoad += new EventHandler<ContexteMetierForLoadEventArgs>((sender, e) =>
            {
                lock (_Mutex)
                {
                    _DicSiSite.Clear();
                    foreach (TClassTable t_critmod in _Parent.GetTables("critmod"))
                    {
                        // Creates the inner map on first sight, so the Add calls below always have
                        // a target, even for a critmod with no children.
                        if (!_DicSiSite.ContainsKey(t_critmod.MagicNumber.Magic))
                            _DicSiSite.Add(t_critmod.MagicNumber.Magic, new Dictionary<long, MagicNumber>());

                        foreach (TClassTable t_si_critmod in t_critmod.GetTables("si_critmod"))
                            _DicSiSite[t_critmod.MagicNumber.Magic].Add((long)t_si_critmod["no_si_site"], t_si_critmod.MagicNumber);
                    }
                }
            });

            // Runs the same rebuild after cloning, so the cache matches the rows that exist once
            // the clone completes.
            base.EvClone += new EventHandler((sender, e) =>
            {
                lock (_Mutex)
                {
                    _DicSiSite.Clear();
                    foreach (TClassTable t_critmod in _Parent.GetTables("critmod"))
                    {
                        if (!_DicSiSite.ContainsKey(t_critmod.MagicNumber.Magic))
                            _DicSiSite.Add(t_critmod.MagicNumber.Magic, new Dictionary<long, MagicNumber>());

                        foreach (TClassTable t_si_critmod in t_critmod.GetTables("si_critmod"))
                            _DicSiSite[t_critmod.MagicNumber.Magic].Add((long)t_si_critmod["no_si_site"], t_si_critmod.MagicNumber);
                    }
                }
            });

            // Before saving, a child that was created but has no changed fields is switched to
            // Write mode; every other child is switched to Ecriture.
            base.EvAvantSauvegarde += new EventHandler<ContexteMetierEventArgs>((sender, e) =>
            {
                foreach (TClassTable t_critmod in (TClassTable)_Parent.GetTables("critmod"))
                {
                    foreach (TClassTable t_si_critmod in (TClassTable)t_critmod.GetTables("si_critmod"))
                    {
                        if (t_si_critmod.IsCreation && !t_si_critmod.IsModificationChamps)
                            t_si_critmod.LectureON(TypeRW.Write);
                        else
                            t_si_critmod.LectureON(TypeRW.Ecriture);
                    }
                }
            });

            // Puts every child back to Ecriture after the save, whichever mode EvAvantSauvegarde
            // chose.
            base.EvApresSauvegarde += new EventHandler<ContexteMetierNoReturnsEventArgs>((sender, e) =>
            {
                // on remet en lecture seule
                foreach (TClassTable t_critmod in _Parent.GetTables("critmod"))
                    foreach (TClassTable t_si_critmod in t_critmod.GetTables("si_critmod"))
                        t_si_critmod.LectureON(TypeRW.Ecriture);

            });
        }

        /// <summary>
        /// Hands the base class the table plugin that attaches the si_critmod collection to parent
        /// rows.
        /// </summary>
        protected override TPluginTable PluginTable
        {
            get { return _PSiCritMod; }
        }

        /// <summary>
        /// Stays null until SetData is called; the setters and AddSiCritMod return without doing
        /// anything while it is null.
        /// </summary>
        private MagicNumber _MagicCritMod;
        public MagicNumber MagicCritMod
        {
            get
            {
                return _MagicCritMod;
            }
        }

        public event EventHandler EvSetData;
        /// <summary>
        /// Data is cast to MagicNumber, so any other type throws InvalidCastException. EvSetData is
        /// raised afterwards, so listeners observe the newly selected critmod.
        /// </summary>
        public override void SetData(object Data)
        {
            _MagicCritMod = (MagicNumber)Data;
            if (EvSetData != null)
                EvSetData(this, EventArgs.Empty);
        }

        #region Getters

        /// <summary>
        /// The getters test only the child magic for null and otherwise rely on SetData having
        /// already selected a critmod.
        /// </summary>
        public string GetSiCritModLibelle(MagicNumber MagicSiCritMod)
        {
            if (MagicSiCritMod == null)
                return "";

            return (string)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["libelle"];
        }

        public string[] GetSiCritModDescription(MagicNumber MagicSiCritMod)
        {
            if (MagicSiCritMod == null)
                return new string[0];
            // Removes "\r" before splitting on "\n", so "a\r\nb" gives ["a", "b"]; an empty
            // description gives an array holding one empty string.
            return ((string)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["description"]).Replace("\r", "").Split('\n');
        }

        public bool GetSiCritModPublished(MagicNumber MagicSiCritMod)
        {
            if (MagicSiCritMod == null)
                return false;
            // Published is stored as an int, and any non-zero value reads as true.
            return ((int)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["published"]) != 0;
        }

        public string GetSiCritModSummary(MagicNumber MagicSiCritMod)
        {
            if (MagicSiCritMod == null)
                return "";
            return (string)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["summary"];
        }

        public DateTime GetSiCritModNewUntil(MagicNumber MagicSiCritMod)
        {
            if (MagicSiCritMod == null)
                return DateTime.MinValue;
            // .Date drops the time of day, so the result is midnight of the stored day.
            return ((DateTime)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["new_until"]).Date;
        }

        public SICritmodFlags GetSiCritModFlags(MagicNumber MagicSiCritMod)
        {
            if (MagicSiCritMod == null)
                return SICritmodFlags.None;
            return (SICritmodFlags)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["flags"];
        }

        /// <summary>
        /// Compares the whole flags value to AlswaysStock instead of testing the bit, so this
        /// returns true only when the stored flags equal exactly 1.
        /// </summary>
        public bool GetSiCritModIsAlswaysStock(MagicNumber MagicSiCritMod)
        {
            if (MagicSiCritMod == null)
                return false;
            return (SICritmodFlags)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["flags"] == SICritmodFlags.AlswaysStock;
        }
        #endregion

        #region Setters

        //every "si_critmod" must be added with this method
        public MagicNumber AddSiCritMod(long No_Si_Site)
        {
            // A site number of 0 or no selected critmod returns null, and no row is created.
            if (_MagicCritMod == null || No_Si_Site == 0)
                return null;
            // Holding the lock makes the check-then-add atomic. Calling AddSiCritMod(5) twice
            // returns the first row's magic both times, without creating a second row.
            lock (_Mutex)
            {
                if (!_DicSiSite.ContainsKey(_MagicCritMod.Magic))
                    _DicSiSite.Add(_MagicCritMod.Magic, new Dictionary<long, MagicNumber>());

                if (_DicSiSite[_MagicCritMod.Magic].ContainsKey(No_Si_Site))
                    return _DicSiSite[_MagicCritMod.Magic][No_Si_Site];

                // The new row gets its site number and is recorded in the cache right away, so a
                // later call for the same site finds it.
                TClassTable t_si_critmod = (TClassTable)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod").AddNewClassTable();
                t_si_critmod["no_si_site"] = No_Si_Site;
                _DicSiSite[_MagicCritMod.Magic].Add(No_Si_Site, t_si_critmod.MagicNumber);
                return t_si_critmod.MagicNumber;
            }
        }

        /// <summary>
        /// Only the selected critmod is checked here, not the child magic. When publishing while
        /// the old published value was 0, date_first_publish is set to today. Otherwise, the old
        /// date is written back if one exists, so publishing and then unpublishing in the same edit
        /// restores the earlier date.
        /// </summary>
        public void SetSiCritModPublished(MagicNumber MagicSiCritMod, bool Published)
        {
            if (_MagicCritMod == null)
                return;
            TClassTable t_si_critmod = ((TClassTable)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod"))[MagicSiCritMod];
            if (Published && ((int)t_si_critmod.GetOldValue("published")) == 0)
            {
                t_si_critmod["date_first_publish"] = DateTime.Now.Date;
            }
            else if (t_si_critmod.GetOldValue("date_first_publish") != null)
            {
                t_si_critmod["date_first_publish"] = t_si_critmod.GetOldValue("date_first_publish");
            }
            t_si_critmod["published"] = Published ? 1 : 0;
        }

        public void SetSiCritModLibelle(MagicNumber MagicSiCritMod, string Libelle)
        {
            if (_MagicCritMod == null || MagicSiCritMod == null)
                return;
            // Stored lowercased and trimmed; Libelle must not be null.
            _Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["libelle"] = Libelle.ToLower().Trim();
        }

        public void SetSiCritModDescription(MagicNumber MagicSiCritMod, string Description)
        {
            if (_MagicCritMod == null || MagicSiCritMod == null)
                return;
            // Only trimmed, so case and inner line breaks are kept; Description must not be null.
            _Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["description"] = Description.Trim();
        }

        public void SetSiCritModNewUntil(MagicNumber MagicSiCritMod, DateTime NewUntil)
        {
            if (_MagicCritMod == null || MagicSiCritMod == null)
                return;
            // Only the date part is stored, matching how GetSiCritModNewUntil reads it back.
            _Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["new_until"] = ((DateTime)NewUntil).Date;
        }

        public void SetSiCritModSummary(MagicNumber MagicSiCritMod, string Summary)
        {
            if (_MagicCritMod == null || MagicSiCritMod == null)
                return;
            // Stored trimmed and lowercased, like the label; Summary must not be null.
            _Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["summary"] = Summary.Trim().ToLower();
        }

        public void SetSiCritModFlags(MagicNumber MagicSiCritMod, SICritmodFlags SICritmodFlags)
        {
            if (_MagicCritMod == null || MagicSiCritMod == null)
                return;
            // Replaces every bit at once; use SetSiCritModIsAlswaysStock to change only the stock
            // bit.
            _Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["flags"] = (int)SICritmodFlags;
        }

        /// <summary>
        /// Reads the current flags, then sets or clears only the AlswaysStock bit. For example, 0
        /// with true becomes 1, and 1 with false becomes 0.
        /// </summary>
        public void SetSiCritModIsAlswaysStock(MagicNumber MagicSiCritMod, bool IsAlswaysStock)
        {
            if (_MagicCritMod == null || MagicSiCritMod == null)
                return;
            if (IsAlswaysStock)
                _Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["flags"]
                    = (int)(SICritmodFlags)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["flags"] | (int)SICritmodFlags.AlswaysStock;
            else
                _Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["flags"]
                    = (int)(SICritmodFlags)_Parent.GetTables("critmod")[_MagicCritMod].GetTables("si_critmod")[MagicSiCritMod]["flags"] & ~(int)SICritmodFlags.AlswaysStock;
        }

        /// <summary>
        /// The result includes the current time of day; the new_until setter and getter keep only
        /// the date part.
        /// </summary>
        public static DateTime DefaultNewUntil()
        {
            return DateTime.Now.AddDays(30);
        }
        #endregion

        //table
        private class PSiCritMod : TPluginTable
        {
            /// <summary>
            /// Attaches a si_critmod child collection, described by Ref_SiCritMod, to each parent
            /// row being constructed.
            /// </summary>
            public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
            {
                new TClassTables(e.Parent, new Ref_SiCritMod());
            }
        }

        private class Ref_SiCritMod : TRefTable
        {
            public Ref_SiCritMod() : base("si_critmod")
            {
                TypeInsWrite = TypeInsWrite.WithLimitedRigths;

                // Gives each new child its defaults: empty texts, published 0, flags 0, new_until
                // 30 days ahead, and a fixed early date_first_publish. The two date fields are
                // assigned through the indexer instead of SetLecture.
                base.EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("description", "");
                    e.Parent.SetLecture("summary", "");
                    e.Parent["new_until"] = PMSiCritMod.DefaultNewUntil();
                    e.Parent.SetLecture("published", 0);
                    e.Parent["date_first_publish"] = new DateTime(2000, 1, 1).Date;
                    e.Parent.SetLecture("flags", 0);
                });
            }

            /// <summary>
            /// Manual instructions for this table are built as InstPublishCritmod from the given
            /// table name and fields.
            /// </summary>
            public override Instruction OnCreateInstructionForManual(string table, Fields fields)
            {
                return new InstPublishCritmod(table, fields);
            }
        }
    }
}
