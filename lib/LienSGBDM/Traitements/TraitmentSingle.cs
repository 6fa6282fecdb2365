using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using DesignProgress;
using LoadResources;

namespace LienSGBDM.Traitements
{
    /// <summary>Un traitement qui ne tourne qu'une fois à la fois (TraceManager refuse de lancer le même pendant qu'il tourne).</summary>
    public class TraitmentSingle : Traitment
    {
        public TraitmentSingle(Traitment.TraitmentProcEventHandler Travail)
        {
            this.Travail = Travail;
            TraitmentProc += Travail;
            TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) =>
            {
                if (OnProgressFinish != null) OnProgressFinish(Source, Error, ref ExceptionHandled);
            };
        }

        /// <summary>Le travail du traitement : ce qui le désigne auprès de TraceManager.</summary>
        internal readonly Traitment.TraitmentProcEventHandler Travail;

        /// <summary>La fin du traitement (sur le fil de l'interface).</summary>
        public event Traitment.TraitmentCompleteEventHandler OnProgressFinish;
    }

    /// <summary>
    /// Lance les traitements uniques en les suivant : chacun est écrit au journal (début, fin, durée, erreur), et un traitement dont
    /// le travail tourne déjà n'est pas relancé.
    /// </summary>
    public class TraceManager
    {
        static readonly List<string> _EnCours = new List<string>();

        /// <summary>Lance le traitement au-dessus de la fenêtre du contrôle ; AvecFenetre : sa fenêtre d'avancement est montrée.</summary>
        public void StartTrace(TraitmentSingle Traitment, Control Fenetre, bool AvecFenetre)
        {
            string cle = Traitment.Travail.Method.DeclaringType.FullName + "." + Traitment.Travail.Method.Name;
            lock (_EnCours)
            {
                if (_EnCours.Contains(cle))
                {
                    MessageBox.Show(Fenetre, LoadPack.Translate("Ce traitement est déjà en cours : attendez sa fin."), LoadPack.Translate("Traitement en cours"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _EnCours.Add(cle);
            }
            Stopwatch chrono = Stopwatch.StartNew();
            Traitment.AvecFenetre = AvecFenetre;
            Traitment.Logs.Info(LoadPack.StringFormat("Début du traitement {0}", cle));
            Traitment.TraitmentComplete += (DesignProgress.Traitment Source, Exception Error, ref bool ExceptionHandled) =>
            {
                lock (_EnCours) _EnCours.Remove(cle);
                if (Error == null) Source.Logs.Info(LoadPack.StringFormat("Fin du traitement {0} ({1:0.0} s)", cle, chrono.Elapsed.TotalSeconds));
                else Source.Logs.Warning(LoadPack.StringFormat("Traitement {0} en erreur après {1:0.0} s : {2}", cle, chrono.Elapsed.TotalSeconds, Error.Message));
            };
            Traitment.BeginExecute(Fenetre == null ? null : Fenetre.FindForm());
        }
    }
}
