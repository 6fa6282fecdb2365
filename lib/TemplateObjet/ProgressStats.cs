using System.Collections.Generic;

namespace TemplateObjet
{
    /// <summary>Une étape d'un traitement : son titre, sa description, et si elle compte ses éléments (faits sur à faire).</summary>
    public class ProgressStep
    {
        public string Titre;
        public string Description;
        /// <summary>Vrai si l'étape donne son avancement (CurrentNbMade sur CurrentNbToDo).</summary>
        public bool AvecProgression;

        public ProgressStep() : this("", "", true) { }

        public ProgressStep(string Titre, string Description, bool AvecProgression)
        {
            this.Titre = Titre ?? "";
            this.Description = Description ?? "";
            this.AvecProgression = AvecProgression;
        }

        public override string ToString() { return Titre; }
    }

    /// <summary>Avancement d'un traitement : ses étapes, l'étape courante et le nombre d'éléments faits sur le nombre à faire.</summary>
    public partial class ProgressStats
    {
        readonly List<ProgressStep> _Steps = new List<ProgressStep>();

        public int NbSteps { get; set; }
        public int CurrentStepIndex { get; set; }
        public long CurrentNbMade { get; set; }
        public long CurrentNbToDo { get; set; }

        /// <summary>Les étapes déclarées.</summary>
        public ProgressStep[] Steps { get { lock (_Steps) return _Steps.ToArray(); } }

        /// <summary>Oublie les étapes déclarées et repart de zéro.</summary>
        public void ClearSteps()
        {
            lock (_Steps) _Steps.Clear();
            NbSteps = 0;
            CurrentStepIndex = 0;
            CurrentNbMade = 0;
            CurrentNbToDo = 0;
        }

        /// <summary>Déclare l'étape suivante.</summary>
        public void AddStep(ProgressStep step)
        {
            lock (_Steps)
            {
                _Steps.Add(step);
                if (NbSteps < _Steps.Count) NbSteps = _Steps.Count;
            }
        }

        /// <summary>Passe à l'étape donnée, avec le nombre d'éléments à y faire.</summary>
        public void ChangeToStep(int step, long nbToDo)
        {
            CurrentStepIndex = step;
            if (NbSteps <= step) NbSteps = step + 1;
            CurrentNbToDo = nbToDo;
            CurrentNbMade = 0;
        }
    }
}
