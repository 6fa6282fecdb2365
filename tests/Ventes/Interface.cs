using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using logger;

namespace Ralrifen.Tests.Ventes
{
    /// <summary>Ce que les tests des écrans de vente font de l'interface : la faire tourner, lire un champ, appeler une méthode, trouver une fenêtre.</summary>
    static class Interface
    {
        /// <summary>Fait tourner l'interface jusqu'à la condition (15 s au plus par défaut).</summary>
        public static bool Pomper(Func<bool> fini, int secondes = 15)
        {
            DateTime limite = DateTime.Now.AddSeconds(secondes);
            do
            {
                // Handles pending window messages on the test thread; without this the forms never
                // change and the condition can never become true.
                Application.DoEvents();
                if (fini()) return true;
                System.Threading.Thread.Sleep(20);
            } while (DateTime.Now < limite);
            // A last check after the deadline, so a condition met during the final pause still
            // counts; without it a late success would report false.
            return fini();
        }

        public static T Champ<T>(object o, string nom)
        {
            // Walks up the base types because GetField does not return private fields declared in
            // a base class.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, nom);
        }

        public static object Appeler(object o, string nom, params object[] arguments)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name == nom && x.GetParameters().Length == arguments.Length);
                if (m != null) return m.Invoke(o, arguments);
            }
            throw new MissingMethodException(o.GetType().Name, nom);
        }

        /// <summary>La première fenêtre visible et active de ce type (une fenêtre qui lit ses données en fond reste désactivée jusqu'à la fin de sa lecture).</summary>
        public static T Fenetre<T>() where T : Form
        {
            T f = null;
            // If nothing matches within the default 15 s, Pomper returns false and this returns
            // null.
            Pomper(() => (f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && x.Enabled && !x.IsDisposed)) != null);
            return f;
        }
    }

    /// <summary>
    /// Les alentours de la caisse pour un test : culture fr-FR, appareils de remplacement et impressions dans des dossiers à lui,
    /// journal écrit aussi dans le texte du test, répondeur des fenêtres de dialogue ; Dispose ferme les fenêtres et remet tout.
    /// </summary>
    sealed class Poste : IDisposable
    {
        public readonly string Peripheriques, Impressions;
        public readonly Repondeur Repondeur;
        /// <summary>
        /// Captured at construction so Dispose puts back the values in place before the test.
        /// </summary>
        readonly CultureInfo _Culture = CultureInfo.CurrentCulture, _CultureDefaut = CultureInfo.DefaultThreadCurrentCulture;
        readonly TextWriter _Sortie = ULog.Sortie;
        readonly StringWriter _Journal = new StringWriter();
        readonly piu_ChangePrices.ParamVente.OptionsVente _Options = piu_ChangePrices.ParamVente.OptionVente;

        /// <param name="prefixe">le début des noms des dossiers temporaires</param>
        public Poste(string prefixe)
        {
            Peripheriques = Path.Combine(Path.GetTempPath(), prefixe + "-peripheriques-" + Guid.NewGuid().ToString("N"));
            Impressions = Path.Combine(Path.GetTempPath(), prefixe + "-impressions-" + Guid.NewGuid().ToString("N"));
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
            Environment.SetEnvironmentVariable(ImpressionDirect.ParamIDirect.Reglage, Peripheriques);
            Environment.SetEnvironmentVariable("RALRIFEN_IMPRESSIONS", Impressions);
            // Synchronized so that lines written from other threads do not interleave in either
            // writer.
            ULog.Sortie = TextWriter.Synchronized(new Double(_Sortie, _Journal));
            Repondeur = new Repondeur();
        }

        public string Journal { get { lock (_Journal) return _Journal.ToString(); } }

        public void Dispose()
        {
            Repondeur.Dispose();
            // The list is copied first because disposing a form removes it from OpenForms while it
            // is being enumerated.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (!f.IsDisposed) f.Dispose();
            ULog.Sortie = _Sortie;
            piu_ChangePrices.ParamVente.OptionVente = _Options;
            Environment.SetEnvironmentVariable(ImpressionDirect.ParamIDirect.Reglage, null);
            Environment.SetEnvironmentVariable("RALRIFEN_IMPRESSIONS", null);
            CultureInfo.CurrentCulture = _Culture;
            CultureInfo.DefaultThreadCurrentCulture = _CultureDefaut;
            // A folder exists only if something was written there.
            foreach (string d in new[] { Peripheriques, Impressions })
                if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        /// <summary>Le journal écrit à la fois à sa place et dans le texte du test.</summary>
        sealed class Double : TextWriter
        {
            readonly TextWriter _A, _B;
            public Double(TextWriter A, TextWriter B) { _A = A; _B = B; }
            public override System.Text.Encoding Encoding { get { return System.Text.Encoding.UTF8; } }
            /// <summary>
            /// TextWriter's other overloads end up here; string and WriteLine are overridden so
            /// text reaches both writers without going character by character.
            /// </summary>
            public override void Write(char value) { _A.Write(value); _B.Write(value); }
            public override void Write(string value) { _A.Write(value); _B.Write(value); }
            public override void WriteLine(string value) { _A.WriteLine(value); _B.WriteLine(value); }
            public override void Flush() { _A.Flush(); _B.Flush(); }
        }
    }
}
