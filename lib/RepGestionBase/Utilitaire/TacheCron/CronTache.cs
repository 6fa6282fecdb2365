using System;
using System.IO;
using System.Xml.Serialization;
using LoadResources;
using RepGestionBase;

namespace ralrifen_Systeme.Utilitaire
{
    /// <summary>Options d'une tâche planifiée (CronTache.Flags).</summary>
    [Flags]
    public enum CronTabOptions
    {
        Aucune = 0,
        /// <summary>L'exécution est comptée dans la table crontab (dernière exécution, erreur, message) même lancée hors planification.</summary>
        ForceTaskAccounting = 1,
        /// <summary>La tâche ne reçoit pas de fichiers (009 : retaillage des photos, qui ne travaille que sur la base).</summary>
        NoDownload = 2,
    }

    /// <summary>
    /// Une tâche planifiée : le serveur (ReplicationDaemon) la crée à chaque exécution, lui donne sa dernière
    /// exécution et son profil, puis appelle Run avec un contexte sur la base ; Run rend son état dans OutArgs.
    /// </summary>
    public abstract partial class CronTache
    {
        /// <summary>Le résultat d'une exécution.</summary>
        public class CronTacheRunOutArgs
        {
            public bool IsError;
            public string Message = "";
        }

        /// <summary>La date de l'exécution précédente (DateTime.MinValue si c'est la première).</summary>
        public DateTime LastExecution { get; set; }

        /// <summary>Le profil pour qui la tâche est planifiée ("" si aucun).</summary>
        public string NoProfil { get; set; } = "";

        /// <summary>Les options de la tâche.</summary>
        public CronTabOptions Flags { get; set; }

        /// <summary>Le journal où la tâche écrit.</summary>
        public virtual string LogName { get { return "cron"; } }

        /// <summary>Le type des arguments de la tâche, null si elle n'en a pas.</summary>
        public virtual Type TypeArguments { get { return null; } }

        /// <summary>Lit les arguments de la tâche (XML) ; une tâche sans arguments n'en accepte pas.</summary>
        public virtual void Configurer(string argumentsXml)
        {
            if (!string.IsNullOrWhiteSpace(argumentsXml))
                throw new ArgumentException(LoadPack.StringFormat("La tâche {0} n'a pas d'arguments", GetType().Name));
        }

        protected abstract void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs);

        /// <summary>Exécute la tâche dans son journal ; une exception est rendue comme une erreur, la transaction ouverte est annulée.</summary>
        public CronTacheRunOutArgs Executer(ContexteReplicateur ctx)
        {
            CronTacheRunOutArgs OutArgs = new CronTacheRunOutArgs();
            using (ctx.UseLog(LogName))
            using (ctx.Logs.DoAndLog(LoadPack.StringFormat("Tâche {0}", GetType().Name)))
            {
                try
                {
                    Run(ctx, OutArgs);
                }
                catch (Exception ex)
                {
                    ctx.RollBack();
                    ctx.Logs.Error(ex);
                    OutArgs.IsError = true;
                    OutArgs.Message += (OutArgs.Message == "" ? "" : "\n") + ex.Message;
                }
                if (OutArgs.IsError)
                    ctx.Logs.Warning(LoadPack.StringFormat("Tâche {0} en erreur : {1}", GetType().Name, OutArgs.Message));
                else
                    ctx.Logs.Info(LoadPack.StringFormat("Tâche {0} terminée : {1}", GetType().Name, OutArgs.Message));
            }
            return OutArgs;
        }
    }

    /// <summary>Une tâche planifiée dont les arguments (T) sont enregistrés en XML avec sa planification.</summary>
    public abstract class CronTacheWithArgs<T> : CronTache where T : class, new()
    {
        /// <summary>Les arguments de l'exécution (leurs valeurs par défaut si la planification n'en donne pas).</summary>
        protected T _Configuration = new T();

        public override Type TypeArguments { get { return typeof(T); } }

        public override void Configurer(string argumentsXml)
        {
            if (string.IsNullOrWhiteSpace(argumentsXml))
            {
                _Configuration = new T();
                return;
            }
            using (StringReader sr = new StringReader(argumentsXml))
                _Configuration = (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }
    }
}
