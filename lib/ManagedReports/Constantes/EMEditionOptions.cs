using System;

namespace ManagedReports.Constantes
{
    /// <summary>Options d'une édition (EMEdition.EMOptions).</summary>
    [Flags]
    public enum EMEditionOptions
    {
        Aucune = 0,
        /// <summary>Édition importée avec les définitions du programme (MetierDefinitions.Import).</summary>
        Default = 1,
        /// <summary>Édition protégée : la définition importée est marquée protégée (definitions.protected).</summary>
        AutoResessayerCout = 2,
    }
}
