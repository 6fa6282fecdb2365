using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using logger;
using Parametre;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Ralrifen
{
    /// <summary>
    /// ralrifen open &lt;Espace.Fenetre&gt; --profil N [--magasin N] [--caisse N] [nom=valeur …] : ouvre un écran.
    /// Les modules sont chargés et leurs paramètres appliqués comme pour « ralrifen daemon » ; la session des écrans (SGBDM, Parametre)
    /// est ouverte pour le profil donné, dans le magasin et à la caisse donnés (par défaut ceux du profil ; donnés, ils deviennent ceux
    /// du profil) ; ses droits sont ceux de ses groupes de droits dans la base. La fenêtre est créée par le nom de son type, cherché
    /// dans les assemblages à côté du programme ; nom=valeur donne les arguments de son constructeur (un argument par son nom, ou un
    /// champ ou une propriété de l'objet passé en argument). Le programme s'arrête quand la fenêtre est fermée.
    /// </summary>
    public static partial class Hote
    {
        /// <summary>ralrifen open : prépare la session et la fenêtre, puis la fait tourner jusqu'à sa fermeture.</summary>
        public static int Open(SqlConnectionsPool pool, ProgressTraitment traitment, IList<string> arguments)
        {
            Form fenetre;
            try
            {
                Application.EnableVisualStyles();
                fenetre = PreparerEcran(pool, traitment, arguments);
            }
            catch (ArgumentException ex)
            {
                traitment.Logs.Error(ex.Message);
                traitment.Logs.Error(LoadPack.Translate("Usage : ralrifen open <Espace.Fenetre> --profil N [--magasin N] [--caisse N] [nom=valeur …]"));
                return 2;
            }
            catch (UnauthorizedAccessException ex)
            {
                traitment.Logs.Error(ex.Message);
                return 3;
            }
            Application.ThreadException += (s, e) => MontrerErreur(e.Exception);
            traitment.Logs.Info(LoadPack.StringFormat("Écran {0} ouvert", fenetre.GetType().FullName));
            Application.Run(fenetre);
            traitment.Logs.Info(LoadPack.StringFormat("Écran {0} fermé", fenetre.GetType().FullName));
            return 0;
        }

        /// <summary>
        /// Charge les modules, ouvre la session des écrans pour le profil, le magasin et la caisse des options, et crée la fenêtre
        /// (sans la montrer). ArgumentException : options ou fenêtre incorrectes.
        /// </summary>
        public static Form PreparerEcran(SqlConnectionsPool pool, ProgressTraitment traitment, IList<string> arguments)
        {
            string nomType = null;
            long? profil = null, magasin = null, caisse = null;
            List<string> affectations = new List<string>();
            for (int i = 0; i < arguments.Count; i++)
            {
                string a = arguments[i];
                if (a == "--profil" || a == "--magasin" || a == "--caisse")
                {
                    long valeur;
                    if (i + 1 >= arguments.Count || !long.TryParse(arguments[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out valeur))
                        throw new ArgumentException(LoadPack.StringFormat("{0} attend un numéro", a));
                    i++;
                    if (a == "--profil") profil = valeur;
                    else if (a == "--magasin") magasin = valeur;
                    else caisse = valeur;
                }
                else if (a.StartsWith("--")) throw new ArgumentException(LoadPack.StringFormat("Option inconnue : {0}", a));
                else if (nomType == null) nomType = a;
                else affectations.Add(a);
            }
            if (nomType == null) throw new ArgumentException(LoadPack.Translate("Quelle fenêtre ouvrir ?"));
            if (profil == null) throw new ArgumentException(LoadPack.Translate("Le profil de l'utilisateur (--profil) est obligatoire"));

            ReplicationDaemon daemon = DemarrerServeur(pool, traitment);
            string nom = ProfilDuPoste(pool, traitment, profil.Value, ref magasin, ref caisse);
            ParamsValues valeurs = new ParamsValues(daemon.ParamsSet, () => pool.GetConnection(traitment), pool.Delock,
                profil.Value.ToString(CultureInfo.InvariantCulture), magasin == null ? "" : magasin.Value.ToString(CultureInfo.InvariantCulture), nom);
            daemon.Plugins.ApplyParams(valeurs, traitment.Logs);
            SGBDM.Connecter(pool, valeurs, caisse == null ? 0 : (int)caisse.Value, daemon.Licence);
            CurrentUser.Params = new ParamsUtilisateur(valeurs, daemon.Licence);

            Type type = TrouverFenetre(nomType);
            Form fenetre = typeof(Form).IsAssignableFrom(type) ? CreerFenetre(type, affectations) : FenetreHote(type, affectations, magasin);
            WindowsManager.Manager.MainWindow = fenetre;
            return fenetre;
        }

        /// <summary>
        /// Le profil du poste : il doit exister et ne pas être supprimé ; le magasin et la caisse non donnés sont les siens, ceux qui sont
        /// donnés (le magasin doit exister) deviennent les siens. Rend son nom.
        /// </summary>
        static string ProfilDuPoste(SqlConnectionsPool pool, ProgressTraitment traitment, long profil, ref long? magasin, ref long? caisse)
        {
            string nom = null;
            long? sonMagasin = null, saCaisse = null;
            SQLDirectReader.QuickSql(traitment, pool, string.Format(CultureInfo.InvariantCulture,
                "SELECT nom, no_magasin, caisse FROM profil WHERE no_profil = {0} AND quarantaine = 0", profil), lecteur =>
            {
                if (!lecteur.Read()) return;
                nom = lecteur.IsDBNull(0) ? "" : lecteur.GetString(0);
                if (!lecteur.IsDBNull(1)) sonMagasin = Convert.ToInt64(lecteur.GetValue(1), CultureInfo.InvariantCulture);
                if (!lecteur.IsDBNull(2)) saCaisse = Convert.ToInt64(lecteur.GetValue(2), CultureInfo.InvariantCulture);
            });
            if (nom == null) throw new ArgumentException(LoadPack.StringFormat("Le profil {0} n'existe pas ou a été supprimé", profil));
            if (magasin != null && SQLDirectReader.Scalar(traitment, pool, string.Format(CultureInfo.InvariantCulture,
                "SELECT no_magasin FROM magasin WHERE no_magasin = {0} AND quarantaine = 0", magasin.Value)) == null)
                throw new ArgumentException(LoadPack.StringFormat("Le magasin {0} n'existe pas ou a été supprimé", magasin.Value));
            if (caisse != null && (caisse.Value < 0 || caisse.Value > short.MaxValue))
                throw new ArgumentException(LoadPack.StringFormat("Numéro de caisse incorrect : {0}", caisse.Value));

            if ((magasin != null && magasin != sonMagasin) || (caisse != null && caisse != saCaisse))
            {
                string magasinSql = (magasin ?? sonMagasin) == null ? "NULL" : (magasin ?? sonMagasin).Value.ToString(CultureInfo.InvariantCulture);
                string caisseSql = (caisse ?? saCaisse) == null ? "NULL" : (caisse ?? saCaisse).Value.ToString(CultureInfo.InvariantCulture);
                SQLDirectReader.QuickSql(traitment, pool, string.Format(CultureInfo.InvariantCulture,
                    "UPDATE profil SET no_magasin = {0}, caisse = {1} WHERE no_profil = {2}", magasinSql, caisseSql, profil));
                traitment.Logs.Info(LoadPack.StringFormat("Le profil {0} travaille désormais au magasin {1}, caisse {2}", profil, magasinSql, caisseSql));
            }
            magasin = magasin ?? sonMagasin;
            caisse = caisse ?? saCaisse;
            return nom;
        }

        /// <summary>Le type de fenêtre de ce nom (« Espace.Type » ou « Espace.Type, Assemblage »), dans les assemblages chargés.</summary>
        static Type TrouverFenetre(string nomType)
        {
            Type type = Type.GetType(nomType, false);
            if (type == null)
                foreach (Assembly assemblage in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { type = assemblage.GetType(nomType, false); }
                    catch (Exception) { type = null; }
                    if (type != null) break;
                }
            if (type == null)
                throw new ArgumentException(LoadPack.StringFormat("Aucune fenêtre « {0} » dans les assemblages à côté du programme", nomType));
            if ((!typeof(Form).IsAssignableFrom(type) && !EstHebergeable(type)) || type.IsAbstract)
                throw new ArgumentException(LoadPack.StringFormat("« {0} » n'est pas une fenêtre", nomType));
            return type;
        }

        /// <summary>
        /// Crée la fenêtre par son constructeur public qui prend tous les nom=valeur donnés : le premier, du moins de paramètres au
        /// plus, qui les prend tous et dont chaque paramètre est donné. Chaque paramètre est pris de nom=valeur (son nom), sinon de
        /// sa valeur par défaut, sinon c'est un objet créé vide dont les champs et propriétés sont pris de nom=valeur. Sans nom=valeur,
        /// c'est le constructeur qui a le moins de paramètres.
        /// </summary>
        static Form CreerFenetre(Type type, IList<string> affectations)
        {
            Dictionary<string, string> valeurs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string a in affectations)
            {
                int egal = a.IndexOf('=');
                if (egal <= 0) throw new ArgumentException(LoadPack.StringFormat("Argument « {0} » : il faut nom=valeur", a));
                valeurs[a.Substring(0, egal)] = a.Substring(egal + 1);
            }
            ConstructorInfo[] ctors = type.GetConstructors().OrderBy(c => c.GetParameters().Length).ToArray();
            if (ctors.Length == 0) throw new ArgumentException(LoadPack.StringFormat("La fenêtre {0} n'a pas de constructeur public", type.FullName));
            ArgumentException premiereErreur = null;
            foreach (ConstructorInfo ctor in ctors)
            {
                object[] arguments;
                try
                {
                    arguments = Arguments(type, ctor, valeurs);
                }
                catch (ArgumentException ex)
                {
                    if (premiereErreur == null) premiereErreur = ex;
                    continue;
                }
                try
                {
                    return (Form)ctor.Invoke(arguments);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
            throw premiereErreur;
        }

        /// <summary>Les arguments du constructeur, pris de nom=valeur ; ArgumentException si l'un manque ou si un nom=valeur n'est pas pris.</summary>
        static object[] Arguments(Type type, ConstructorInfo ctor, Dictionary<string, string> valeurs)
        {
            List<object> arguments = new List<object>();
            HashSet<string> utilises = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ParameterInfo p in ctor.GetParameters())
            {
                string texte;
                if (valeurs.TryGetValue(p.Name, out texte))
                {
                    arguments.Add(Convertir(p.ParameterType, texte));
                    utilises.Add(p.Name);
                }
                else if (p.HasDefaultValue) arguments.Add(p.DefaultValue);
                else if (!p.ParameterType.IsAbstract && p.ParameterType.GetConstructor(Type.EmptyTypes) != null)
                {
                    object objet = Activator.CreateInstance(p.ParameterType);
                    foreach (KeyValuePair<string, string> kv in valeurs)
                    {
                        if (utilises.Contains(kv.Key)) continue;
                        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
                        if (p.ParameterType.GetField(kv.Key, flags) == null && p.ParameterType.GetProperty(kv.Key, flags) == null) continue;
                        Affecter(objet, kv.Key, kv.Value);
                        utilises.Add(kv.Key);
                    }
                    arguments.Add(objet);
                }
                else
                    throw new ArgumentException(LoadPack.StringFormat("Le paramètre « {0} » de la fenêtre {1} doit être donné ({0}=valeur)", p.Name, type.FullName));
            }
            foreach (string nom in valeurs.Keys)
                if (!utilises.Contains(nom))
                    throw new ArgumentException(LoadPack.StringFormat("La fenêtre {0} ne prend pas d'argument « {1} »", type.FullName, nom));
            return arguments.ToArray();
        }

        static object Convertir(Type type, string texte)
        {
            Type sousJacent = Nullable.GetUnderlyingType(type);
            if (sousJacent != null) return texte == "" ? null : Convertir(sousJacent, texte);
            if (type == typeof(string) || type == typeof(object)) return texte;
            if (type.IsEnum) return Enum.Parse(type, texte, true);
            if (type == typeof(DateTime)) return DateTime.Parse(texte, CultureInfo.InvariantCulture);
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(texte, type, CultureInfo.InvariantCulture);
            throw new ArgumentException(LoadPack.StringFormat("Un argument de type {0} ne se donne pas en texte", type.Name));
        }

        /// <summary>Une erreur de l'interface que rien n'a prise en charge : écrite au journal et montrée.</summary>
        static void MontrerErreur(Exception ex)
        {
            ULog.AppLog.Error(ex);
            UEG_Exception codee = ex as UEG_Exception;
            MessageBox.Show(codee != null ? codee.UError.Message : ex.Message, codee != null ? codee.UError.Titre : LoadPack.Translate("Erreur"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
