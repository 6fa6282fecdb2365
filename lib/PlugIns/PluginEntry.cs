using System;
using IOLicence;
using LoadResources;

namespace PlugIns
{
    /// <summary>Ce que fait l'instance d'une entrée quand on la lance.</summary>
    public interface IPluggable
    {
        void RunPlug(PluginEntry Options, object Param);
        event EventHandler EvPlugIn;
    }

    /// <summary>Une entrée d'un module : un nom, la classe qui la réalise et les droits qu'il faut pour la lancer.</summary>
    public abstract partial class PluginEntry
    {
        public readonly string Name;
        public readonly Type Type;
        public readonly CSTRights[] Rights;
        /// <summary>Le module de l'entrée (donné par le PluginManager).</summary>
        public Plugin Plugin { get; internal set; }

        protected PluginEntry(string name, Type type, CSTRights[] rights)
        {
            Name = name;
            Type = type;
            Rights = rights ?? new CSTRights[0];
        }

        /// <summary>Vérifie que l'utilisateur a les droits de l'entrée et que la licence contient ce que demande son module.</summary>
        public void Verifier(Rights droits, IOLicence.IOLicence licence)
        {
            if (droits == null || !droits.ContainsAll(Rights))
                throw new UnauthorizedAccessException(LoadPack.StringFormat("Droits insuffisants pour « {0} » (il faut : {1})", Name, string.Join(", ", Rights)));
            string refus = Plugin == null ? null : Plugin.RefusLicence(licence);
            if (refus != null)
                throw new UnauthorizedAccessException(LoadPack.StringFormat("« {0} » refusé : {1}", Name, refus));
        }

        /// <summary>Crée une instance de la classe de l'entrée et la lance avec Param.</summary>
        protected void RunPlug(object Param)
        {
            IPluggable instance = Activator.CreateInstance(Type) as IPluggable;
            if (instance == null)
                throw new InvalidOperationException(LoadPack.StringFormat("{0} ne peut pas être lancé : ce n'est pas un IPluggable", Type.FullName));
            instance.RunPlug(this, Param);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>Une tâche planifiée : sa classe dérive de CronTache, ses arguments sont édités par ArgsControlTypeName.</summary>
    public class PluginCronTache : PluginEntry
    {
        /// <summary>Le contrôle qui édite les arguments ("Espace.Type, Assemblage").</summary>
        public readonly string ArgsControlTypeName;
        /// <summary>Où l'entrée se range dans le menu des tâches ("Import - Export/…").</summary>
        public readonly string MenuPath;

        public PluginCronTache(string name, Type type, string argsControlTypeName, params CSTRights[] rights)
            : this(name, type, argsControlTypeName, "", rights) { }

        public PluginCronTache(string name, Type type, string argsControlTypeName, string menuPath, params CSTRights[] rights)
            : base(name, type, rights)
        {
            ArgsControlTypeName = argsControlTypeName;
            MenuPath = menuPath;
        }
    }

    /// <summary>Un traitement de mise à jour : sa classe est un IPluggable, lancé avec le contexte du serveur.</summary>
    public class PluginMAJTraitment : PluginEntry
    {
        public PluginMAJTraitment(string name, Type type, params CSTRights[] rights)
            : base(name, type, rights) { }

        /// <summary>Lance le traitement après avoir vérifié les droits et la licence.</summary>
        public void Launch(object Context, Rights droits, IOLicence.IOLicence licence)
        {
            Verifier(droits, licence);
            RunPlug(Context);
        }
    }
}
