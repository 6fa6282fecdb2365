namespace TemplateObjet.ParamsControl
{
    /// <summary>Où la valeur d'un paramètre est gardée dans la base.</summary>
    public enum ParamLocation
    {
        /// <summary>Une valeur pour toute la base (params_base).</summary>
        forall,
        /// <summary>Une valeur pour toute la base (params_base).</summary>
        Common,
        /// <summary>Choix des éditions, pour toute la base (params_base).</summary>
        Documentaire,
        /// <summary>Réglage de l'installation, pour toute la base (params_base).</summary>
        FileIni,
        /// <summary>Une valeur par magasin (params_magasin).</summary>
        onlyhim,
        /// <summary>Une valeur par magasin (params_magasin).</summary>
        MAGASIN,
        /// <summary>Une valeur par profil dans chaque magasin (params_magasin_profil).</summary>
        userandhim,
        /// <summary>Une valeur par profil dans chaque magasin, là où il travaille (params_magasin_profil).</summary>
        Local,
        /// <summary>Une valeur par profil (params_profil).</summary>
        UserLoginOnly,
    }
}
