using System;

namespace DesignProgress.Units
{
    /// <summary>Quand la fenêtre « Veuillez patienter » d'un traitement apparaît.</summary>
    public enum PleaseWaitType
    {
        /// <summary>Jamais : le traitement tourne sans fenêtre.</summary>
        Never,
        /// <summary>Si le traitement dure plus que le délai donné.</summary>
        IfTakeTime,
        /// <summary>Dès le début du traitement.</summary>
        Always,
    }

    /// <summary>
    /// Un traitement « veuillez patienter » tout prêt : son titre, son travail, sa fin, le délai (millisecondes) après lequel
    /// sa fenêtre apparaît selon PleaseWaitType, et le texte qu'elle montre. Execute() le lance et attend sa fin.
    /// </summary>
    public class GenericProgress : Traitment
    {
        public GenericProgress(string Titre, Traitment.TraitmentProcEventHandler Travail, Traitment.TraitmentCompleteEventHandler Fin, int Delai, PleaseWaitType Attente, string Texte)
            : base(Titre)
        {
            if (Travail != null) TraitmentProc += Travail;
            if (Fin != null) TraitmentComplete += Fin;
            Message = Texte;
            AvecFenetre = Attente != PleaseWaitType.Never;
            DelaiFenetreMs = Attente == PleaseWaitType.Always ? 0 : Math.Max(0, Delai);
        }
    }
}
