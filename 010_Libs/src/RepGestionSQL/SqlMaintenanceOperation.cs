using System.ComponentModel;

namespace RepGestionSQL
{
    /// <summary>Raison d'un accès exclusif à la base (ObtainExclusiveAccess).</summary>
    public enum SqlMaintenanceOperation
    {
        [Description("Aucun motif")]
        noMotif,
        [Description("Opération de maintenance indéterminée")]
        Undetermined,
        [Description("Opération de maintenance")]
        otherMotif,
    }
}
