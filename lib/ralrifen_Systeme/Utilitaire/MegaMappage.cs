using System;
using System.Collections.Generic;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;

namespace ralrifen_Systeme.Utilitaire
{
    /// <summary>
    /// Simple : un numéro externe ne correspond qu'à un numéro interne (l'associer à un autre retire l'ancien lien) ;
    /// Multiple : plusieurs numéros internes peuvent partager un même numéro externe.
    /// Dans les deux cas un numéro interne n'a qu'un numéro externe.
    /// </summary>
    public enum MegaMappageMode
    {
        Simple = 0,
        Multiple = 1
    }

    /// <summary>
    /// Table de correspondance nommée entre les numéros internes (no_…) et les identifiants d'un système extérieur
    /// (un site PrestaShop…), rangés par catégorie (« marque », « article »…). Elle sert aussi de magasin de valeurs
    /// (pointeurs de synchronisation : catégories « globalVar », « …_syncinfo »). Tables mega_mappage_map,
    /// mega_mappage_category et mega_mappage_item ; les écritures passent par le réplicateur.
    /// </summary>
    public class MegaMappage
    {
        readonly string Nom;
        internal readonly MegaMappageMode Mode;
        readonly Dictionary<string, MegaMappageCategory> _Categories = new Dictionary<string, MegaMappageCategory>();

        /// <summary>Le numéro de la table (mega_mappage_map.no_mega_mappage_map).</summary>
        public long MappageID { get; private set; }

        /// <summary>Ouvre la table de correspondance de ce nom ; elle est créée si elle n'existe pas.</summary>
        public MegaMappage(ContexteMetier ctx, string Nom, MegaMappageMode Mode)
        {
            this.Nom = Nom;
            this.Mode = Mode;
            MappageID = Lire(ctx, string.Format("SELECT no_mega_mappage_map FROM mega_mappage_map WHERE nom = '{0}'", Echapper(Nom)));
            if (MappageID == 0)
            {
                ctx.SendToReplicateur(new InstMegaMappage("mega_mappage_map", string.Format(
                    "INSERT INTO mega_mappage_map (no_mega_mappage_map, nom, mode) VALUES ({{0}}, '{0}', {1}) ON CONFLICT (nom) DO NOTHING", Echapper(Nom), (int)Mode)),
                    RepPriorities.PriorityQuery);
                MappageID = Lire(ctx, string.Format("SELECT no_mega_mappage_map FROM mega_mappage_map WHERE nom = '{0}'", Echapper(Nom)));
            }
        }

        /// <summary>La catégorie de ce nom (créée si elle n'existe pas).</summary>
        public MegaMappageCategory GetCategory(ContexteMetier ctx, string Nom)
        {
            lock (_Categories)
            {
                MegaMappageCategory Categorie;
                if (_Categories.TryGetValue(Nom, out Categorie)) return Categorie;
                string Requete = string.Format("SELECT no_mega_mappage_category FROM mega_mappage_category WHERE no_mega_mappage_map = {0} AND nom = '{1}'", MappageID, Echapper(Nom));
                long No = Lire(ctx, Requete);
                if (No == 0)
                {
                    ctx.SendToReplicateur(new InstMegaMappage("mega_mappage_category", string.Format(
                        "INSERT INTO mega_mappage_category (no_mega_mappage_category, no_mega_mappage_map, nom) VALUES ({{0}}, {0}, '{1}') ON CONFLICT (no_mega_mappage_map, nom) DO NOTHING",
                        MappageID, Echapper(Nom))), RepPriorities.PriorityQuery);
                    No = Lire(ctx, Requete);
                }
                Categorie = new MegaMappageCategory(this, No, Nom);
                _Categories.Add(Nom, Categorie);
                return Categorie;
            }
        }

        /// <summary>Oublie ce qui a été lu : les prochaines lectures relisent la base.</summary>
        public void ResetCache()
        {
            lock (_Categories) _Categories.Clear();
        }

        internal static string Echapper(string Texte)
        {
            return (Texte ?? "").Replace("'", "''");
        }

