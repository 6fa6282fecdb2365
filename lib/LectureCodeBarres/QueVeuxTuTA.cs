using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using norteRo;
using TemplateObjet;

namespace LectureCodeBarres
{
    /// <summary>
    /// La lecture d'un code tapé ou scanné en caisse : l'interprète norteRo.QueVeuxTu, exécuté dans un traitement d'écran
    /// (DesignProgress.Traitment) lancé depuis la zone de saisie. À la fin du traitement, ContextReturnData est cette lecture
    /// (Informations, Action, ChampRecherche) et _Control la zone de saisie, où la caisse montre une erreur.
    /// </summary>
    public class QueVeuxTuTA : QueVeuxTu
    {
        /// <summary>La zone de saisie où le code a été tapé.</summary>
        public Control _Control;

        /// <summary>Cherche le code en arrière-plan ; Fin est appelée dans l'interface, la lecture dans Source.ContextReturnData.</summary>
        public void Rechercher(Control Control, Traitment.TraitmentCompleteEventHandler Fin, string Recherche)
        {
            _Control = Control;
            ChampRecherche = (Recherche ?? "").Trim();
            Traitment Lecture = new Traitment(LoadPack.Translate("Recherche du code"));
            Lecture.ContextReturnData = this;
            Lecture.TraitmentProc += (Source, Stats) =>
            {
                Interpreter(new ContexteFrontEnd(Source), Recherche);
                Source.ContextReturnData = this;
            };
            if (Fin != null) Lecture.TraitmentComplete += Fin;
            Lecture.BeginExecute(Control == null ? null : Control.FindForm());
        }
    }
}
