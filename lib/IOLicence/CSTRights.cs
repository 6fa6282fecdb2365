namespace IOLicence
{
    /// <summary>
    /// Droits des utilisateurs. Chaque valeur est le numéro d'un droit ; les droits génériques (à partir de
    /// <see cref="Consult"/>) sont des bits que les entrées combinent par | : une combinaison demande chacun de ses droits.
    /// </summary>
    public enum CSTRights
    {
        None = 0,

        /// <summary>Être identifié.</summary>
        CNX = 1,
        XWEBADMIN = 2,
        Ecriture = 3,
        OpeCommerciale = 4,
        UrMembreNonMenuMembreNonAdmin = 5,
        Parameter037UrMailing001SMSauto = 6,
        Parameter037UrReappro005InvImport = 7,
        Parameter037UrReappro005InvImpressionPrepInv = 8,
        Parameter037UrReappro006CronDefect = 9,
        RIGHT_IMPORT_EXPORT = 10,
        RIGHT_SERVICECRON = 11,
        RepAnaVenteListMagasinentier = 12,
        RepAnaVenteListalltype = 13,
        Vendre = 14,
        Vendre_AccesFinDeJournée = 15,
        VenteElectronique = 16,
        VenteElectroniqueSaisie = 17,
        Vente_DebitEnAttenteMesDebits_Ajout = 18,
        Vente_DebitEnAttenteMesDebits_Sortie = 19,
        Vente_DebitEnAttenteTousDebits_Ajout = 20,
        Vente_DebitEnAttenteTousDebits_Sortie = 21,
        CSTRights_Gestion_Insert_NF525_Tiroir = 22,
        CSTRights_Gestion_Insert_NF525_Tiroir_custom = 23,
        CSTRights_Gestion_Update_NF525_Facture = 24,
        GestionDesVentesInSchedulerNF525 = 25,

        // Droits génériques, combinables.
        Consult = 1 << 16,
        Modify = 1 << 17,
        Admin = 1 << 18,
        consultation = 1 << 19,
        modification = 1 << 20,
        reception = 1 << 21,
        gestion = 1 << 22,
        VR_BROWSE_R = 1 << 23,
        VR_ACT_CAISSYS_CRT_GRAF = 1 << 24,
    }
}