        static long Lire(ContexteMetier ctx, string Requete)
        {
            object Valeur = ctx.SQLReader(Requete);
            return Valeur == null ? 0 : Convert.ToInt64(Valeur);
        }
    }

    /// <summary>Une catégorie d'une table de correspondance : numéro interne ↔ identifiant externe (texte).</summary>
    public class MegaMappageCategory
    {
        readonly MegaMappage Mappage;
        readonly long CategoryID;
        readonly string Nom;

        readonly object _Sync = new object();
        Dictionary<long, string> _Externes;
        Dictionary<string, SortedSet<long>> _Internes;
        readonly Dictionary<long, object> _Volatiles = new Dictionary<long, object>();

        internal MegaMappageCategory(MegaMappage Mappage, long CategoryID, string Nom)
        {
            this.Mappage = Mappage;
            this.CategoryID = CategoryID;
            this.Nom = Nom;
        }

        void Charger(ContexteMetier ctx)
        {
            if (_Externes != null) return;
            Dictionary<long, string> Externes = new Dictionary<long, string>();
            Dictionary<string, SortedSet<long>> Internes = new Dictionary<string, SortedSet<long>>();
            ctx.SQLReader(string.Format("SELECT no_interne, no_externe FROM mega_mappage_item WHERE no_mega_mappage_category = {0}", CategoryID), Ligne =>
            {
                long No = Convert.ToInt64(Ligne.DataReader.GetValue(0));
                string Externe = Ligne.DataReader.IsDBNull(1) ? null : Convert.ToString(Ligne.DataReader.GetValue(1));
                Externes[No] = Externe;
                Indexer(Internes, No, Externe);
            });
            _Internes = Internes;
            _Externes = Externes;
        }

        static void Indexer(Dictionary<string, SortedSet<long>> Internes, long No, string Externe)
        {
            if (Externe == null) return;
            SortedSet<long> Nos;
            if (!Internes.TryGetValue(Externe, out Nos)) Internes.Add(Externe, Nos = new SortedSet<long>());
            Nos.Add(No);
        }

        static void Desindexer(Dictionary<string, SortedSet<long>> Internes, long No, string Externe)
        {
            SortedSet<long> Nos;
            if (Externe != null && Internes.TryGetValue(Externe, out Nos))
            {
                Nos.Remove(No);
                if (Nos.Count == 0) Internes.Remove(Externe);
            }
        }

        /// <summary>L'identifiant externe du numéro interne, ou null s'il n'en a pas.</summary>
        public string Interne2Externe(ContexteMetier ctx, long no_interne)
        {
            lock (_Sync)
            {
                Charger(ctx);
                string Externe;
                return _Externes.TryGetValue(no_interne, out Externe) ? Externe : null;
            }
        }

        /// <summary>Comme Interne2Externe, le numéro interne donné en texte (null, vide ou non numérique : null).</summary>
        public string Interne2Externe(ContexteMetier ctx, string no_interne)
        {
            long No;
            if (!long.TryParse(no_interne, out No)) return null;
            return Interne2Externe(ctx, No);
        }

        /// <summary>Le numéro interne associé à l'identifiant externe (le plus petit s'il y en a plusieurs), ou 0.</summary>
        public long Externe2Interne(ContexteMetier ctx, string no_externe)
        {
            if (no_externe == null) return 0;
            lock (_Sync)
            {
                Charger(ctx);
                SortedSet<long> Nos;
                return _Internes.TryGetValue(no_externe, out Nos) && Nos.Count > 0 ? Nos.Min : 0;
            }
        }

