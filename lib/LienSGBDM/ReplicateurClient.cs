using System;
using System.Collections.Generic;
using IOLicence;
using LoadResources;
using logger;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace LienSGBDM
{
    /// <summary>
    /// La session du poste auprès de la base (SGBDM.Replicateur) : l'utilisateur et son profil, les droits de ce profil lus dans la
    /// base, le jeton du poste (le magasin et la caisse où il travaille), le service (le numéro de nœud des enregistrements qu'il
    /// crée), la licence et les paramètres de l'utilisateur.
    /// </summary>
    public class ReplicateurClient
    {
        /// <summary>L'utilisateur connecté.</summary>
        public class Utilisateur
        {
            /// <summary>Le numéro du profil ("" sans utilisateur).</summary>
            public readonly string No_Profil;
            /// <summary>Le nom du profil.</summary>
            public readonly string Nom;
            /// <summary>Comment il s'est identifié : par son profil, ou par le code de clé d'une caisse (le poste est alors cette caisse).</summary>
            public readonly TokenKind ProfilToken;

            public Utilisateur(string No_Profil, string Nom, TokenKind ProfilToken)
            {
                this.No_Profil = No_Profil ?? "";
                this.Nom = Nom ?? "";
                this.ProfilToken = ProfilToken;
            }
        }

        /// <summary>Le jeton du poste : le magasin et la caisse où il travaille.</summary>
        public class Jeton
        {
            /// <summary>Le numéro du magasin ("" sans magasin).</summary>
            public readonly string NoMagasin;
            /// <summary>Le code de la caisse (0 : le poste n'est pas une caisse).</summary>
            public readonly int CodeCaisse;

            public Jeton(string NoMagasin, int CodeCaisse)
            {
                this.NoMagasin = NoMagasin ?? "";
                this.CodeCaisse = CodeCaisse;
            }
        }

        /// <summary>Le service du poste : NUR, le numéro de nœud de ses enregistrements ; BaseNUR, celui de la base.</summary>
        public class Service
        {
            public readonly int NUR;
            public readonly int BaseNUR;

            public Service(int NUR, int BaseNUR)
            {
                this.NUR = NUR;
                this.BaseNUR = BaseNUR;
            }
        }

        public ReplicateurClient(Utilisateur CurrentUser, Jeton CurrentToken, Service CurrentService, Rights CurrentRights,
            global::IOLicence.IOLicence CurrentLicence, IParamsValues UserParams)
        {
            this.CurrentUser = CurrentUser;
            this.CurrentToken = CurrentToken;
            this.CurrentService = CurrentService;
            this.CurrentRights = CurrentRights ?? new Rights(false);
            this.CurrentLicence = CurrentLicence;
            this.UserParams = UserParams;
        }

        /// <summary>L'utilisateur connecté (null sans session).</summary>
        public Utilisateur CurrentUser { get; private set; }
        /// <summary>Le jeton du poste.</summary>
        public Jeton CurrentToken { get; private set; }
        /// <summary>Le service du poste.</summary>
        public Service CurrentService { get; private set; }
        /// <summary>Les droits de l'utilisateur (ceux de son profil, lus dans la base).</summary>
        public Rights CurrentRights { get; private set; }
        /// <summary>La licence de l'installation (null si elle n'a pas été accordée).</summary>
        public global::IOLicence.IOLicence CurrentLicence { get; private set; }
        /// <summary>Les paramètres de l'utilisateur (ceux de son profil dans son magasin).</summary>
        internal IParamsValues UserParams { get; private set; }

        /// <summary>
        /// Les droits d'un profil, lus dans la base : ceux de chaque groupe de droits auquel il appartient (groupe_profils_composition
        /// active, hors quarantaine ; groupe_profils.rights, une liste de droits séparés par des ; : le nom d'un CSTRights ou son
        /// numéro ; « * » marque un groupe de diffusion, qui n'en donne pas). Un profil inconnu ou supprimé n'a aucun droit.
        /// </summary>
        public static Rights LireDroits(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No_Profil)
        {
            long no;
            if (!long.TryParse(No_Profil, out no)) return new Rights(false);
            List<CSTRights> droits = new List<CSTRights>();
            SQLDirectReader.QuickSql(Traitment, Pool, string.Format(
                "SELECT g.rights FROM groupe_profils_composition c JOIN groupe_profils g ON g.no_groupe_profils = c.no_groupe_profils " +
                "JOIN profil p ON p.no_profil = c.no_profil " +
                "WHERE c.no_profil = {0} AND c.actif AND c.quarantaine = 0 AND p.quarantaine = 0 AND g.rights <> '*'", no),
                lecteur =>
                {
                    while (lecteur.Read())
                        if (!lecteur.IsDBNull(0))
                            foreach (string texte in lecteur.GetString(0).Split(';'))
                            {
                                string droit = texte.Trim();
                                if (droit == "") continue;
                                CSTRights valeur;
                                int numero;
                                if (int.TryParse(droit, out numero)) droits.Add((CSTRights)numero);
                                else if (Enum.TryParse(droit, true, out valeur)) droits.Add(valeur);
                                else Traitment.Logs.Warning(LoadPack.StringFormat("Droit « {0} » inconnu dans les groupes du profil {1}", droit, No_Profil));
                            }
                });
            return new Rights(droits.ToArray());
        }
    }
}
