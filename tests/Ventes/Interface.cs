using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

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
                Application.DoEvents();
                if (fini()) return true;
                System.Threading.Thread.Sleep(20);
            } while (DateTime.Now < limite);
            return fini();
        }

        public static T Champ<T>(object o, string nom)
        {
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
            Pomper(() => (f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && x.Enabled && !x.IsDisposed)) != null);
            return f;
        }
    }
}
