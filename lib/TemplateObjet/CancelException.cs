using System;

namespace TemplateObjet
{
    /// <summary>Levée quand un traitement est annulé.</summary>
    public class CancelException : Exception
    {
        /// <summary>Vrai si l'annulation vient de l'application elle-même, et non de l'utilisateur.</summary>
        public readonly bool Silent;

        public CancelException() : this(false) { }
        public CancelException(bool silent) : base("Traitement annulé")
        {
            Silent = silent;
        }
    }
}
