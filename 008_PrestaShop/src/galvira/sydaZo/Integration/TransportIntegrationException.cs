/*
 * Exception thrown when some data needed for transport integration of a product is absent. The
 * caller passes a bitwise mix of MissingInfo flags along with the parcel, the model number and the
 * product description. The constructor builds the base message from the flags through GetMessage
 * and keeps every argument in read-only fields for whoever catches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TemplateObjet;
using sydaZo.Parametrage;
using System.ComponentModel;
using sydaZo.GestionCdes;

namespace sydaZo.TransportIntegration
{
    public class TransportIntegrationMissingException : Exception
    {
        public readonly MissingInfo InfoMissing;
        public readonly string NoModele;
        public readonly Colis Colis;
        public readonly string Description;

        /// <summary>
        /// Values are powers of two so several gaps can be reported at once, e.g. poids | country =
        /// 5.
        /// </summary>
        [Flags]
        public enum MissingInfo
        {
            none = 0,
            [Description("poids")]
            poids = 1,
            [Description("code tarifaire harmonisé")]
            hscode = 2,
            [Description("Pays d'origine")]
            country = 4,
            [Description("poids du colis")]
            poids_colis = 8,
        }

        public TransportIntegrationMissingException(MissingInfo infoMissing, Colis colis, string no_modele, string description)
            : base(GetMessage(infoMissing, description))
        {
            this.NoModele = no_modele;
            this.Colis = colis;
            this.Description = description;

            InfoMissing = infoMissing;
        }

        private static string GetMessage(MissingInfo infos_missing, string Description)
        {
            StringBuilder Message = new StringBuilder();
            Message.AppendFormat("Il manque les informations suivantes pour le produit «{0}» : ", Description);
            foreach (MissingInfo info_missing in Enum.GetValues(typeof(MissingInfo)))
            {
                // Enum.GetValues visits each defined value. none (0) never passes because x & 0 is
                // 0, so only set flags add their EnumDescription label followed by a comma and
                // space.
                if ((infos_missing & info_missing) > 0)
                {
                    Message.Append(EnumDescription.ReturnDescription(info_missing));
                    Message.Append(", ");
                }
            }
            // Cuts the last two characters. For flags 5 this removes the separator after the
            // country label, leaving the poids and country labels separated by one comma. With no
            // flag set it removes the colon and space of the header instead.
            return Message.Remove(Message.Length - 2, 2).ToString();
        }
    }
}
