// Settings of the till's device stand-ins (ImpressionDirect): RALRIFEN_PERIPHERIQUES gives the folder; each device writes in its own
// sub-folder (ticket, cheque, bande, facturette, eltron, tiroir, afficheur). RALRIFEN_TICKET_VIRTUEL=1 makes the receipt printer
// "virtual": a customer who asked for it gets the ticket by e-mail (written to <folder>/ticket-mail) instead of on paper.
using System;
using System.IO;
using Port;

namespace ImpressionDirect
{
    /// <summary>Paramétrage de l'impression directe de la caisse : ses périphériques.</summary>
    public static class ParamIDirect
    {
        /// <summary>Nom du réglage du dossier des périphériques</summary>
        public const string Reglage = "RALRIFEN_PERIPHERIQUES";

        /// <summary>Type de liaison de l'afficheur client</summary>
        public enum TypeDePortAfficheur
        {
            Aucun = 0,
            /// <summary>Affichage écrit dans un fichier (le remplaçant du port série)</summary>
            Fichier = 1
        }

        /// <summary>Dossier des périphériques, ou null sans réglage (aucun périphérique paramétré).</summary>
        public static string Dossier
        {
            get
            {
                string d = Environment.GetEnvironmentVariable(Reglage);
                return string.IsNullOrEmpty(d) ? null : d;
            }
        }

        internal static string SousDossier(string Nom)
        {
            string d = Dossier;
            return d == null ? null : Path.Combine(d, Nom);
        }

        /// <summary>Les périphériques de la caisse.</summary>
        public static class OptionIDirect
        {
            public static readonly PortTicket PortTicket = new PortTicket();
            public static readonly PortCheque PortCheque = new PortCheque();
            public static readonly PortBande PortBand = new PortBande();
            public static readonly PortFacturette PortFacturette = new PortFacturette();
            public static readonly PortEltronCarte PortEltronCarte = new PortEltronCarte();
            public static readonly PortTiroir PortTiroir = new PortTiroir();
            public static readonly PortAfficheur PortAfficheur = new PortAfficheur();

            /// <summary>Une imprimante de cartes (Eltron) est branchée</summary>
            public static bool EltronCarte { get { return PortEltronCarte.IsParametrage; } }

            /// <summary>Imprimer un ticket pour les cartes prépayées vendues</summary>
            public static bool EditeTicketCP_Carte { get { return PortTicket.IsParametrage; } }
        }
    }
}

namespace Port
{
    /// <summary>Un périphérique de la caisse : il écrit ce qu'on lui envoie dans son dossier.</summary>
    public abstract class PortPeripherique
    {
        private readonly string _Nom;

        protected PortPeripherique(string Nom)
        {
            _Nom = Nom;
        }

        /// <summary>Dossier du périphérique, ou null s'il n'est pas paramétré.</summary>
        public string Dossier { get { return ImpressionDirect.ParamIDirect.SousDossier(_Nom); } }

        /// <summary>Le périphérique est paramétré (réglage des périphériques donné)</summary>
        public virtual bool IsParametrage { get { return Dossier != null; } }

        /// <summary>Écrit un document dans le dossier du périphérique (fichier NNNNNN-nom.txt) ; rend son chemin, ou null sans paramétrage.</summary>
        protected string Ecrire(string Nom, string Texte)
        {
            return EcrireDans(Dossier, Nom, Texte);
        }

        internal static string EcrireDans(string Dossier, string Nom, string Texte)
        {
            if (Dossier == null) return null;
            lock (typeof(PortPeripherique))
            {
                Directory.CreateDirectory(Dossier);
                int n = Directory.GetFiles(Dossier, "*.txt").Length + 1;
                string chemin;
                do
                {
                    chemin = Path.Combine(Dossier, string.Format("{0:000000}-{1}.txt", n++, Nom));
                } while (File.Exists(chemin));
                File.WriteAllText(chemin, Texte, System.Text.Encoding.UTF8);
                return chemin;
            }
        }
    }

    /// <summary>Afficheur client : le type de liaison (fichier quand les périphériques sont paramétrés).</summary>
    public class PortAfficheur : PortPeripherique
    {
        public PortAfficheur() : base("afficheur") { }

        public ImpressionDirect.ParamIDirect.TypeDePortAfficheur TypeDePort
        {
            get { return IsParametrage ? ImpressionDirect.ParamIDirect.TypeDePortAfficheur.Fichier : ImpressionDirect.ParamIDirect.TypeDePortAfficheur.Aucun; }
        }
    }
}
