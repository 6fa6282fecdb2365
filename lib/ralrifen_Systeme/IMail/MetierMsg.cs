using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using System.Text;
using LoadResources;
using logger;
using RepGestionBase;
using TemplateObjet;

namespace ralrifen_Systeme.IMail
{
    /// <summary>
    /// Un message du système : un sujet et un corps (HTML, une ligne par AppendLine) que SystemSend envoie par courriel aux profils
    /// abonnés à ce type d'information. Les abonnements sont dans la table abonnement_infosyst (no_profil, typeinfosyst), l'adresse
    /// de chaque profil dans profil.mail, l'adresse d'expédition dans le paramètre de la base « mailsysteme » (params_base) ; le nom
    /// affiché de l'expéditeur est le produit donné au message. Le serveur de courrier (SMTP) est le réglage RALRIFEN_SMTP du
    /// démarrage (« hôte:port », par défaut 127.0.0.1:25).
    /// </summary>
    public partial class MetierMsg
    {
        readonly string _Produit;
        readonly string _Sujet;
        readonly StringBuilder _Corps = new StringBuilder();

        /// <param name="Produit">Le nom de l'expéditeur (le produit, le site…).</param>
        /// <param name="Sujet">Le sujet du message.</param>
        public MetierMsg(string Produit, string Sujet)
        {
            _Produit = Produit ?? "";
            _Sujet = Sujet ?? "";
        }

        /// <summary>Ajoute une ligne au corps du message (texte ou HTML).</summary>
        public void AppendLine(string Ligne)
        {
            _Corps.Append(Ligne).Append("<br />\r\n");
        }

        /// <summary>
        /// Envoie le message aux profils abonnés au type d'information (sans abonné, rien n'est envoyé). Une adresse de profil
        /// illisible est écrite au journal et laissée de côté ; une erreur du serveur de courrier remonte à l'appelant.
        /// </summary>
        public void SystemSend(ContexteMetier ctx, TypeInfoSyst TypeInfoSyst)
        {
            string[] Profils = GetProfilsForSystemAlert(ctx, TypeInfoSyst, null);
            if (Profils.Length == 0)
            {
                ctx.Logs.Info(LoadPack.StringFormat("Message « {0} » non envoyé : aucun profil n'est abonné à la liste « {1} »", _Sujet, EnumDescription.ReturnDescription(TypeInfoSyst)));
                return;
            }
            Envoyer(ctx, AdressesProfils(ctx, Profils), TypeInfoSyst.ToString());
        }
    }
}
