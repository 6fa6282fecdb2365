using System;
using System.IO;
using System.Threading;

namespace logger
{
    /// <summary>Où une ligne du journal d'application est écrite.</summary>
    public enum TypeLogApplicatif
    {
        /// <summary>Sur la sortie du journal et dans le fichier du journal de la base (DossierJournaux/&lt;schéma&gt;.log).</summary>
        CreateFileandConsole,
    }

    public partial class ULog
    {
        /// <summary>Dossier des fichiers des journaux d'application (un fichier par schéma de base).</summary>
        public static string DossierJournaux = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

        [ThreadStatic]
        static ULog _ThreadLog;

        /// <summary>Le journal du fil d'exécution courant (nommé d'après le fil).</summary>
        public static ULog ThreadLog
        {
            get
            {
                if (_ThreadLog == null)
                {
                    Thread fil = Thread.CurrentThread;
                    _ThreadLog = new ULog(string.IsNullOrEmpty(fil.Name) ? "Fil " + fil.ManagedThreadId : fil.Name);
                }
                return _ThreadLog;
            }
        }

        int _NbWarnings, _NbErreurs;
        /// <summary>Nombre de lignes d'avertissement écrites par ce journal.</summary>
        public int NbWarnings { get { return _NbWarnings; } }
        /// <summary>Nombre de lignes d'erreur écrites par ce journal.</summary>
        public int NbErreurs { get { return _NbErreurs; } }

        void Compter(Niveau niveau)
        {
            if (niveau == Niveau.Warning) Interlocked.Increment(ref _NbWarnings);
            else if (niveau == Niveau.Error) Interlocked.Increment(ref _NbErreurs);
        }

        /// <summary>Écrit la ligne sur la sortie du journal et, selon le type, dans le fichier du journal de la base du schéma.</summary>
        public void Info(string texte, TypeLogApplicatif type, string schema)
        {
            Write(Niveau.Info, texte);
            if (type != TypeLogApplicatif.CreateFileandConsole) return;
            string nom = string.IsNullOrEmpty(schema) ? "ralrifen" : schema;
            foreach (char c in Path.GetInvalidFileNameChars()) nom = nom.Replace(c, '_');
            lock (_Sync)
            {
                Directory.CreateDirectory(DossierJournaux);
                File.AppendAllText(Path.Combine(DossierJournaux, nom + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, Journal, texte, Environment.NewLine));
            }
        }

        JournalNF525 _NF525;

        /// <summary>Les événements du journal technique NF525, écrits dans ce journal avec leur code.</summary>
        public JournalNF525 NF525 { get { return _NF525 ?? (_NF525 = new JournalNF525(this)); } }

        /// <summary>Événements techniques à tracer (loi de finances 2016, NF525), chacun avec son code.</summary>
        public partial class JournalNF525
        {
            readonly ULog _Log;

            internal JournalNF525(ULog log)
            {
                _Log = log;
            }

            void Audit(int code, string evenement, string texte)
            {
                _Log.Write(Niveau.Info, string.Format("NF525 {0:000} {1} : {2}", code, evenement, texte));
            }

            /// <summary>Événement 270 : modification d'un paramètre, avec sa valeur avant et après.</summary>
            public void Audit270_ModificationParametre(string parametre, string avant, string apres, string detail = null)
            {
                Audit(270, "Modification de paramètre", string.Format("{0} : « {1} » -> « {2} »{3}", parametre, avant, apres,
                    string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
            }
        }
    }
}
