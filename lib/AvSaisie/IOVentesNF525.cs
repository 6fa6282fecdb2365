using System;
using System.Reflection;
using System.Windows.Forms;
using LoadResources;
using logger;

namespace AvSaisie.Lieur
{
    /// <summary>
    /// La base du contrôleur de vente (Ventes.OVentesNF525) : ses actions à extensions (une extension passe avant le code
    /// standard, peut le remplacer en mettant ExecuteAfterCode à faux, et inscrire des suites à ExecuteAfter), et l'ouverture
    /// d'un débit depuis une liste d'un autre module (LieurDebit), qui ne connaît pas la vente : elle trouve la classe de
    /// vente chargée, dérivée de celle-ci, et lui demande d'ouvrir le débit.
    /// </summary>
    public abstract class IOVentesNF525
    {
        /// <summary>Vrai : le code standard de l'action en cours s'exécute après son extension (une extension le met à faux pour le remplacer).</summary>
        public bool ExecuteAfterCode = true;

        /// <summary>Les suites de l'action en cours, appelées une fois quand elle est finie.</summary>
        public event EventHandler ExecuteAfter;

        /// <summary>Ouvre en consultation le débit (ligvte) No_LigVte au-dessus de la fenêtre Fenetre.</summary>
        public abstract void OuvrirDebit(Form Fenetre, long No_LigVte);

        /// <summary>
        /// Exécute une action à extension : Avant (l'extension ; peut être null), puis Code si ExecuteAfterCode est resté vrai,
        /// puis les suites inscrites à ExecuteAfter pendant l'action (elles sont ensuite oubliées).
        /// </summary>
        protected void Executer(Action Avant, Action Code)
        {
            ExecuteAfterCode = true;
            try
            {
                if (Avant != null) Avant();
                if (ExecuteAfterCode && Code != null) Code();
            }
            finally
            {
                ExecuteAfterCode = true;
                EventHandler suites = ExecuteAfter;
                ExecuteAfter = null;
                if (suites != null) suites(this, EventArgs.Empty);
            }
        }

        /// <summary>La classe de vente chargée (la première classe concrète dérivée de IOVentesNF525), ou null.</summary>
        public static Type TypeDeVente()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type t in types)
                    if (t != null && !t.IsAbstract && typeof(IOVentesNF525).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                        return t;
            }
            return null;
        }

        /// <summary>Ouvre le débit No_LigVte avec une nouvelle instance de la classe de vente chargée ; faux s'il n'y en a pas.</summary>
        public static bool Ouvrir(Form Fenetre, long No_LigVte)
        {
            Type t = TypeDeVente();
            if (t == null)
            {
                ULog.AppLog.Warning(LoadPack.Translate("Aucun module de vente n'est chargé : le débit {0} ne peut pas être ouvert"), No_LigVte);
                return false;
            }
            ((IOVentesNF525)Activator.CreateInstance(t)).OuvrirDebit(Fenetre, No_LigVte);
            return true;
        }
    }
}
