using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using FluentFTP;
using FluentFTP.Proxy.SyncProxy;
using LoadResources;
using TemplateObjet;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Client FTP des échanges de fichiers des tâches (fichiers déposés par un prestataire, envois) : l'adresse URL donne l'hôte, le
    /// port (21 par défaut), l'utilisateur, le mot de passe et le dossier (Path) où il travaille. Passe par le serveur mandataire donné
    /// au constructeur quand il a un hôte (SOCKS5 si son scheme est « socks5 », sinon HTTP CONNECT). Les transferts sont en binaire,
    /// en mode passif. Le travail est fait par FluentFTP.
    /// </summary>
    public class FtpClient
    {
        readonly VNWURL _Proxy;
        FluentFTP.FtpClient _Client;

        public FtpClient(VNWURL Proxy)
        {
            _Proxy = Proxy ?? new VNWURL();
        }

        /// <summary>Le serveur et le dossier de travail.</summary>
        public VNWURL URL { get; set; } = new VNWURL();

        /// <summary>Le dossier de travail sur le serveur ("/" si l'adresse n'en donne pas).</summary>
        string Dossier
        {
            get { return "/" + (URL.Path ?? "").Trim('/'); }
        }

        string Chemin(string Nom)
        {
            string d = Dossier;
            return (d.EndsWith("/") ? d : d + "/") + Nom;
        }

        /// <summary>Se connecte au serveur et s'identifie (anonyme sans utilisateur).</summary>
        public void Login(ProgressTraitment Source)
        {
            if (URL == null || string.IsNullOrEmpty(URL.Host))
                throw new InvalidOperationException(LoadPack.Translate("Le serveur FTP n'est pas donné"));
            Close();
            int Port = URL.Port > 0 ? URL.Port : 21;
            NetworkCredential Identite = new NetworkCredential(string.IsNullOrEmpty(URL.User) ? "anonymous" : URL.User, URL.Password ?? "");
            if (_Proxy != null && !string.IsNullOrEmpty(_Proxy.Host))
            {
                FtpProxyProfile Profil = new FtpProxyProfile
                {
                    ProxyHost = _Proxy.Host,
                    ProxyPort = _Proxy.Port > 0 ? _Proxy.Port : 1080,
                    ProxyCredentials = string.IsNullOrEmpty(_Proxy.User) ? null : new NetworkCredential(_Proxy.User, _Proxy.Password ?? ""),
                    FtpHost = URL.Host,
                    FtpPort = Port,
                    FtpCredentials = Identite,
                };
                _Client = string.Equals(_Proxy.Scheme, "socks5", StringComparison.OrdinalIgnoreCase)
                    ? (FluentFTP.FtpClient)new FtpClientSocks5Proxy(Profil)
                    : new FtpClientHttp11Proxy(Profil);
            }
            else
                _Client = new FluentFTP.FtpClient(URL.Host, Identite, Port);
            _Client.Config.DataConnectionType = FtpDataConnectionType.AutoPassive;
            _Client.Config.ConnectTimeout = 30000;
            _Client.Config.ReadTimeout = 60000;
            if (Source != null) Source.CancelCheck();
            _Client.Connect();
        }

        FluentFTP.FtpClient Client
        {
            get
            {
                if (_Client == null || !_Client.IsConnected)
                    throw new InvalidOperationException(LoadPack.Translate("Le client FTP n'est pas connecté (Login)"));
                return _Client;
            }
        }

        /// <summary>Les noms des fichiers du dossier de travail (sans les sous-dossiers).</summary>
        public List<string> GetFileList(ProgressTraitment Source)
        {
            List<string> Noms = new List<string>();
            foreach (FtpListItem Element in Client.GetListing(Dossier))
            {
                if (Source != null) Source.CancelCheck();
                if (Element.Type == FtpObjectType.File) Noms.Add(Element.Name);
            }
            return Noms;
        }

        /// <summary>Télécharge le fichier Nom du dossier de travail dans le fichier local.</summary>
        public void Download(ProgressTraitment Source, string Nom, string FichierLocal)
        {
            if (Source != null) Source.CancelCheck();
            string Dossier = Path.GetDirectoryName(Path.GetFullPath(FichierLocal));
            if (!string.IsNullOrEmpty(Dossier)) Directory.CreateDirectory(Dossier);
            FtpStatus Etat = Client.DownloadFile(FichierLocal, Chemin(Nom), FtpLocalExists.Overwrite);
            if (Etat != FtpStatus.Success)
                throw new IOException(LoadPack.StringFormat("Le fichier {0} n'a pas pu être téléchargé de {1}", Nom, URL.ToSecureString()));
        }

        /// <summary>Envoie le fichier local sous le nom Nom dans le dossier de travail (créé s'il manque ; un fichier de ce nom est remplacé).</summary>
        public void Upload(ProgressTraitment Source, string FichierLocal, string Nom)
        {
            if (Source != null) Source.CancelCheck();
            FtpStatus Etat = Client.UploadFile(FichierLocal, Chemin(Nom), FtpRemoteExists.Overwrite, true);
            if (Etat != FtpStatus.Success)
                throw new IOException(LoadPack.StringFormat("Le fichier {0} n'a pas pu être envoyé vers {1}", Nom, URL.ToSecureString()));
        }

        /// <summary>Se déconnecte (sans erreur si la connexion est déjà fermée).</summary>
        public void Close()
        {
            if (_Client == null) return;
            try
            {
                if (_Client.IsConnected) _Client.Disconnect();
            }
            catch (Exception)
            {
                // la connexion est déjà rompue : il n'y a plus rien à fermer
            }
            _Client.Dispose();
            _Client = null;
        }
    }
}
