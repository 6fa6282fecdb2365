/*
 * Order flags: zero is a plain order, and bit 1 asks for confirmation.
 */
using System;

namespace sydaZo.GestionCdes.Enums
{
    [Flags]
    public enum FlagsCdeCli
    {
        Normale = 0,
        ConfirmationDemandee = 1,
    }
}
