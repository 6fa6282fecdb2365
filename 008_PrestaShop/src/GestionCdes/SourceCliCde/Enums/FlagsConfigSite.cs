/*
 * Site configuration switches, one bit each, so several combine into one value with bitwise OR.
 * The second group of names reuses existing bits, so SendSMSOnUpd | WithAdvice equals SendSMS |
 * RatingEnabled, which is 512 + 4 = 516.
 */
using System;

namespace sydaZo.GestionCdes.Enums
{
    [Flags]
    public enum FlagsConfigSite
    {
        MailEnabled = 1,
        RatingPostModeration = 2,
        RatingEnabled = 4,
        PreparateurIsVendeur = 8,
        PaiementParCheque = 16,
        PaiementCC = 32,
        PaiementSwift = 64,
        PaiementBons = 128,
        DoNotBlockReservation = 256,
        SendSMS = 512,
        // Les mêmes bits sous les noms de l'écran du site (005 WebsiteModif).
        SendMailOnUpd = MailEnabled,
        SendSMSOnUpd = SendSMS,
        WithAdvice = RatingEnabled,
        CanSendModBL = RatingPostModeration,
        PreparateurObligatoire = PreparateurIsVendeur,
        UseAvoirRembOnline = PaiementBons,
        UseDBCResaOnline = DoNotBlockReservation,
    }
}
