/*
 * Shared PrestaShop sync settings: a bit-flag set of options, an interface for adding conditions
 * to a query being built, and choice lists for detail level and catalogue mapping. Each option
 * owns one power-of-two bit. The many later names reuse those bits, so they compare equal and
 * testing an alias tests its base bit. Converting a value back to a name may give any of the
 * aliases.
 */
using System;
using System.ComponentModel;

namespace sydaZo.PrestaShop
{
    [Flags]
    public enum PrestaShopSyncOptions
    {
        /// <summary>
        /// Base bits run from 1 to 8388608 (2^23); the next free bit is 16777216.
        /// </summary>
        PAHT = 1,
        NoSales = 2,
        ManageDimensions = 4,
        ManageTags = 8,
        ManageDescriptions = 16,
        ManageLibelles = 32,
        ManageCategories = 64,
        ManageURL = 128,
        AutoActive = 256,
        AutoActiveOnStock = 512,
        ManagePhotos = 1024,
        DontUseGENCODEToSync = 2048,
        SyncPromos = 4096,
        /// <summary>
        /// Level bits are separate, so they can combine: 8192 | 32768 = 40960 sets levels 1 and 3.
        /// </summary>
        iAutoNiveau1 = 8192,
        iAutoNiveau2 = 16384,
        iAutoNiveau3 = 32768,
        iAutoNiveau4 = 65536,

        AutoNiveau1 = iAutoNiveau1,
        AutoNiveau2 = iAutoNiveau2,
        AutoNiveau3 = iAutoNiveau3,
        AutoNiveau4 = iAutoNiveau4,

        MonoNiveau = 131072,
        DontManagePrice = 262144,
        SyncRayon = 524288,
        SyncFamille = 1048576,
        ExportInfos = 2097152,
        NoStockSync = 4194304,
        NoPromoSync = 8388608,

        // Autres noms des mêmes options (le drapeau posé signifie « le faire »)
        OverwritePA = PAHT,
        /// <summary>
        /// Opposite-sounding aliases share bits: UpdatePA and NoUpdatePrices are both 1, and
        /// SendCategory and DontManageCategories are both 64, so HasFlag gives the same answer for
        /// each.
        /// </summary>
        UpdatePA = PAHT,
        NoUpdatePrices = PAHT,
        DontExportPurshase = PAHT,
        OverwriteDimensions = ManageDimensions,
        ForceDimensions = ManageDimensions,
        OverwriteTags = ManageTags,
        ForceUpdateTag = ManageTags,
        SendTags = ManageTags,
        OverwriteDescription = ManageDescriptions,
        ForceDescription = ManageDescriptions,
        ContentManagement = ManageDescriptions,
        OverwriteName = ManageLibelles,
        ForceName = ManageLibelles,
        SendCategory = ManageCategories,
        DontManageCategories = ManageCategories,
        OverwriteURL = ManageURL,
        ForceSmartUrl = ManageURL,
        SmartUrlRwt = ManageURL,
        Activate = AutoActive,
        ForceVisibility = AutoActive,
        ActiveIfAvailable = AutoActiveOnStock,
        UseAutoDisableOption = AutoActiveOnStock,
        OverwritePhotos = ManagePhotos,
        ImagesOnAllReferences = ManagePhotos,
        DontModifyPhotos = ManagePhotos,
        UseNiveauJumele = MonoNiveau,
        LinkRayon = SyncRayon,
        LinkFamily = SyncFamille,
        UseInformationsEtendues = ExportInfos,

        // Les noms de l'écran du site PrestaShop (005 WebsitePrestaShop) : mêmes bits, aucun = 0
        None = 0,
        /// <summary>
        /// None is 0, so HasFlag(None) is true for any value and None never marks an option.
        /// </summary>
        HandleClassif = ManageCategories,
        HandleDesc = ManageDescriptions,
        HandleDimensions = ManageDimensions,
        HandleLibs = ManageLibelles,
        HandleTags = ManageTags,
        HandleURL = ManageURL,
        NotSOLD = NoSales,
        SyncPA = PAHT,
        AutoActiveProduct = AutoActive,
        AutoStockProduct = AutoActiveOnStock,
        HandlePhoto = ManagePhotos,
        HandlePromos = SyncPromos,
        NoExportGENCODE = DontUseGENCODEToSync,
        VirtualDecl = MonoNiveau,
        BindRayon = SyncRayon,
        BindFamille = SyncFamille,
        NoSyncPrice = DontManagePrice,
        NoSyncStock = NoStockSync,
        ExportInfo = ExportInfos
    }

    /// <summary>
    /// Implementers append to the StringBuilder passed in; the method returns nothing, so all
    /// output goes through that builder.
    /// </summary>
    public interface IFilter
    {
        void CompleteQuery(System.Text.StringBuilder str);
    }

    /// <summary>
    /// No values are explicit: Automatique, Toujours and Jamais are 0, 1 and 2, and Normal equals
    /// 0; reordering the members changes these numbers.
    /// </summary>
    public enum PrestaShopNiveauDetail
    {
        [Description("Automatique")]
        Automatique,
        [Description("Oui, si utilisé")]
        Toujours,
        [Description("Non, si possible")]
        Jamais,

        // Le nom de l'écran du site PrestaShop (005 WebsitePrestaShop)
        Normal = Automatique
    }

    /// <summary>
    /// Natural, Strict and Unstrict are 0, 1 and 2, and Auto, AllInCombi and AllInProduct alias
    /// them, so 1 reads as both Strict and AllInCombi.
    /// </summary>
    public enum PrestaShopCatalogMethod
    {
        [Description("Méthode naturelle")]
        Natural,
        [Description("Méthode stricte")]
        Strict,
        [Description("Méthode laxiste")]
        Unstrict,

        // Les noms de l'écran du site PrestaShop (005 WebsitePrestaShop) : produits déclinés seulement s'ils ont des déclinaisons,
        // tout en déclinaisons, tout en produits
        Auto = Natural,
        AllInCombi = Strict,
        AllInProduct = Unstrict
    }
}
