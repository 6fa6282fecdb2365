using System;

namespace TemplateObjet.ParamsControl
{
    /// <summary>Les valeurs des paramètres pour un profil dans un magasin.</summary>
    public interface IParamsValues
    {
        string No_Profil { get; }
        string No_Magasin { get; }
        string Username { get; }

        /// <summary>Les réglages que les modules tirent des paramètres (Plugin.ApplyParams).</summary>
        PreParamsComportement Comportement { get; }
        /// <summary>Les réglages en vigueur pour ce profil dans ce magasin.</summary>
        PreParamsComportement LocalComportement { get; }

        /// <summary>La valeur du paramètre, du type de sa valeur par défaut.</summary>
        object GetValue(string name);
        string GetString(string name);
        int GetInt32(string name);
        bool GetBool(string name);
        decimal GetDecimal(string name);
        DateTime GetDateTime(string name);
        /// <summary>Enregistre la valeur du paramètre là où sa déclaration le dit (par profil s'il n'est pas déclaré).</summary>
        void SetValue(string name, object value);
    }
}
