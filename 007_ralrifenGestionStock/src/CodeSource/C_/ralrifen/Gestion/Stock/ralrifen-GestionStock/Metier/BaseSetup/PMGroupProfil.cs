using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using System;
using System.Collections.Generic;
using LoadResources;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Plugin on "profil" that holds the group compositions of one kind only. The kind is decided
    /// by the group's rights column: "*" means a distribution group, and any other value means a
    /// rights group.
    /// </summary>
    public abstract class PMGroupProfil : PluginMetier
    {

        /// <summary>
        /// Enumération des types de groupe profil
        /// </summary>
        public enum TypeGroupProfil
        {
            GroupeDeDroit,
            GroupeDeDiffusion
        }

        private PGroupeProfilsComposition _PGroupeProfilsComposition;

        /// <summary>
        /// This default is always replaced by the constructor argument.
        /// </summary>
        private readonly TypeGroupProfil _TypeGroupProfil = TypeGroupProfil.GroupeDeDiffusion;

        private readonly object _Mutex = new object();

        /// <summary>
        /// This stays empty if the constructor receives a value outside the two enum cases.
        /// </summary>
        private string _AliasTable = "";

        /// <summary>
        /// Maps a group number to the magic of its composition row. It is rebuilt after each load
        /// and extended by AddGroupeProfils, and both of these hold _Mutex.
        /// </summary>
        private Dictionary<long, MagicNumber> _DicGroupeProfils = new Dictionary<long, MagicNumber>();

        /// <summary>
        /// Constructeur de la classe métier
        /// </summary>
        /// <param name="TypeGroupProfil">Type de group profil à charger</param>
        public PMGroupProfil(TypeGroupProfil TypeGroupProfil)
            : base("profil")
        {
            _TypeGroupProfil = TypeGroupProfil;

            switch (_TypeGroupProfil)
            {
                case TypeGroupProfil.GroupeDeDroit: _AliasTable = "groupededroit"; break;
                case TypeGroupProfil.GroupeDeDiffusion: _AliasTable = "groupedediffusion"; break;
                default: break;
            }

            // This must come after the alias is chosen, because the plugin table keeps the alias
            // it is given here.
            _PGroupeProfilsComposition = new PGroupeProfilsComposition(_AliasTable);

            EvAvantLoad += delegate(object sender, CMetier.ContexteMetierForLoadEventArgs e)
            {
                switch (_TypeGroupProfil)
                {
                    // The load filter follows the same rule as the type check in AddGroupeProfils.
                    // Rights groups have rights other than "*", distribution groups have "*", and
                    // rows in quarantine are excluded from both.
                    case TypeGroupProfil.GroupeDeDroit: e.ChampWheres.Add(new ChampWhere(_AliasTable, string.Format("{0}.rights <> '*' AND quarantaine = 0", GetAliasGroupe(_AliasTable))));
                        break;
                    case TypeGroupProfil.GroupeDeDiffusion: e.ChampWheres.Add(new ChampWhere(_AliasTable, string.Format("{0}.rights = '*' AND quarantaine = 0", GetAliasGroupe(_AliasTable))));
                        break;
                    default: break;
                }
            };

            // The map is rebuilt after every load. If two loaded rows share a group number, the
            // first one wins and the second cannot be reached by number.
            EvApresLoad += delegate(object sender, CMetier.ContexteMetierForLoadEventArgs e)
                {
                    lock (_Mutex)
                    {
                        _DicGroupeProfils.Clear();
                        foreach (TClassTable table in _Parent.GetTables(_AliasTable))
                        {
                            long NoGroupeProfil = (long)table["no_groupe_profils"];
                            if (!_DicGroupeProfils.ContainsKey(NoGroupeProfil))
                                _DicGroupeProfils.Add(NoGroupeProfil, table.MagicNumber);
                        }
                    }
                };
        }

        protected override TPluginTable PluginTable
        {
            get { return _PGroupeProfilsComposition; }
        }

        /// <summary>
        /// Permet de connaitre l'état d'une partie de groupe profil (Groupededroit/Groupedediffusion)
        /// Actif, Inactif
        /// </summary>
        /// <param name="MagicGroupeProfilsComposition">Magic du groupe</param>
        /// <returns>Retourne l'état </returns>
        public bool GetGroupeProfilsCompositionActif(MagicNumber MagicGroupeProfilsComposition)
        {
            // This reads the flag even when the row is marked for deletion, unlike the overload
            // that takes a group number.
            return (bool)_Parent.GetTables(_AliasTable)[MagicGroupeProfilsComposition]["actif"];
        }

        /// <summary>
        /// Permet de connaitre l'état d'une partie de groupe profil (Groupededroit/Groupedediffusion)
        /// Actif, Inactif
        /// </summary>
        /// <param name="No_Groupe_Profils">Numero de groupe</param>
        /// <returns>Retourne l'état </returns>
        public bool GetGroupeProfilsCompositionActif(long No_Groupe_Profils)
        {
            // This returns false for an unknown group number and also for a row marked for
            // deletion.
            if (_DicGroupeProfils.ContainsKey(No_Groupe_Profils))
            {
                if (_Parent.GetTables(_AliasTable)[_DicGroupeProfils[No_Groupe_Profils]].A_Supprimer == true)
                    return false;

                return (bool)_Parent.GetTables(_AliasTable)[_DicGroupeProfils[No_Groupe_Profils]]["actif"];
            }
            return false;
        }

        /// <summary>
        /// Permet de savoir si une partie de groupe profil (Groupededroit/Groupedediffusion)
        /// est chargée et non supprimée
        /// </summary>
        /// <param name="No_Groupe_Profils">Numero de groupe</param>
        /// <returns>Retourne l'existence </returns>
        public bool GetGroupeProfilsCompositionExist(long No_Groupe_Profils)
        {
            if (_DicGroupeProfils.ContainsKey(No_Groupe_Profils))
            {
                if (_Parent.GetTables(_AliasTable)[_DicGroupeProfils[No_Groupe_Profils]].A_Supprimer == true)
                    return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Permet d'ajouter un type de groupe profil à charger dans le métier
        /// </summary>
        /// <param name="No_Groupe_Profils">Numero de group</param>
        /// <returns></returns>
        public MagicNumber AddGroupeProfils(long No_Groupe_Profils)
        {
            // A group added without a flag is active.
            return AddGroupeProfils(No_Groupe_Profils, true);
        }

        /// <summary>
        /// Permet d'ajouter un type de groupe profil à charger dans le métier
        /// </summary>
        /// <param name="No_Groupe_Profils">Numero de group</param>
        /// <returns></returns>
        public MagicNumber AddGroupeProfils(ContexteMetier ContexteMetier, long No_Groupe_Profils)
        {
            return AddGroupeProfils(ContexteMetier, No_Groupe_Profils, true);
        }

        /// <summary>
        /// Permet d'ajouter un type de groupe profil à charger dans le métier
        /// </summary>
        /// <param name="No_Groupe_Profils">Numero du group</param>
        /// <param name="Actif">Indique si le group est actif</param>
        /// <returns></returns>
        public MagicNumber AddGroupeProfils(ContexteMetier ContexteMetier, long No_Groupe_Profils, bool Actif)
        {
            lock (_Mutex)
            {
                TClassTables classTables = _Parent.GetTables(_AliasTable);
                // For a known number the existing row is reused. Its actif flag is set and Restore
                // is called, so a row marked for deletion comes back instead of a duplicate being
                // added.
                if (_DicGroupeProfils.ContainsKey(No_Groupe_Profils))
                {
                    TClassTable tGPC = classTables[_DicGroupeProfils[No_Groupe_Profils]];
                    tGPC["actif"] = Actif;
                    tGPC.Restore();
                    return _DicGroupeProfils[No_Groupe_Profils];
                }

                TClassTable table = classTables.AddNewClassTable();
                // The group child uses the alias with "groupe" appended, for example
                // "groupededroitgroupe". The same alias must appear in the where clause below.
                TClassTable tableGroupe = table.GetTable(GetAliasGroupe(table.Comportement.Alias));

                // on lit le groupe pour connaitre sa structure
                tableGroupe.Read(ContexteMetier, new ChampWhere(GetAliasGroupe(table.Comportement.Alias), string.Format("{0}.no_groupe_profils = {1}", GetAliasGroupe(table.Comportement.Alias), No_Groupe_Profils)));

                // These are set after the read, so they are in place before the row is checked
                // against the expected type.
                table["no_groupe_profils"] = No_Groupe_Profils;
                table["actif"] = Actif;

                // on vérifie que le groupe correspond au type attendu
                switch (_TypeGroupProfil)
                {
                    // If the type does not match, the new row is deleted before throwing. The map
                    // is never updated in that case, so a rejected group leaves no entry behind.
                    case TypeGroupProfil.GroupeDeDroit:
                        if ((string)tableGroupe["rights"] == "*")
                        {
                            classTables.Delete(table.MagicNumber);
                            throw new logger.UEG_Exception(16777378, LoadPack.Translate("le groupe profil doit être un groupe de droits"));
                        }
                        break;
                    case TypeGroupProfil.GroupeDeDiffusion:
                        if ((string)tableGroupe["rights"] != "*")
                        {
                            classTables.Delete(table.MagicNumber);
                            throw new logger.UEG_Exception(16777378, LoadPack.Translate("le groupe profil doit être un groupe de diffusions"));
                        }
                        break;
                    default: break;
                }

                // The group number is added to the map only after the type check has passed.
                _DicGroupeProfils.Add(No_Groupe_Profils, table.MagicNumber);

                return table.MagicNumber;
            }
        }

        /// <summary>
        /// Permet d'ajouter un type de groupe profil à charger dans le métier
        /// </summary>
        /// <param name="No_Groupe_Profils">Numero du group</param>
        /// <param name="Actif">Indique si le group est actif</param>
        /// <returns></returns>
        public MagicNumber AddGroupeProfils(long No_Groupe_Profils, bool Actif)
        {
            // This overload reads nothing from the database, so no rights or distribution check is
            // made on the group.
            lock (_Mutex)
            {
                TClassTables classTables = _Parent.GetTables(_AliasTable);
                if (_DicGroupeProfils.ContainsKey(No_Groupe_Profils))
                {
                    TClassTable tGPC = classTables[_DicGroupeProfils[No_Groupe_Profils]];
                    tGPC["actif"] = Actif;
                    tGPC.Restore();
                    return _DicGroupeProfils[No_Groupe_Profils];
                }

                TClassTable table = classTables.AddNewClassTable();

                table["no_groupe_profils"] = No_Groupe_Profils;
                table["actif"] = Actif;

                _DicGroupeProfils.Add(No_Groupe_Profils, table.MagicNumber);

                return table.MagicNumber;
            }
        }

        /// <summary>
        /// Permet de supprimer un groupe de profil complet
        /// </summary>
        /// <param name="No_Groupe_Profils">Numero du groupe</param>
        public void Delete(long No_Groupe_Profils)
        {
            if (_DicGroupeProfils.ContainsKey(No_Groupe_Profils))
                Delete(_DicGroupeProfils[No_Groupe_Profils]);
        }

        /// <summary>
        /// Permet de supprimer un groupe de profil complet
        /// </summary>
        /// <param name="MagicGroupeProfilsComposition">Magic du groupe</param>
        public void Delete(MagicNumber MagicGroupeProfilsComposition)
        {
            TClassTable t = _Parent.GetTables(_AliasTable)[MagicGroupeProfilsComposition];

            // Only rows created in this session leave the map. A loaded row stays mapped, so
            // AddGroupeProfils can restore it and the getters report it as absent through
            // A_Supprimer.
            if (t.IsCreation && _DicGroupeProfils.ContainsKey((long)t["no_groupe_profils"]))
                _DicGroupeProfils.Remove((long)t["no_groupe_profils"]);

            t.Delete();
        }

        /// <summary>
        /// Permet de supprimer tous les groupes de profil chargés en métier
        /// </summary>
        public void Clear()
        {
            // Each row goes through Delete, so new rows also leave the map, while loaded rows are
            // only marked.
            foreach (TClassTable table in _Parent.GetTables(_AliasTable))
                Delete(table.MagicNumber);
        }

        /// <summary>
        /// Méthode qui retourne les groupeDedroitComposition chargés en métier
        /// </summary>
        /// <returns> Retourne une liste de GroupeDeDroitComposition</returns>
        public List<GroupeProfilsComposition> GetGroupeProfilsCompositions()
        {
            List<GroupeProfilsComposition> listGroupeProfils = new List<GroupeProfilsComposition>();

            // Only the rows listed by A_Afficher are returned.
            foreach (TClassTable t in _Parent.GetTables(_AliasTable).A_Afficher)
                listGroupeProfils.Add(new GroupeProfilsComposition(t));

            return listGroupeProfils;
        }

        /// <summary>
        /// Méthode d'appel aux propriètés des GroupeDeDroitComposition chargé en métier
        /// </summary>
        /// <param name="MagicGroupeProfilsComposition">Magic du groupeDeGroupeDeDroitComposition</param>
        /// <returns>Retourne une classe utilitaire de type GroupeDeDroitComposition</returns>
        public GroupeProfilsComposition GetGroupeProfilsComposition(MagicNumber MagicGroupeProfilsComposition)
        {
            return new GroupeProfilsComposition(_Parent.GetTables(_AliasTable)[MagicGroupeProfilsComposition]);
        }

        /// <summary>
        /// Permet de passer un groupe de profil a l'état actif ou inactif
        /// </summary>
        /// <param name="MagicGroupeProfilsComposition">Magic du groupe profil</param>
        /// <param name="Actif">Indique si le groupe de profil est actif</param>
        public void SetGroupeProfilsCompositionActif(MagicNumber MagicGroupeProfilsComposition, bool Actif)
        {
            _Parent.GetTables(_AliasTable)[MagicGroupeProfilsComposition]["actif"] = Actif;
        }

        /// <summary>
        /// For example, "groupedediffusion" gives "groupedediffusiongroupe". Table construction,
        /// reads and where clauses all build the alias here and must stay identical.
        /// </summary>
        internal static string GetAliasGroupe(string Alias)
        {
            return string.Format("{0}groupe", Alias);
        }

        // *********************************************************************
        /// <summary>
        /// Classe des propriétés des GroupeDroitComposition.
        /// </summary>
        public class GroupeProfilsComposition : MetierData
        {
            private TClassTable _TGroupeProfilsComposition;

            /// <summary>
            /// Constructeur de la classe
            /// </summary>
            /// <param name="TGroupeProfilsComposition">Classe GroupeDeDroitComposition</param>
            internal GroupeProfilsComposition(TClassTable TGroupeProfilsComposition)
                : base(TGroupeProfilsComposition)
            {
                _TGroupeProfilsComposition = TGroupeProfilsComposition;
            }

            /// <summary>
            /// Magic liée au groupeDeDroitComposition
            /// </summary>
            public MagicNumber MagicGroupeProfilsComposition { get { return _TGroupeProfilsComposition.MagicNumber; } }

            /// <summary>
            /// Nom du groupe
            /// </summary>
            public string NomGroupe { get { return (string)_TGroupeProfilsComposition.GetTable(GetAliasGroupe(_TGroupeProfilsComposition.Comportement.Alias))["groupname"]; } }
            /// <summary>
            /// Droits du groupes
            /// </summary>
            public string Rights { get { return (string)_TGroupeProfilsComposition.GetTable(GetAliasGroupe(_TGroupeProfilsComposition.Comportement.Alias))["rights"]; } }
           /// <summary>
            /// Propriété à l'état actif ou inactif.
            /// </summary>
            public bool Actif { get { return (bool)_TGroupeProfilsComposition["actif"]; } set { _TGroupeProfilsComposition["actif"] = value; } }
        }

        private class PGroupeProfilsComposition : TPluginTable
        {
            private string _AliasTable = "";

            public PGroupeProfilsComposition(string AliasTable)
            {
                _AliasTable = AliasTable;
            }

            /// <summary>
            /// Surcharge de la méthode de l'objet
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e">Surcharge du paramêtre EventArgs</param>
            public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
            {
                // The composition table is built under the alias chosen for the group type, so
                // both kinds can coexist under "profil".
                new TClassTables(e.Parent, new Ref_GroupeProfilsComposition(_AliasTable));
            }
        }

        /// <summary>
        /// Classe représentant la table groupe_profils_composition.
        /// </summary>
        private class Ref_GroupeProfilsComposition : TRefTable
        {
            /// <summary>
            /// Constructeur de la classe représentant la table groupe_profils_composition.
            /// </summary>
            public Ref_GroupeProfilsComposition(string AliasTable)
                : base("groupe_profils_composition", AliasTable)
            {
                // Quand on insert dans la table, on écrit tous les champs.
                TypeInsWrite = TypeInsWrite.AllFields;

                // Evenement de l'objet
                this.EvConstruction += (object sender, EventArgsConstruction e) =>
                    {
                        // Each composition row has exactly one read-only groupe_profils child. A
                        // new row starts with actif set to true.
                        new TClassTable(e.Parent, new Ref_GroupeProfils(GetAliasGroupe(Alias)));
                        e.Parent["actif"] = true;
                    };
            }
        }

        /// <summary>
        /// Classe représentant la table groupe_profils.
        /// </summary>
        private class Ref_GroupeProfils : TRefTable
        {
            /// <summary>
            /// Constructeur de la classe représentant la table groupe_profils.
            /// </summary>
            public Ref_GroupeProfils(string AliasTable)
                : base("groupe_profils", AliasTable)
            {
                // Table en lecture seule
                this.TypeRW = TypeRW.Read;

                // Evenement de l'objet
                this.EvConstruction += (object sender, EventArgsConstruction e) =>
                    {
                    };
            }
        }
    }
}
