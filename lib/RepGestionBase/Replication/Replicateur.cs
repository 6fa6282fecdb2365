using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using LoadResources;
using logger;
using RepCommon;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Le réplicateur local d'un ContexteMetier : il traduit les instructions en INSERT / UPDATE / DELETE PostgreSQL,
    /// sur une connexion du pool tenue du premier envoi jusqu'à la fin de la transaction (validée à chaque envoi hors transaction).
    ///
    /// Numéros internes : un enregistrement inséré reçoit (nextval('no_interne') &lt;&lt; 14) | NUR, le numéro de nœud de la base
    /// (pool.BDD_NUR) dans les 14 bits de poids faible (ainsi no_x &amp; 16383 = NUR désigne les enregistrements créés sur ce nœud ;
    /// 0 sur une base sans NUR, NUR &lt; 0). La séquence no_interne est créée par ralrifen/schema.sql.
    /// Les numéros donnés aux numéros magiques sont gardés jusqu'à la fin de la transaction (hors transaction : pour la vie du contexte).
    /// </summary>
    public class Replicateur
    {
        public const int BitsNUR = 14;

        readonly ContexteMetier _Contexte;
        readonly Dictionary<long, NoReturns.IDRetour> _Magics = new Dictionary<long, NoReturns.IDRetour>();
        IDbConnection _Connexion;
        IDbTransaction _Transaction;
        NoReturns _Retours;

        internal Replicateur(ContexteMetier Contexte)
        {
            _Contexte = Contexte;
        }

        /// <summary>L'expression SQL d'un nouveau numéro interne.</summary>
        public string ExpressionNo_Interne
        {
            get { return string.Format("((nextval('no_interne') << {0}) | {1})", BitsNUR, NURCode); }
        }

        /// <summary>Le numéro de nœud écrit dans les 14 bits de poids faible des numéros et des codes (0 sans NUR).</summary>
        public int NURCode
        {
            get
            {
                int NUR = _Contexte.NUR;
                return NUR >= 0 ? NUR & ((1 << BitsNUR) - 1) : 0;
            }
        }

        /// <summary>Le contexte qui envoie les instructions.</summary>
        public ContexteMetier Contexte { get { return _Contexte; } }

        /// <summary>Les magasins auxquels l'envoi en cours est destiné (segmentation de SendToReplicateur), vide s'il n'en nomme pas.</summary>
        public string[] Magasins { get; private set; } = new string[0];

        /// <summary>Exécute les instructions dans la transaction (ouverte au besoin) et rend les numéros donnés.</summary>
        internal NoReturns Executer(Instructions Instructions, string[] Magasins = null)
        {
            this.Magasins = Magasins ?? new string[0];
            if (_Connexion == null)
            {
                IDbConnection Connexion = _Contexte.Pool.GetConnection(_Contexte.ProgressTraitment);
                try
                {
                    _Transaction = Connexion.BeginTransaction();
                }
                catch
                {
                    _Contexte.Pool.Delock(Connexion);
                    throw;
                }
                _Connexion = Connexion;
            }
            _Retours = new NoReturns();
            try
            {
                foreach (Instruction Instruction in Instructions)
                {
                    _Contexte.ProgressTraitment.CancelCheck();
                    Instruction.Executer(this);
                }
            }
            catch
            {
                foreach (NoReturns.IDRetour ID in _Retours.ListMagic) _Magics.Remove(ID.IDMagic);
                throw;
            }
            return _Retours;
        }

        internal void Valider()
        {
            if (_Connexion == null) return;
            try
            {
                _Transaction.Commit();
            }
            finally
            {
                Liberer();
            }
        }

        internal void Annuler()
        {
            if (_Connexion == null) return;
            try
            {
                _Transaction.Rollback();
            }
            catch (Exception e)
            {
                _Contexte.Logs.Warning(e, LoadPack.Translate("Annulation de la transaction"));
            }
            finally
            {
                Liberer();
            }
        }

        internal void OublierMagics()
        {
            _Magics.Clear();
        }

        readonly Dictionary<string, HashSet<string>> _Colonnes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, HashSet<string>> _Uniques = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Les colonnes de la table (ou vue) du schéma courant : d'après ListeTable.TableRefGeneral, sinon lues dans information_schema.</summary>
        public HashSet<string> Colonnes(string Table)
        {
            HashSet<string> Result;
            if (_Colonnes.TryGetValue(Table, out Result)) return Result;
            Result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, TClassChampStruct> Structure = ListeTable.TableRefGeneral == null ? null : ListeTable.TableRefGeneral.CloneChamp(Table);
            if (Structure != null && Structure.Count > 0)
                Result.UnionWith(Structure.Keys);
            else
                Lire(string.Format("SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = '{0}'", StringSQL.AddSlash(Table)),
                    Ligne => Result.Add(Ligne.GetString(0)));
            _Colonnes[Table] = Result;
            return Result;
        }

        public bool ColonneExiste(string Table, string Colonne)
        {
            return Colonnes(Table).Contains(Colonne);
        }

        /// <summary>Les colonnes de la table qui font partie d'une contrainte UNIQUE.</summary>
        public HashSet<string> ColonnesUniques(string Table)
        {
            HashSet<string> Result;
            if (_Uniques.TryGetValue(Table, out Result)) return Result;
            Result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, TClassChampStruct> Structure = ListeTable.TableRefGeneral == null ? null : ListeTable.TableRefGeneral.CloneChamp(Table);
            if (Structure != null && Structure.Count > 0)
            {
                foreach (TClassChampStruct Champ in Structure.Values)
                    if (Champ.UseCleUnique) Result.Add(Champ.Champ);
            }
            else
                Lire(string.Format("SELECT k.column_name FROM information_schema.table_constraints c " +
                    "JOIN information_schema.key_column_usage k ON k.constraint_schema = c.constraint_schema " +
                    "AND k.constraint_name = c.constraint_name AND k.table_name = c.table_name " +
                    "WHERE c.constraint_type = 'UNIQUE' AND c.table_schema = current_schema() AND c.table_name = '{0}'", StringSQL.AddSlash(Table)),
                    Ligne => Result.Add(Ligne.GetString(0)));
            _Uniques[Table] = Result;
            return Result;
        }

        /// <summary>Prend jusqu'à la fin de la transaction le verrou nommé (pg_advisory_xact_lock) : les transactions qui le demandent passent une à une.</summary>
        public void Verrouiller(string Nom)
        {
            NonQuery("SELECT pg_advisory_xact_lock(hashtext('" + StringSQL.AddSlash(Nom) + "'))");
        }

        void Liberer()
        {
            IDbConnection Connexion = _Connexion;
            _Connexion = null;
            try
            {
                _Transaction.Dispose();
            }
            finally
            {
                _Transaction = null;
                _Contexte.Pool.Delock(Connexion);
            }
        }

        public bool IsMagicConnu(long Magic)
        {
            return _Magics.ContainsKey(Magic);
        }

        /// <summary>La valeur SQL du numéro donné au numéro magique, sinon la valeur propre du champ.</summary>
        public string ValeurMagic(long Magic, string Valeur, string Champ)
        {
            NoReturns.IDRetour ID;
            if (_Magics.TryGetValue(Magic, out ID))
                return ID.IsInt64 ? Convert.ToString(ID.Valeur, CultureInfo.InvariantCulture) : new Field(Champ, Convert.ToString(ID.Valeur, CultureInfo.InvariantCulture)).ValeurSQL(this);
            if (!string.IsNullOrEmpty(Valeur)) return new Field(Champ, Valeur).ValeurSQL(this);
            throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le numéro magique {0} du champ {1} n'a pas de valeur", Magic, Champ));
        }

        /// <summary>Retient le numéro donné au numéro magique et le met dans les retours de l'envoi.</summary>
        public void SetMagic(long Magic, object Valeur, string Table, string Champ)
        {
            NoReturns.IDRetour ID = new NoReturns.IDRetour { IDMagic = Magic, Valeur = Valeur, IsInt64 = Valeur is long || Valeur is int || Valeur is short, Table = Table, Champ = Champ };
            _Magics[Magic] = ID;
            _Retours.Add(ID);
        }

        IDbCommand Commande(string Sql)
        {
            _Contexte.Logs.Debug("Réplicateur : {0}", Sql);
            IDbCommand Cmd = _Connexion.CreateCommand();
            Cmd.Transaction = _Transaction;
            Cmd.CommandText = Sql;
            return Cmd;
        }

        static UEG_Exception Echec(Exception e, string Sql)
        {
            return e is UEG_Exception ? (UEG_Exception)e : new UEG_Exception(e, 16777231, Sql);
        }

        /// <summary>Exécute la requête et rend le nombre de lignes touchées.</summary>
        public int NonQuery(string Sql)
        {
            try
            {
                using (IDbCommand Cmd = Commande(Sql)) return Cmd.ExecuteNonQuery();
            }
            catch (Exception e) { throw Echec(e, Sql); }
        }

        /// <summary>La première colonne de la première ligne, ou null s'il n'y en a pas.</summary>
        public object Scalar(string Sql)
        {
            try
            {
                using (IDbCommand Cmd = Commande(Sql))
                {
                    object Valeur = Cmd.ExecuteScalar();
                    return Valeur == DBNull.Value ? null : Valeur;
                }
            }
            catch (Exception e) { throw Echec(e, Sql); }
        }

        /// <summary>Appelle ParLigne pour chaque ligne du résultat.</summary>
        public void Lire(string Sql, Action<IDataRecord> ParLigne)
        {
            try
            {
                using (IDbCommand Cmd = Commande(Sql))
                using (IDataReader Lecteur = Cmd.ExecuteReader())
                    while (Lecteur.Read()) ParLigne(Lecteur);
            }
            catch (Exception e) { throw Echec(e, Sql); }
        }
    }
}
