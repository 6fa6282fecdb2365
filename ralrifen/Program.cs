/*
 * Reads the database URL from RALRIFEN_DB or the default, lets --db override it and --debug turn
 * on debug logging, and keeps the other words as the command. It opens the base, runs daemon, run
 * or open with the remaining words, and always closes the pool's connections afterwards. Any
 * exception is logged and gives exit code 1.
 */
using System;
using System.Collections.Generic;
using logger;
using RepGestionSQL;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>
    /// ralrifen [--db postgresql://utilisateur:motdepasse@hôte:port/base] [--lang xx-XX] [--debug] [commande …]
    /// Sans commande : ouvre la base (la crée au besoin) et s'arrête.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string url = Environment.GetEnvironmentVariable("RALRIFEN_DB") ?? Hote.BaseParDefaut;
            List<string> commande = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // If --db is the last word, it has no value and is kept as a command word, which
                // gives "Commande inconnue" and exit code 2.
                if (args[i] == "--db" && i + 1 < args.Length) url = args[++i];
                else if (args[i] == "--lang" && i + 1 < args.Length) i++; // lu par LoadPack
                else if (args[i] == "--debug") ULog.DebugGlobal = true;
                else commande.Add(args[i]);
            }

            ProgressTraitment traitment = new ProgressTraitment(ULog.AppLog, "ralrifen");
            try
            {
                SqlConnectionsPool pool = Hote.OuvrirBase(url, traitment);
                try
                {
                    // With no command, opening (or creating) the base is the whole job.
                    if (commande.Count == 0) return 0;
                    if (commande[0] == "daemon") return Hote.Daemon(pool, traitment);
                    // Only the words after the command name are passed on, so "ralrifen run" alone
                    // reaches Run with an empty list and gets the usage message.
                    if (commande[0] == "run") return Hote.Run(pool, traitment, commande.GetRange(1, commande.Count - 1));
                    if (commande[0] == "open") return Hote.Open(pool, traitment, commande.GetRange(1, commande.Count - 1));
                    ULog.AppLog.Error(LoadResources.LoadPack.StringFormat("Commande inconnue : {0}", commande[0]));
                    return 2;
                }
                finally
                {
                    pool.CloseConnections(traitment);
                }
            }
            catch (Exception ex)
            {
                ULog.AppLog.Error(ex);
                return 1;
            }
        }
    }
}
