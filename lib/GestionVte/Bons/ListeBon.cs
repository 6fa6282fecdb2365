using System;
using System.Globalization;
using System.Text;
using ImpressionDirect;
using LoadResources;
using RepCommon;
using RepGestionBase;
using ralrifen_Ventes;
using TemplateObjet;

namespace GestionVte.Bons
{
    /// <summary>Les bons émis par la caisse (avoirs, bons d'achat, de remise, cadeaux) : leur impression sur l'imprimante de tickets.</summary>
    public static class ListeBon
    {
        /// <summary>Le texte d'un bon : son genre, son code (à lire en caisse), sa valeur, ses dates, le magasin et le ticket qui l'a émis.</summary>
        public static string TexteBon(MetierBon Bon, string NomMagasin, MetierDebit Debit)
        {
            var sb = new StringBuilder();
            string trait = new string('=', 40);
            sb.AppendLine(NomMagasin);
            sb.AppendLine(trait);
            sb.AppendLine(EnumDescription.ReturnDescription(Bon.GetBonTypeBon()).ToUpper(CultureInfo.CurrentCulture));
            sb.AppendLine(LoadPack.StringFormat("Code : {0}", Bon.GetBonCode()));
            string symbole = Debit != null ? Debit.MetierJourneeVente.GetSymboleMonnaire() : "";
            if (Bon.IsPourcentage())
                sb.AppendLine(LoadPack.StringFormat("Remise : {0:0.##} %", Bon.GetBonP100().Value));
            else
                sb.AppendLine(LoadPack.StringFormat("Valeur : {0:n2} {1}", Bon.GetBonMontant(), symbole).TrimEnd());
            if (Bon.GetBonDateEmis() != null)
                sb.AppendLine(LoadPack.StringFormat("Émis le {0:d}", Bon.GetBonDateEmis().Value));
            sb.AppendLine(Bon.GetBonDateValidite() != null
                ? LoadPack.StringFormat("Valable jusqu'au {0:d}", Bon.GetBonDateValidite().Value)
                : LoadPack.Translate("Sans limite de validité"));
            if (Debit != null && Debit.GetLigVteNoLigVte() != null)
                sb.AppendLine(LoadPack.StringFormat("Ticket {0}", Debit.GetCodeTicket()));
            sb.AppendLine(trait);
            return sb.ToString();
        }

        /// <summary>Imprime un bon émis par un débit (après la vente), sur l'imprimante de tickets de la caisse.</summary>
        public static void PrintBon(ContexteMetier Contexte, MetierBon Bon, string No_Magasin, MetierDebit Debit)
        {
            if (Bon == null) throw new ArgumentNullException("Bon");
            string magasin = Debit != null ? Debit.MetierJourneeVente.GetNomMagasin()
                : Convert.ToString(Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT nom FROM magasin WHERE no_magasin = {0}",
                    StringSQL.AddSlash(No_Magasin ?? "0"))), CultureInfo.InvariantCulture) ?? "";
            string chemin = ParamIDirect.OptionIDirect.PortTicket.ImprimerDocument("bon-" + Bon.GetBonCode(), TexteBon(Bon, magasin, Debit));
            if (chemin != null)
                Contexte.Logs.Info(LoadPack.StringFormat("Bon {0} imprimé : {1}", Bon.GetBonCode(), chemin));
        }
    }
}
