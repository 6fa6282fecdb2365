namespace TemplateObjet
{
    /// <summary>Avancement d'un traitement : étape courante et nombre d'éléments faits sur le nombre à faire.</summary>
    public partial class ProgressStats
    {
        public int NbSteps { get; set; }
        public int CurrentStepIndex { get; set; }
        public int CurrentNbMade { get; set; }
        public int CurrentNbToDo { get; set; }

        /// <summary>Passe à l'étape donnée, avec le nombre d'éléments à y faire.</summary>
        public void ChangeToStep(int step, int nbToDo)
        {
            CurrentStepIndex = step;
            if (NbSteps <= step) NbSteps = step + 1;
            CurrentNbToDo = nbToDo;
            CurrentNbMade = 0;
        }
    }
}
