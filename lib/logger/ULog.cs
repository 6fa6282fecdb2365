using System;
using System.Diagnostics;
using System.IO;

namespace logger
{
    /// <summary>
    /// Journal d'application : chaque ligne est écrite sur la sortie (la console par défaut) avec la date,
    /// le niveau et le nom du journal. Les journaux ouverts par OpenLog / CreateLogOperation écrivent au même endroit.
    /// </summary>
    public partial class ULog
    {
        public enum Niveau { Debug, Info, Warning, Error }

        static readonly object _Sync = new object();
        /// <summary>Où les lignes sont écrites (la console par défaut).</summary>
        public static TextWriter Sortie = Console.Out;
        /// <summary>Les lignes de niveau Debug ne sont écrites que si ce mode est actif.</summary>
        public static bool DebugGlobal = false;

        public static readonly ULog AppLog = new ULog("Application");

        public readonly string Journal;

        public ULog(string journal)
        {
            Journal = journal ?? "";
        }

        /// <summary>Ouvre un journal nommé, qui écrit au même endroit.</summary>
        public ULog OpenLog(string journal)
        {
            return new ULog(journal);
        }

        string _Indent = "";

        void Write(Niveau niveau, string texte)
        {
            Compter(niveau);
            if (niveau == Niveau.Debug && !DebugGlobal) return;
            lock (_Sync)
            {
                Sortie.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1,-7} [{2}] {3}{4}", DateTime.Now, niveau, Journal + _Contexte, _Indent, texte);
                Sortie.Flush();
            }
        }

        static string Format(string format, object[] args)
        {
            if (format == null) return "";
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format, args); }
            catch (FormatException) { return format + " " + string.Join(" ", args); }
        }

        static string Describe(Exception ex)
        {
            string texte = ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                texte += " -> " + inner.Message;
            return texte;
        }

        public void Debug(string format, params object[] args) { Write(Niveau.Debug, Format(format, args)); }
        public void Info(string format, params object[] args) { Write(Niveau.Info, Format(format, args)); }
        public void Warning(string format, params object[] args) { Write(Niveau.Warning, Format(format, args)); }
        public void Warning(Exception ex) { Write(Niveau.Warning, Describe(ex)); }
        public void Warning(Exception ex, string format, params object[] args) { Write(Niveau.Warning, Format(format, args) + " : " + Describe(ex)); }
        public void Error(string format, params object[] args) { Write(Niveau.Error, Format(format, args)); }
        public void Error(Exception ex) { Write(Niveau.Error, Describe(ex) + Environment.NewLine + ex.StackTrace); }
        public void Error(Exception ex, string format, params object[] args) { Write(Niveau.Error, Format(format, args) + " : " + Describe(ex)); }

        /// <summary>Ouvre une opération : écrite en Debug à son début, avec sa durée à sa fin (Dispose).</summary>
        public IDisposable Do(string format, params object[] args)
        {
            return new Operation(this, Format(format, args), Niveau.Debug);
        }

        /// <summary>Comme Do, mais le début et la fin de l'opération sont écrits en Info.</summary>
        public IDisposable DoAndLog(string format, params object[] args)
        {
            return new Operation(this, Format(format, args), Niveau.Info);
        }

        /// <summary>Étape d'avancement de l'opération en cours.</summary>
        public void DoStep(string format, params object[] args)
        {
            Write(Niveau.Debug, Format(format, args));
        }

        class Operation : IDisposable
        {
            readonly ULog _Log;
            readonly string _Texte;
            readonly Niveau _Niveau;
            readonly Stopwatch _Chrono = Stopwatch.StartNew();
            bool _Fini;

            public Operation(ULog log, string texte, Niveau niveau)
            {
                _Log = log; _Texte = texte; _Niveau = niveau;
                _Log.Write(niveau, "> " + texte);
                _Log._Indent += "  ";
            }

            public void Dispose()
            {
                if (_Fini) return;
                _Fini = true;
                if (_Log._Indent.Length >= 2) _Log._Indent = _Log._Indent.Substring(2);
                _Log.Write(_Niveau, string.Format("< {0} ({1:0} ms)", _Texte, _Chrono.Elapsed.TotalMilliseconds));
            }
        }
    }
}
