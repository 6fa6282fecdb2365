using System;
using System.Drawing;
using LoadResources;
using logger;
using TemplateObjet.ParamsControl;

namespace Parametre
{
    /// <summary>L'utilisateur que les écrans servent : ses paramètres (Params), donnés par l'hôte à l'ouverture de la session.</summary>
    public static class CurrentUser
    {
        /// <summary>Les paramètres de l'utilisateur (null avant l'ouverture de la session).</summary>
        public static ParamsUtilisateur Params { get; set; }
    }

    /// <summary>
    /// Les paramètres de l'utilisateur : les valeurs de son profil dans son magasin (IParamsValues, lues dans la base avec les réglages
    /// que les modules en tirent), son thème de couleurs (Theme) et la licence de l'installation (Licence, null sans licence).
    /// </summary>
    public class ParamsUtilisateur : IParamsValues
    {
        readonly IParamsValues _Valeurs;

        public ParamsUtilisateur(IParamsValues Valeurs, global::IOLicence.IOLicence Licence)
        {
            if (Valeurs == null) throw new ArgumentNullException("Valeurs");
            _Valeurs = Valeurs;
            this.Licence = Licence;
            Theme = new ThemeCouleurs(Valeurs);
        }

        /// <summary>La licence de l'installation (null si elle n'a pas été accordée).</summary>
        public global::IOLicence.IOLicence Licence { get; private set; }

        /// <summary>Les couleurs de l'utilisateur.</summary>
        public ThemeCouleurs Theme { get; private set; }

        public string No_Profil { get { return _Valeurs.No_Profil; } }
        public string No_Magasin { get { return _Valeurs.No_Magasin; } }
        public string Username { get { return _Valeurs.Username; } }
        public PreParamsComportement Comportement { get { return _Valeurs.Comportement; } }
        public PreParamsComportement LocalComportement { get { return _Valeurs.LocalComportement; } }
        public object GetValue(string name) { return _Valeurs.GetValue(name); }
        public string GetString(string name) { return _Valeurs.GetString(name); }
        public int GetInt32(string name) { return _Valeurs.GetInt32(name); }
        public bool GetBool(string name) { return _Valeurs.GetBool(name); }
        public decimal GetDecimal(string name) { return _Valeurs.GetDecimal(name); }
        public DateTime GetDateTime(string name) { return _Valeurs.GetDateTime(name); }
        public void SetValue(string name, object value) { _Valeurs.SetValue(name, value); }
    }

    /// <summary>
    /// Le thème de couleurs de l'utilisateur, pour les pages d'information des écrans : chaque couleur est le paramètre du profil du
    /// même nom (une couleur HTML, « #C00000 » ou un nom), sa valeur par défaut sinon.
    /// </summary>
    public class ThemeCouleurs
    {
        readonly IParamsValues _Valeurs;

        internal ThemeCouleurs(IParamsValues Valeurs)
        {
            _Valeurs = Valeurs;
        }

        /// <summary>Alerte de premier niveau (urgent) : rouge.</summary>
        public Color ParamsCouleurAlert1Html { get { return Couleur("ParamsCouleurAlert1Html", Color.FromArgb(192, 0, 0)); } }
        /// <summary>Alerte de deuxième niveau : orange.</summary>
        public Color ParamsCouleurAlert2Html { get { return Couleur("ParamsCouleurAlert2Html", Color.FromArgb(230, 120, 0)); } }
        /// <summary>Alerte de troisième niveau (information) : bleu.</summary>
        public Color ParamsCouleurAlert3Html { get { return Couleur("ParamsCouleurAlert3Html", Color.FromArgb(0, 70, 160)); } }
        /// <summary>Bordure des tableaux : gris.</summary>
        public Color ParamsCouleurBordureHtml { get { return Couleur("ParamsCouleurBordureHtml", Color.FromArgb(160, 160, 160)); } }
        /// <summary>Fond des titres : bleu acier.</summary>
        public Color ParamsCouleurFondTitreHtml { get { return Couleur("ParamsCouleurFondTitreHtml", Color.FromArgb(70, 110, 160)); } }
        /// <summary>Écriture des titres : blanc.</summary>
        public Color ParamsCouleurEcritureTitreHtml { get { return Couleur("ParamsCouleurEcritureTitreHtml", Color.White); } }

        Color Couleur(string Nom, Color Defaut)
        {
            string valeur;
            try
            {
                valeur = _Valeurs.GetString(Nom);
            }
            catch (Exception ex)
            {
                ULog.AppLog.Warning(ex, LoadPack.StringFormat("Couleur {0} illisible", Nom));
                return Defaut;
            }
            if (string.IsNullOrEmpty(valeur)) return Defaut;
            try
            {
                return ColorTranslator.FromHtml(valeur.Trim());
            }
            catch (Exception)
            {
                ULog.AppLog.Warning(LoadPack.StringFormat("Couleur « {0} » du paramètre {1} illisible", valeur, Nom));
                return Defaut;
            }
        }
    }
}
