using System;
using System.Data;
using System.IO;
using System.Threading;
using IOLicence;
using LoadResources;
using logger;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase.Utilitaire.TacheCron;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    /// <summary>
    /// Le serveur : il tient le pool de la base, la licence, les modules chargés et leurs paramètres,
    /// exécute les entrées des modules et, à chaque battement, les tâches planifiées dans la table crontab.
    /// </summary>
    public partial class ReplicationDaemon
    {
        public class DaemonEnvironment
        {
            /// <summary>Le numéro de licence de l'installation : l'identifiant de la base.</summary>
            public string LicenceID = "";
            /// <summary>Le numéro de nœud de la base.</summary>
            public int NUR;
        }

        public class DaemonConfig
        {
            /// <summary>Le dossier des fichiers temporaires du serveur, terminé par le séparateur (les tâches y ajoutent leur sous-dossier : TmpPath + "ImportSed").</summary>
            public string TmpPath;
            /// <summary>Le serveur mandataire (proxy) des échanges de fichiers (FTP) ; sans hôte, les échanges sont directs.</summary>
            public NetworkLayer.Utilitaires.VNWURL Proxy = new NetworkLayer.Utilitaires.VNWURL();
        }

        public readonly SqlConnectionsPool SqlPool;
        public readonly PluginManager Plugins;
        public readonly ProgressTraitment Traitment;
        public readonly DaemonEnvironment Environment = new DaemonEnvironment();
        public readonly DaemonConfig Config = new DaemonConfig();
        /// <summary>Le serveur a tous les droits : ceux d'une entrée sont à vérifier pour l'utilisateur qui la lance.</summary>
        public readonly Rights Rights = new Rights(true);
        /// <summary>Le démarrage : les tâches qui n'ont jamais tourné sont dues à leur première échéance après lui.</summary>
        public readonly DateTime Demarrage = DateTime.Now;

        /// <summary>La licence accordée, null sans licence valide.</summary>
        public global::IOLicence.IOLicence Licence { get; private set; }
        /// <summary>Les paramètres que déclarent les modules (après Initialiser).</summary>
        public ParamsSet ParamsSet { get; private set; } = new ParamsSet();

        public ULog Logs { get { return Traitment.Logs; } }

        public ReplicationDaemon(SqlConnectionsPool pool, PluginManager plugins, ProgressTraitment traitment)
        {
            SqlPool = pool;
            Plugins = plugins;
            Traitment = traitment;
            Environment.LicenceID = pool.BDD_UID;
            Environment.NUR = pool.BDD_NUR;
            Config.TmpPath = Path.Combine(Path.GetTempPath(), "ralrifen") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Config.TmpPath);
        }

        /// <summary>Demande la licence de la base au serveur de licences ; refusée, le serveur tourne sans licence.</summary>
        public void DemanderLicence(string urlServeur)
        {
            try
            {
                Licence = global::IOLicence.IOLicence.Demander(urlServeur, Environment.LicenceID);
                Logs.Info(LoadPack.StringFormat("Licence {0} accordée jusqu'au {1:d}", Licence.LicenceID, Licence.Fin));
            }
            catch (LicenceException ex)
            {
                Licence = null;
                Logs.Warning(LoadPack.StringFormat("Pas de licence pour la base « {0} » : {1}", Environment.LicenceID, ex.Message));
            }
        }

        /// <summary>Enregistre les paramètres des modules chargés et écrit au journal leurs entrées et ce que la licence leur refuse.</summary>
        public void Initialiser()
        {
            ParamsSet = Plugins.GetParamsSet(Logs);
            foreach (Plugin plugin in Plugins.Plugins)
            {
                string refus = plugin.RefusLicence(Licence);
                if (refus != null)
                    Logs.Warning(refus);
            }
            foreach (PluginEntry entry in Plugins.GetAllEntries())
                Logs.Info(LoadPack.StringFormat("Entrée « {0} » ({1}, {2}) du module {3}", entry.Name, entry.GetType().Name, entry.Type.FullName, entry.Plugin.Name));
        }

        /// <summary>L'environnement du serveur, sans profil.</summary>
        public RepEnvironment CreateEnvironment()
        {
            return CreateEnvironment("", "", Rights);
        }

        /// <summary>L'environnement du profil ; ses paramètres sont lus sur la connexion donnée.</summary>
        public RepEnvironment CreateEnvironment(ProgressTraitment traitment, IDbConnection connexion, string noProfil)
        {
            ParamsValues valeurs = new ParamsValues(ParamsSet, () => connexion, c => { }, noProfil, "", "");
            Plugins.ApplyParams(valeurs, traitment.Logs);
            return new RepEnvironment(this, valeurs, Rights);
        }

        /// <summary>L'environnement d'un profil dans un magasin, avec ses droits ; les modules y appliquent leurs paramètres.</summary>
        public RepEnvironment CreateEnvironment(string noProfil, string noMagasin, Rights droits)
        {
            ParamsValues valeurs = new ParamsValues(ParamsSet, () => SqlPool.GetConnection(Traitment), SqlPool.Delock, noProfil, noMagasin, "");
            Plugins.ApplyParams(valeurs, Logs);
            return new RepEnvironment(this, valeurs, droits);
        }

        /// <summary>
        /// Exécute une entrée une fois : une tâche cron avec ses arguments XML, ou un traitement. Les droits de
        /// l'environnement et la licence sont vérifiés d'abord (UnauthorizedAccessException sinon).
        /// </summary>
        public CronTache.CronTacheRunOutArgs Lancer(PluginEntry entry, string argumentsXml, RepEnvironment env, DateTime derniereExecution)
        {
            return Lancer(entry, argumentsXml, env, derniereExecution, false);
        }

        /// <summary>
        /// Exécute l'entrée ; planifiee : le battement l'a lancée et enregistre lui-même son résultat dans crontab. Lancée hors
        /// planification, une tâche qui a l'option ForceTaskAccounting y enregistre le sien (lignes de crontab de son nom).
        /// </summary>
        CronTache.CronTacheRunOutArgs Lancer(PluginEntry entry, string argumentsXml, RepEnvironment env, DateTime derniereExecution, bool planifiee)
        {
            entry.Verifier(env.Rights, Licence);
            if (!(entry is PluginCronTache) && !(entry is PluginMAJTraitment))
                throw new NotSupportedException(LoadPack.StringFormat("« {0} » ne s'exécute pas ainsi : c'est un récepteur SOAP", entry.Name));
            IDbConnection connexion = SqlPool.GetConnection(Traitment);
            try
            {
                ContexteReplicateur ctx = new ContexteReplicateur(new ProgressTraitment(Logs.OpenLog(entry.Name), entry.Name), env, connexion);
                PluginMAJTraitment traitement = entry as PluginMAJTraitment;
                if (traitement == null)
                {
                    CronTache tache = (CronTache)Activator.CreateInstance(entry.Type, true);
                    tache.LastExecution = derniereExecution;
                    tache.NoProfil = env.UserParams.No_Profil;
                    tache.Configurer(argumentsXml);
                    CronTache.CronTacheRunOutArgs Resultat = tache.Executer(ctx);
                    if (!planifiee && (tache.Flags & CronTabOptions.ForceTaskAccounting) != 0)
                        foreach (TachePlanifiee ligne in TachePlanifiee.Lire(Traitment, SqlPool))
                            if (ligne.Nom == entry.Name) ligne.Enregistrer(connexion, DateTime.Now, Resultat.IsError, Resultat.Message);
                    return Resultat;
                }
                CronTache.CronTacheRunOutArgs OutArgs = new CronTache.CronTacheRunOutArgs();
                using (ctx.Logs.DoAndLog(LoadPack.StringFormat("Traitement {0}", entry.Name)))
                {
                    try
                    {
                        traitement.Launch(ctx, env.Rights, Licence);
                        OutArgs.Message = LoadPack.StringFormat("Traitement {0} terminé", entry.Name);
                    }
                    catch (Exception ex)
                    {
                        ctx.RollBack();
                        ctx.Logs.Error(ex);
                        OutArgs.IsError = true;
                        OutArgs.Message = ex.Message;
                    }
                }
                return OutArgs;
            }
            finally
            {
                SqlPool.Delock(connexion);
            }
        }

        /// <summary>Un battement : exécute les tâches de la table crontab dont l'échéance est passée et enregistre leur résultat.</summary>
        public int Tick()
        {
            int executees = 0;
            foreach (TachePlanifiee tache in TachePlanifiee.Lire(Traitment, SqlPool))
            {
                DateTime maintenant = DateTime.Now;
                if (tache.Echeance(Demarrage) > maintenant) continue;
                CronTache.CronTacheRunOutArgs OutArgs;
                PluginEntry entry = Plugins.SearchEntry(tache.Nom);
                try
                {
                    if (!(entry is PluginCronTache))
                        throw new InvalidOperationException(LoadPack.StringFormat("Aucun module chargé n'a la tâche « {0} »", tache.Nom));
                    OutArgs = Lancer(entry, tache.Arguments, CreateEnvironment(tache.NoProfil, "", Rights), tache.DerniereExecution ?? DateTime.MinValue, true);
                }
                catch (Exception ex)
                {
                    Logs.Error(ex, LoadPack.StringFormat("Tâche planifiée {0} « {1} »", tache.No_Crontab, tache.Nom));
                    OutArgs = new CronTache.CronTacheRunOutArgs { IsError = true, Message = ex.Message };
                }
                IDbConnection connexion = SqlPool.GetConnection(Traitment);
                try
                {
                    tache.Enregistrer(connexion, maintenant, OutArgs.IsError, OutArgs.Message);
                }
                finally
                {
                    SqlPool.Delock(connexion);
                }
                executees++;
            }
            return executees;
        }

        /// <summary>Levé après chaque battement (Tick) : les routines que l'hôte joint au serveur (alertes de stock, purge…).</summary>
        public event EventHandler EvBattement;

        /// <summary>Appelle chaque routine jointe au battement ; l'erreur de l'une est écrite au journal et n'arrête ni les autres ni le serveur.</summary>
        void Battement()
        {
            EventHandler Routines = EvBattement;
            if (Routines == null) return;
            foreach (EventHandler Routine in Routines.GetInvocationList())
            {
                try
                {
                    Routine(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Logs.Error(ex, LoadPack.StringFormat("Routine du battement {0}", Routine.Method.Name));
                }
            }
        }

        /// <summary>Bat toutes les <paramref name="periode"/> jusqu'à ce que <paramref name="arret"/> soit signalé.</summary>
        public void Executer(WaitHandle arret, TimeSpan periode)
        {
            Logs.Info(LoadPack.StringFormat("Serveur démarré : {0} module(s), {1} entrée(s), battement toutes les {2} s", Plugins.Plugins.Length, Plugins.GetAllEntries().Length, periode.TotalSeconds));
            do
            {
                try
                {
                    Tick();
                }
                catch (Exception ex)
                {
                    Logs.Error(ex);
                }
                Battement();
            }
            while (!arret.WaitOne(periode));
            Logs.Info(LoadPack.Translate("Serveur arrêté"));
        }
    }

    /// <summary>L'environnement d'un travail du serveur : le serveur, les paramètres du profil et ses droits.</summary>
    public class RepEnvironment
    {
        public readonly ReplicationDaemon Daemon;
        public readonly IParamsValues UserParams;
        public readonly Rights Rights;

        public RepEnvironment(ReplicationDaemon daemon, IParamsValues userParams, Rights rights)
        {
            Daemon = daemon;
            UserParams = userParams;
            Rights = rights;
        }
    }

    /// <summary>Le contexte d'un travail du serveur sur une connexion : il lit et écrit par elle.</summary>
    public partial class ContexteReplicateur : ContexteMetier
    {
        public ContexteReplicateur(ProgressTraitment traitment, RepEnvironment environment, IDbConnection sqlConnection)
            : base(traitment, new SqlDirectConnection(environment.Daemon.SqlPool, sqlConnection))
        {
            RepEnvironment = environment;
            SqlConnection = sqlConnection;
            UserParams = environment.UserParams;
            Rights = environment.Rights;
            IOLicence = environment.Daemon.Licence;
        }

        public RepEnvironment RepEnvironment { get; private set; }
        public ReplicationDaemon Daemon { get { return RepEnvironment.Daemon; } }
        public IDbConnection SqlConnection { get; private set; }
    }
}