        /// <summary>Associe l'identifiant externe au numéro interne (remplace l'ancien ; en mode Simple, retire aussi l'identifiant des autres numéros).</summary>
        public void Set(ContexteMetier ctx, long no_interne, string no_externe)
        {
            lock (_Sync)
            {
                Charger(ctx);
                string Ancien;
                bool Existe = _Externes.TryGetValue(no_interne, out Ancien);
                if (Existe && Ancien == no_externe) return;
                Instructions Ecritures = new Instructions();
                string Valeur = no_externe == null ? "NULL" : "'" + MegaMappage.Echapper(no_externe) + "'";
                if (Mappage.Mode == MegaMappageMode.Simple && no_externe != null)
                {
                    Ecritures.Add(new InstMegaMappage("mega_mappage_item", string.Format(
                        "DELETE FROM mega_mappage_item WHERE no_mega_mappage_category = {0} AND no_externe = {1} AND no_interne <> {2}", CategoryID, Valeur, no_interne)));
                    SortedSet<long> Autres;
                    if (_Internes.TryGetValue(no_externe, out Autres))
                        foreach (long Autre in new List<long>(Autres))
                            if (Autre != no_interne) { _Externes.Remove(Autre); Desindexer(_Internes, Autre, no_externe); }
                }
                Ecritures.Add(new InstMegaMappage("mega_mappage_item", string.Format(
                    "INSERT INTO mega_mappage_item (no_mega_mappage_item, no_mega_mappage_category, no_interne, no_externe) VALUES ({{0}}, {0}, {1}, {2}) " +
                    "ON CONFLICT (no_mega_mappage_category, no_interne) DO UPDATE SET no_externe = EXCLUDED.no_externe, t_lastmodif = now()",
                    CategoryID, no_interne, Valeur)));
                ctx.SendToReplicateur(Ecritures, RepPriorities.PriorityQuery);
                if (Existe) Desindexer(_Internes, no_interne, Ancien);
                _Externes[no_interne] = no_externe;
                Indexer(_Internes, no_interne, no_externe);
            }
        }

        /// <summary>
        /// Retire l'association du numéro interne (seulement si elle vaut no_externe, quand il est donné) et sa propriété volatile.
        /// AttendreRetours faux : l'effacement est envoyé au réplicateur sans attendre ses retours.
        /// </summary>
        public void Delete(ContexteMetier ctx, long no_interne, string no_externe = null, bool AttendreRetours = true)
        {
            lock (_Sync)
            {
                Charger(ctx);
                string Ancien;
                if (!_Externes.TryGetValue(no_interne, out Ancien) || (no_externe != null && Ancien != no_externe)) return;
                Instruction Effacement = new InstMegaMappage("mega_mappage_item", string.Format(
                    "DELETE FROM mega_mappage_item WHERE no_mega_mappage_category = {0} AND no_interne = {1}{2}", CategoryID, no_interne,
                    no_externe == null ? "" : " AND no_externe = '" + MegaMappage.Echapper(no_externe) + "'"));
                ctx.SendToReplicateur(new Instructions { Effacement }, RepPriorities.PriorityQuery, JobTypes.Synchro, null, false, AttendreRetours);
                _Externes.Remove(no_interne);
                Desindexer(_Internes, no_interne, Ancien);
                _Volatiles.Remove(no_interne);
            }
        }

        /// <summary>Une valeur gardée en mémoire seulement (non écrite) pour le numéro interne, tant que la table est ouverte ; null sinon.</summary>
        public object GetCustomVolatilePropertyForNoInterne(ContexteMetier ctx, long no_interne)
        {
            lock (_Sync)
            {
                object Valeur;
                return _Volatiles.TryGetValue(no_interne, out Valeur) ? Valeur : null;
            }
        }

        public void SetCustomVolatilePropertyForNoInterne(ContexteMetier ctx, long no_interne, object Valeur)
        {
            lock (_Sync)
            {
                if (Valeur == null) _Volatiles.Remove(no_interne);
                else _Volatiles[no_interne] = Valeur;
            }
        }
    }

    /// <summary>Écriture d'une table de correspondance : la requête, où {0} est l'expression d'un nouveau numéro interne.</summary>
    class InstMegaMappage : Instruction
    {
        readonly string _Sql;

        public InstMegaMappage(string Table, string Sql) : base(Table)
        {
            _Sql = Sql;
            Erreur = false;
        }

        public override void Executer(Replicateur Replicateur)
        {
            Replicateur.NonQuery(_Sql.Contains("{0}") ? _Sql.Replace("{0}", Replicateur.ExpressionNo_Interne) : _Sql);
        }
    }
}
