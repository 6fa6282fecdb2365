/*
 * Both commands start the server through DemarrerServeur, which loads the modules found beside the
 * program, asks for the licence at RALRIFEN_LICENCE or the local default, initialises the daemon
 * and installs the server's user parameters. Daemon then attaches the stock routines, the websites
 * and the HTTP server. It runs the daemon until ArretServeur is set, either by a signal-watching
 * thread or in its finally, and then tears down in a fixed order. Run finds one entry by name,
 * builds its XML arguments with ArgumentsXml and Affecter, and launches it once. Its exit code is
 * 0 for success, 1 for an error, 2 for bad usage or an unknown entry, and 3 when access is
 * refused. ArretServeur is static and is also polled by the thread that listens for database
 * changes for the websites.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using LoadResources;
using Mono.Unix;
using Mono.Unix.Native;
using logger;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>
    /// Les commandes du serveur :
    /// ralrifen daemon : charge les modules, enregistre leurs paramètres, exécute les tâches planifiées (table crontab) jusqu'à Ctrl+C ou SIGTERM ;
    /// ralrifen run "entrée" [@arguments.xml] [nom=valeur …] : exécute une entrée une fois et écrit son journal et son résultat.
    /// Le serveur de licences est lu dans RALRIFEN_LICENCE (par défaut sur cette machine).
    /// </summary>
    public static partial class Hote
    {
        public const string ServeurLicenceParDefaut = "http://127.0.0.1:7457/licence";

        /// <summary>Signalé pour arrêter le serveur.</summary>
        public static readonly ManualResetEvent ArretServeur = new ManualResetEvent(false);

        /// <summary>Le serveur sur la base : les modules des assemblages à côté du programme, la licence, les paramètres.</summary>
        public static ReplicationDaemon DemarrerServeur(SqlConnectionsPool pool, ProgressTraitment traitment)
        {
            PluginManager.DefaultManager.ChargerDossier(AppDomain.CurrentDomain.BaseDirectory, traitment.Logs);
            ReplicationDaemon daemon = new ReplicationDaemon(pool, PluginManager.DefaultManager, traitment);
            daemon.DemanderLicence(Environment.GetEnvironmentVariable("RALRIFEN_LICENCE") ?? ServeurLicenceParDefaut);
            daemon.Initialiser();
            // Les paramètres de l'utilisateur que lisent les modules hors écran (importations…) : ceux du serveur ; un écran les remplace par ceux de son profil.
            Parametre.CurrentUser.Params = new Parametre.ParamsUtilisateur(daemon.CreateEnvironment().UserParams, daemon.Licence);
            return daemon;
        }

        /// <summary>ralrifen daemon : jusqu'à SIGINT (Ctrl+C), SIGTERM, ou ArretServeur.</summary>
        public static int Daemon(SqlConnectionsPool pool, ProgressTraitment traitment)
        {
            ReplicationDaemon daemon = DemarrerServeur(pool, traitment);
            JoindreRoutinesStock(daemon, traitment);
            JoindreSitesInternet(daemon, traitment);
            IDisposable http = DemarrerHttp(daemon);
            // ArretServeur is a static ManualResetEvent and stays signalled once set, so an
            // earlier Set would make the daemon and the watcher stop at once without this reset.
            ArretServeur.Reset();
            UnixSignal[] signaux = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            Thread attente = new Thread(() =>
            {
                // The thread rechecks ArretServeur every 500 ms, so it also ends when the daemon
                // stops on its own; an index below signaux.Length means SIGINT or SIGTERM arrived.
                while (!ArretServeur.WaitOne(0))
                    if (UnixSignal.WaitAny(signaux, 500) < signaux.Length) ArretServeur.Set();
            }) { IsBackground = true };
            attente.Start();
            try
            {
                // This blocks until the daemon returns; the finally runs whether it returns or
                // throws.
                daemon.Executer(ArretServeur, TimeSpan.FromSeconds(1));
            }
            finally
            {
                // Setting the event again lets the watcher thread leave its loop before Join, and
                // stops the database listener thread too.
                ArretServeur.Set();
                attente.Join();
                // The signals are disposed only after Join, because the watcher thread waits on
                // them until then.
                foreach (UnixSignal signal in signaux) signal.Dispose();
                http.Dispose();
            }
            return 0;
        }

        /// <summary>ralrifen run "entrée" [@arguments.xml] [nom=valeur …]</summary>
        public static int Run(SqlConnectionsPool pool, ProgressTraitment traitment, IList<string> arguments)
        {
            if (arguments.Count < 1)
            {
                traitment.Logs.Error(LoadPack.Translate("Usage : ralrifen run \"entrée\" [@arguments.xml] [nom=valeur …]"));
                return 2;
            }
            ReplicationDaemon daemon = DemarrerServeur(pool, traitment);
            PluginEntry entry = daemon.Plugins.SearchEntry(arguments[0]);
            if (entry == null)
            {
                traitment.Logs.Error(LoadPack.StringFormat("Aucune entrée « {0} » dans les modules chargés", arguments[0]));
                return 2;
            }
            CronTache.CronTacheRunOutArgs resultat;
            try
            {
                string xml = ArgumentsXml(entry, arguments);
                if (xml != "")
                    traitment.Logs.Info(LoadPack.StringFormat("Arguments : {0}", xml));
                resultat = daemon.Lancer(entry, xml, daemon.CreateEnvironment(), DateTime.MinValue);
            }
            catch (Exception ex)
            {
                traitment.Logs.Error(ex, LoadPack.StringFormat("« {0} » n'a pas été exécuté", entry.Name));
                // A refused access gives exit code 3 so a caller can tell it apart from an
                // ordinary failure, which gives 1.
                return ex is UnauthorizedAccessException ? 3 : 1;
            }
            Console.Out.WriteLine(LoadPack.StringFormat("Résultat de « {0} » : {1}", entry.Name, resultat.IsError ? LoadPack.Translate("ERREUR") : LoadPack.Translate("OK")));
            if (!string.IsNullOrEmpty(resultat.Message))
                Console.Out.WriteLine(resultat.Message);
            Console.Out.Flush();
            return resultat.IsError ? 1 : 0;
        }

        /// <summary>
        /// Le XML des arguments d'une tâche cron : ceux du fichier @fichier.xml (sinon leurs valeurs par défaut),
        /// dont chaque nom=valeur change le champ ou la propriété du même nom.
        /// </summary>
        static string ArgumentsXml(PluginEntry entry, IList<string> arguments)
        {
            // Only cron-task entries have an argument type; the task is instantiated, possibly
            // through a non-public constructor, only to read TypeArguments.
            Type type = entry is PluginCronTache ? ((CronTache)Activator.CreateInstance(entry.Type, true)).TypeArguments : null;
            if (arguments.Count > 1 && type == null)
                throw new ArgumentException(LoadPack.StringFormat("« {0} » ne prend pas d'arguments", entry.Name));
            if (type == null) return "";
            XmlSerializer serializer = new XmlSerializer(type);
            // The arguments start from the type's default values, so with no @file and no
            // nom=valeur the serialized defaults are returned.
            object args = Activator.CreateInstance(type);
            for (int i = 1; i < arguments.Count; i++)
            {
                string argument = arguments[i];
                // An @file replaces the whole object, so order matters: with "x=1 @a.xml", x comes
                // from a.xml, while "@a.xml x=1" sets x to 1.
                if (argument.StartsWith("@"))
                {
                    using (StreamReader lecteur = new StreamReader(argument.Substring(1)))
                        args = serializer.Deserialize(lecteur);
                    continue;
                }
                int egal = argument.IndexOf('=');
                // Zero rejects an empty name such as "=5"; the split is at the first '=', so
                // "filtre=a=b" gives filtre the value "a=b", and "x=" gives an empty string.
                if (egal <= 0)
                    throw new ArgumentException(LoadPack.StringFormat("Argument « {0} » : il faut nom=valeur", argument));
                Affecter(args, argument.Substring(0, egal), argument.Substring(egal + 1));
            }
            using (StringWriter sw = new StringWriter())
            {
                serializer.Serialize(sw, args);
                return sw.ToString();
            }
        }

        static void Affecter(object args, string nom, string texte)
        {
            // Names match without regard to case, and a field is preferred to a property of the
            // same name; a read-only property is rejected.
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            FieldInfo champ = args.GetType().GetField(nom, flags);
            PropertyInfo propriete = champ == null ? args.GetType().GetProperty(nom, flags) : null;
            if (champ == null && (propriete == null || !propriete.CanWrite))
                throw new ArgumentException(LoadPack.StringFormat("Les arguments de {0} n'ont pas de champ « {1} »", args.GetType().Name, nom));
            Type type = champ != null ? champ.FieldType : propriete.PropertyType;
            object valeur;
            // Conversion is tried in this order: text as is, enum name ignoring case, IConvertible
            // with the invariant culture (so "1.5" uses a dot), a constructor taking a string, and
            // finally the text read as XML of the member's type.
            if (type == typeof(string)) valeur = texte;
            else if (type.IsEnum) valeur = Enum.Parse(type, texte, true);
            else if (typeof(IConvertible).IsAssignableFrom(type)) valeur = Convert.ChangeType(texte, type, CultureInfo.InvariantCulture);
            else if (type.GetConstructor(new[] { typeof(string) }) != null) valeur = Activator.CreateInstance(type, texte);
            else using (StringReader sr = new StringReader(texte)) valeur = new XmlSerializer(type).Deserialize(sr);
            if (champ != null) champ.SetValue(args, valeur);
            else propriete.SetValue(args, valeur, null);
        }
    }
}
