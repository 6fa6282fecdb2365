/*
 * Runs a stub program as a child process on a free loopback port with its own temporary folder,
 * and returns only once the port accepts connections. The tests read what the stub received from
 * that folder, waiting with Attendre. Dispose stops the process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ralrifen.Tests
{
    /// <summary>Un remplaçant de service extérieur (stubs/) lancé pour le test sur un port libre de 127.0.0.1, avec son dossier.</summary>
    public sealed class Remplacant : IDisposable
    {
        /// <summary>
        /// Set by the field initialiser before the constructor body runs, so it is ready for the
        /// argument format.
        /// </summary>
        public readonly int Port = PortLibre();
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "remplacant-" + Guid.NewGuid().ToString("N"));
        readonly Process _Process;

        /// <param name="programme">python3 ou mono</param>
        /// <param name="chemin">le fichier du remplaçant, depuis la racine du dépôt</param>
        /// <param name="arguments">ses arguments : {0} le dossier, {1} le port</param>
        public Remplacant(string programme, string chemin, string arguments)
        {
            Directory.CreateDirectory(Dossier);
            string fichier = Path.Combine(Racine(), chemin);
            if (!File.Exists(fichier) && fichier.EndsWith(".exe"))
                Executer("dotnet", "build \"" + Path.Combine(Racine(), Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(chemin))))) + "\"");
            _Process = Process.Start(new ProcessStartInfo(programme, "\"" + fichier + "\" " + string.Format(arguments, "\"" + Dossier + "\"", Port))
                { UseShellExecute = false, RedirectStandardError = true });
            // Up to 100 connection attempts 100 ms apart, about 10 s, before giving up with the
            // stub's stderr.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException(chemin + " ne répond pas : " + _Process.StandardError.ReadToEnd());
        }

        public string Adresse { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Ce que lire rend d'autre que null (ce qu'un remplaçant a reçu), 5 s au plus.</summary>
        public static string Attendre(Func<string> lire)
        {
            // 50 polls 100 ms apart, about 5 s; the first non-null result is returned.
            for (int i = 0; i < 50; i++)
            {
                string s = lire();
                if (s != null) return s;
                Thread.Sleep(100);
            }
            throw new TimeoutException("rien reçu");
        }

        public static int PortLibre()
        {
            // Port 0 lets the system pick a port, which is read back before the listener is
            // stopped.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string Racine()
        {
            // Walks up from the test binaries to the first folder holding stubs/Geocodage, and
            // treats it as the root for stub paths.
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "Geocodage"))) return d.FullName;
            throw new DirectoryNotFoundException("stubs/");
        }

        static void Executer(string programme, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(programme, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reading stdout to the end before WaitForExit keeps a full pipe from stalling the
                // child process.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        public void Dispose()
        {
            // Kills the stub only if it is still running, then waits for it to exit before
            // deleting its folder.
            if (!_Process.HasExited) _Process.Kill();
            _Process.WaitForExit();
            _Process.Dispose();
            Directory.Delete(Dossier, true);
        }
    }
}
