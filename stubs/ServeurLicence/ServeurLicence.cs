// Stand-in for the vendor's licence server (IOLicence.IOLicence.Demander asks it for the licence of a base).
// It accords no licence: every request is answered 403 with the reason of the refusal.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>Serveur de licences de remplacement : il refuse toute licence.</summary>
    public class ServeurLicence : IDisposable
    {
        public const string Motif = "Licence refusée : ce serveur de licences de remplacement n'accorde aucune licence";

        readonly HttpListener _Ecoute = new HttpListener();
        readonly Thread _Thread;

        /// <param name="prefixe">Par exemple http://127.0.0.1:7457/licence/</param>
        public ServeurLicence(string prefixe)
        {
            _Ecoute.Prefixes.Add(prefixe);
            _Ecoute.Start();
            _Thread = new Thread(Servir) { IsBackground = true };
            _Thread.Start();
        }

        void Servir()
        {
            while (_Ecoute.IsListening)
            {
                HttpListenerContext contexte;
                try { contexte = _Ecoute.GetContext(); }
                catch (Exception) { return; }
                byte[] corps = Encoding.UTF8.GetBytes(Motif);
                contexte.Response.StatusCode = 403;
                contexte.Response.ContentType = "text/plain; charset=utf-8";
                contexte.Response.OutputStream.Write(corps, 0, corps.Length);
                contexte.Response.Close();
            }
        }

        public void Dispose()
        {
            _Ecoute.Close();
        }

        /// <summary>ServeurLicence [préfixe] : écoute jusqu'à Ctrl+C.</summary>
        public static void Main(string[] args)
        {
            string prefixe = args.Length > 0 ? args[0] : "http://127.0.0.1:7457/licence/";
            using (new ServeurLicence(prefixe))
            {
                Console.WriteLine("Serveur de licences de remplacement sur {0} : il refuse toute licence.", prefixe);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
