using System;
using System.Collections.Generic;
using System.Data.Common;

namespace logger
{
    /// <summary>Codes d'erreur génériques : le texte de l'erreur est dans ses arguments.</summary>
    public enum ErrorType
    {
        /// <summary>Erreur due à une donnée ou une action de l'utilisateur : elle lui est montrée telle quelle.</summary>
        UserBAD = 0x01000001,
        /// <summary>Erreur de programmation (donnée incompatible, cas non prévu) : pour le développeur.</summary>
        DEVMessage = 0x01000002,
    }

    /// <summary>Une erreur codée : son numéro et ses arguments.</summary>
    public partial class UEG_Error
    {
        /// <summary>Textes des codes connus ; les autres codes affichent leurs arguments.</summary>
        static readonly Dictionary<uint, string> Catalogue = new Dictionary<uint, string>
        {
            { 16777231, "La requête SQL a échoué : {0}" },
            { 16777251, "Impossible de se connecter au serveur SQL {0}" },
            { 16777252, "Aucune connexion SQL n'est disponible" },
            { 16777319, "Le paramétrage d'importation n'a pas de colonne pour : {0}" },
            { 16777320, "Le paramétrage d'importation demandé n'existe pas" },
            { 16777325, "Plusieurs déclinaisons correspondent aux valeurs du modèle" },
            { 16777326, "Aucun magasin n'est choisi pour l'importation" },
            { 16777331, "Le code de sous-famille du fichier est plus long que la colonne des codes" },
            { 16777334, "Commande {0} inconnue" },
            { 0x01000080, "Valeur incorrecte ou manquante dans le fichier : {0}" },
            { 0x01000081, "Une valeur du fichier est trop longue pour sa colonne" },
            { 33554570, "Le nom du serveur est vide" },
            { 33554595, "Erreur de communication réseau" },
            { (uint)eThrowErrNetworkLayer.DaemonMain_Exception11, "Traitement interrompu : {0}" },
            { (uint)eThrowErrNetworkLayer.TransfertFiles_Exception01, "Le contrôle des fichiers déjà transférés n'a pas pu être lu" },
        };

        public readonly uint IdErr;
        public readonly object[] Args;

        public UEG_Error(int idErr, params object[] args)
        {
            IdErr = unchecked((uint)idErr);
            Args = args ?? new object[0];
        }

        /// <summary>Code des erreurs de contrôle des objets métier (RepMetier.CMetier) : leur titre porte le texte « Classe : code … ».</summary>
        const uint ErreurObjetMetier = 16777379;

        /// <summary>
        /// Le titre de l'erreur : sa nature et son numéro ; pour une erreur de contrôle d'un objet métier (16777379), suivis de son
        /// texte (« … MetierJourneeVente : 7 … ») que les écrans reconnaissent.
        /// </summary>
        public string Titre
        {
            get
            {
                string nature = IdErr == (uint)ErrorType.UserBAD ? "Donnée incorrecte"
                    : IdErr == (uint)ErrorType.DEVMessage ? "Erreur de programmation" : "Erreur";
                string titre = LoadResources.LoadPack.StringFormat("{0} n°{1}", LoadResources.LoadPack.Translate(nature), IdErr);
                return IdErr == ErreurObjetMetier && Args.Length > 0 ? titre + " : " + Message : titre;
            }
        }

        /// <summary>Le numéro de l'erreur en hexadécimal, sur 9 chiffres : 16777379 → « 0x0010000A3 ».</summary>
        public string HexaNoErr
        {
            get { return "0x" + IdErr.ToString("X9"); }
        }

        /// <summary>La cause de l'erreur (son texte).</summary>
        public string Cause { get { return Message; } }

        /// <summary>Ce que l'utilisateur peut faire.</summary>
        public string Solution
        {
            get
            {
                return LoadResources.LoadPack.Translate(IdErr == (uint)ErrorType.UserBAD
                    ? "Corrigez la donnée indiquée puis recommencez"
                    : "Si l'erreur se répète, transmettez ce message à votre administrateur");
            }
        }

        public string Message
        {
            get
            {
                string format;
                // Un code générique donné avec son propre texte (sans {0} dans le catalogue) affiche ce texte.
                if (Catalogue.TryGetValue(IdErr, out format) && (Args.Length == 0 || format.Contains("{")))
                {
                    try { return string.Format(format, Args); }
                    catch (FormatException) { }
                }
                if (Args.Length == 0) return string.Format("Erreur n°{0}", IdErr);
                return string.Join(" ", Array.ConvertAll(Args, a => Convert.ToString(a)));
            }
        }
    }

    /// <summary>Exception portant une erreur codée (UEG_Error).</summary>
    public class UEG_Exception : Exception
    {
        public readonly UEG_Error UError;

        public UEG_Exception(int idErr, params object[] args)
            : base(new UEG_Error(idErr, args).Message)
        {
            UError = new UEG_Error(idErr, args);
        }

        /// <summary>Erreur de la couche réseau et des échanges de fichiers (texte du catalogue, arguments éventuels).</summary>
        public UEG_Exception(eThrowErrNetworkLayer idErr, params object[] args)
            : this((int)idErr, args)
        {
        }

        /// <summary>Enveloppe une exception quelconque (pour la journaliser comme une erreur codée) : son message, sans code (0).</summary>
        public UEG_Exception(Exception inner)
            : base(inner == null ? "" : inner.Message, inner)
        {
            UError = new UEG_Error(0, inner == null ? "" : inner.Message);
        }

        public UEG_Exception(Exception inner, int idErr, params object[] args)
            : base(new UEG_Error(idErr, args).Message, inner)
        {
            UError = new UEG_Error(idErr, args);
        }

        /// <summary>La première UEG_Exception de l'exception ou de ses causes qui porte ce code ; null si aucune.</summary>
        public static UEG_Exception SearchFirstMatchingException(Exception e, int idErr)
        {
            for (; e != null; e = e.InnerException)
            {
                UEG_Exception u = e as UEG_Exception;
                if (u != null && u.UError.IdErr == unchecked((uint)idErr)) return u;
            }
            return null;
        }

        /// <summary>Cherche une erreur de base de données dans l'exception ou ses causes.</summary>
        public static DbException ContainsDbError(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is DbException) return (DbException)e;
            return null;
        }
    }
}
