using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase.Replication;

namespace GestionBase
{
    /// <summary>
    /// Les instructions qui créent les fiches : un site Internet (si_site) avec ses réglages. Les numéros de fiches liées (vendeur,
    /// magasin, profil, type de carte, canevas, séquence de photos) sont donnés en texte : vide ou « %nil% » s'écrit NULL.
    /// </summary>
    public static class Add
    {
        /// <summary>
        /// Création d'un site Internet : l'insertion dans si_site (son numéro no_si_site est donné par le réplicateur et revient dans
        /// les NoReturns). Le type du site (site_type) est celui que la table donne par défaut ; l'écran qui crée un autre type de
        /// site l'ajoute aux champs de l'instruction.
        /// </summary>
        public static InstructionInsert SiteInternet(string No_Vendeur, int Flags, string No_Profil, int Caisse, string No_Magasin, string No_TypeCarte,
            string No_Template, string CodeIso, string Libelle, string Description, string Keywords, string Title, string ContactMail, string DomainName,
            int StockDiffere, int Closed, int StockMethod, string No_SequencePhoto, string MailsTemplate, int NewProductsDays, string PaymentConfig,
            string Params, string AuthId)
        {
            return new InstructionInsert("si_site", SiteInternetFields.Champs(No_Vendeur, Flags, No_Profil, Caisse, No_Magasin, No_TypeCarte, No_Template, CodeIso,
                Libelle, Description, Keywords, Title, ContactMail, DomainName, StockDiffere, Closed, StockMethod, No_SequencePhoto, MailsTemplate,
                NewProductsDays, PaymentConfig, Params, AuthId));
        }
    }

    /// <summary>Les instructions qui modifient les fiches.</summary>
    public static class Update
    {
        /// <summary>
        /// Modification du site Internet Reference : les mêmes champs que sa création (la caisse vient avant le profil, le modèle de
        /// mails avant la séquence de photos).
        /// </summary>
        public static InstructionUpdate SiteInternet(string No_Vendeur, int Flags, int Caisse, string No_Profil, string No_Magasin, string No_TypeCarte,
            string No_Template, string CodeIso, string Libelle, string Description, string Keywords, string Title, string ContactMail, string DomainName,
            int StockDiffere, int Closed, int StockMethod, string MailsTemplate, string No_SequencePhoto, int NewProductsDays, string PaymentConfig,
            string Params, string AuthId, string Reference)
        {
            return new InstructionUpdate("si_site", SiteInternetFields.Champs(No_Vendeur, Flags, No_Profil, Caisse, No_Magasin, No_TypeCarte, No_Template, CodeIso,
                Libelle, Description, Keywords, Title, ContactMail, DomainName, StockDiffere, Closed, StockMethod, No_SequencePhoto, MailsTemplate,
                NewProductsDays, PaymentConfig, Params, AuthId), Reference);
        }
    }

    /// <summary>Les instructions qui suppriment les fiches.</summary>
    public static class Delete
    {
        /// <summary>
        /// Suppression du site Internet Reference : Quarantaine « 1 » le met en quarantaine (il reste en base, hors des listes et des
        /// synchronisations) ; sinon la ligne est effacée.
        /// </summary>
        public static Instruction SiteInternet(string Reference, string Quarantaine)
        {
            int q;
            if (int.TryParse(Quarantaine, NumberStyles.Integer, CultureInfo.InvariantCulture, out q) && q != (int)TypeQuarantaine.Actif)
                return new InstructionQuarantaine("si_site", Reference, (TypeQuarantaine)q);
            return new InstructionDelete("si_site", Reference);
        }
    }

    static class SiteInternetFields
    {
        /// <summary>Un numéro de fiche liée : vide donne NULL.</summary>
        static string No(string No)
        {
            return string.IsNullOrEmpty(No) ? Field.Nil : No;
        }

        internal static List<Field> Champs(string No_Vendeur, int Flags, string No_Profil, int Caisse, string No_Magasin, string No_TypeCarte,
            string No_Template, string CodeIso, string Libelle, string Description, string Keywords, string Title, string ContactMail, string DomainName,
            int StockDiffere, int Closed, int StockMethod, string No_SequencePhoto, string MailsTemplate, int NewProductsDays, string PaymentConfig,
            string Params, string AuthId)
        {
            return new List<Field>
            {
                new Field("no_vendeur", No(No_Vendeur)),
                new Field("flags", Flags),
                new Field("no_profil", No(No_Profil)),
                new Field("caisse", Caisse),
                new Field("no_magasin", No(No_Magasin)),
                new Field("no_typecarte", No(No_TypeCarte)),
                new Field("no_si_template", No(No_Template)),
                new Field("code_iso", CodeIso ?? ""),
                new Field("libelle", Libelle ?? ""),
                new Field("description", Description ?? ""),
                new Field("keywords", Keywords ?? ""),
                new Field("title", Title ?? ""),
                new Field("contact_mail", ContactMail ?? ""),
                new Field("main_domain_name", DomainName ?? ""),
                new Field("stock_differe", StockDiffere),
                new Field("closed", Closed),
                new Field("stock_method", StockMethod),
                new Field("no_sequencephoto", No(No_SequencePhoto)),
                new Field("mails_template", MailsTemplate ?? ""),
                new Field("newproducts_days", NewProductsDays),
                new Field("payment_config", PaymentConfig ?? ""),
                new Field("params", Params ?? ""),
                new Field("auth_id", AuthId ?? ""),
            };
        }
    }
}
