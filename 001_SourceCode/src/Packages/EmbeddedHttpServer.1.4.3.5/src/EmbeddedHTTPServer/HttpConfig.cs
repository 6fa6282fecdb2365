using System.Collections.Generic;
using System.IO;
using System.Linq;
using EmbeddedHttpServer;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System;
using System.Security.Cryptography.X509Certificates;

namespace EmbeddedHttpServer
{
    /// <summary>
    /// quel est le comportement au niveau de l'activation des données dans le serveur
    /// </summary>
    public class HttpConfig
    {
        /// <summary>
        /// Both caches are derived from _BindAddressesStr and are reset together by the
        /// BindAddressesList setter, so they always describe the same string.
        /// </summary>
        private ListenAddressDirective[] _BindAddresses;
        private int[] _BindedPort;

        private string _TmpPathDir;

        private string _BindAddressesStr = "http://localhost https://localhost";

        public int DefaultServicePort = 80;


        /// <summary>
        /// retourne les addresses à binder
        /// </summary>
        [XmlIgnore]
        public ListenAddressDirective[] BindAddresses
        {
            get
            {
                // Resolved on first read and then kept until BindAddressesList is assigned.
                // Changing DefaultServicePort afterwards does not affect an array that is already
                // cached.
                var ret = _BindAddresses;
                if (ret == null)
                {
                    ret = ListenAddressDirective.ResolveBinds(this._BindAddressesStr,this.DefaultServicePort);
                    _BindAddresses = ret;
                }
                return ret;
            }
        }

        /// <summary>
        /// retourne les listes des ports utilisés
        /// </summary>
        [XmlIgnore]
        public int[] UsedPorts
        {
            get
            {
                var ret = _BindedPort;
                if (ret == null)
                {
                    // The HashSet drops duplicates, so two bindings on port 80 give a single
                    // entry. The array follows HashSet enumeration order, not binding order.
                    HashSet<int> un = new HashSet<int>();
                    foreach (var ba in this.BindAddresses)
                    {
                        un.Add(ba.Port);
                    }
                    ret = new int[un.Count];
                    un.CopyTo(ret);
                    _BindedPort = ret;
                }
                return ret;
            }
        }

        /// <summary>
        /// chemin du répertoire temporaire (si la propriété vaut null, utilise le répertoire temporaire du système)
        /// </summary>
        public string TmpDirPath
        {
            get
            {
                return _TmpPathDir;
            }
            set
            {
                _TmpPathDir = value;
            }
        }

        /// <summary>
        /// retourne la liste des IP où choisir d'écouter les connexions entrantes
        /// </summary>
        public string BindAddressesList
        {
            get
            {
                return _BindAddressesStr;
            }
            set
            {
                _BindAddressesStr = value;
                // Clearing both caches makes the next read of BindAddresses and UsedPorts parse
                // the new string again.
                _BindAddresses = null;
                _BindedPort = null;
            }
        }

        /// <summary>
        /// si activé, seul le SSL est accepté
        /// </summary>
        public bool SSLOnly = true;


        /// <summary>
        /// retourne le chemin du repertoire temporaire
        /// </summary>
        /// <returns></returns>
        public string GetTmpPathDir()
        {
            string path = _TmpPathDir;
            // An empty string counts as unset, just like null.
            if (path == null || path == "")
            {
                return Path.GetTempPath();
            }
            else
            {
                return path;
            }
        }

        string _SSLServerCertificateFilename = "";
        string _SSLServerPassword = "";

        //alloue une quantité maximale d'octets pour recevoir la requete
        public int MaxRequestLength = 10000;

        //timeout en ms pour les connexions persistentes
        public int KeepAlivedTimeout = 20000;

        //nombre maximum de requêtes simultanées
        public int MaxConcurrentRequests = 300;

        /// <summary>
        /// retour le certificat SSL à utiliser (ou null si le fichier de certificat intégré doit être utilsé)
        /// </summary>
        public string SSLServerCertificateFilename
        {
            get
            {
                string cert = _SSLServerCertificateFilename;
                // The getter rebuilds the "file?password" form so the value round-trips through
                // XML serialization into the setter. For example, file "a.pfx" with password "pw"
                // reads back as "a.pfx?pw".
                if (_SSLServerPassword != "" && _SSLServerPassword != null)
                {
                    cert += "?" + _SSLServerPassword;
                }
                return cert;
            }
            set
            {
                // Null or empty also drops the loaded certificate, not just the file name and
                // password.
                if (value == null || value == "")
                {
                    _SSLServerCertificate = null;
                    _SSLServerCertificateFilename = "";
                    _SSLServerPassword = "";
                }
                else
                {
                    if (value.Contains('?'))
                    {
                        // The split happens at the first '?', so the password may itself contain
                        // '?'. For example, "a.pfx?x?y" gives file "a.pfx" and password "x?y".
                        int i = value.IndexOf('?');
                        _SSLServerCertificateFilename = value.Substring(0, i);
                        _SSLServerPassword = value.Substring(i + 1);
                    }
                    else
                    {
                        _SSLServerCertificateFilename = value;
                        _SSLServerPassword = "";
                    }
                    // The certificate is loaded when the property is assigned, including during
                    // deserialization. A missing file or wrong password throws here, after the
                    // name and password fields have already been updated.
                    _SSLServerCertificate = new X509Certificate2(_SSLServerCertificateFilename, _SSLServerPassword);
                }
            }
        }

        /// <summary>
        /// retourne le certificat serveur (peut valoir NULL pour utiliser le certificat serveur intégré)
        /// </summary>
        [XmlIgnore]
        public X509Certificate2 SSLServerCertificate
        {
            get
            {
                // Assigning this property directly leaves SSLServerCertificateFilename unchanged.
                return _SSLServerCertificate;
            }
            set
            {
                _SSLServerCertificate = value;
            }
        }
        private X509Certificate2 _SSLServerCertificate;

    }
}
