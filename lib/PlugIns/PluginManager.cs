/*
 * Keeps one registry of plugin assemblies, plugin instances and their entries; DefaultManager is
 * the shared instance. ChargerDossier scans a folder and hands each assembly that references the
 * Plugin assembly to Charger. Charger creates each eligible Plugin type once, initializes it, and
 * stamps its entries with their owner. Lookups then search the entries by name, ignoring case, in
 * load order. GetParamsSet and ApplyParams call each loaded plugin in turn; all three lists are
 * guarded by _Sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LoadResources;
using logger;
using TemplateObjet.ParamsControl;

namespace PlugIns
{
    /// <summary>Les modules chargés et leurs entrées.</summary>
    public class PluginManager
    {
        /// <summary>
        /// The constructor stays public, so any other instance keeps its own separate lists.
        /// </summary>
        public static readonly PluginManager DefaultManager = new PluginManager();

        readonly object _Sync = new object();
        /// <summary>
        /// Records assemblies already handled, so Charger skips any assembly seen before.
        /// </summary>
        readonly List<Assembly> _Assemblies = new List<Assembly>();
        readonly List<Plugin> _Plugins = new List<Plugin>();
        /// <summary>
        /// Entries are kept in load order, so when two plugins declare the same name, lookups
        /// return the first one loaded.
        /// </summary>
        readonly List<PluginEntry> _Entries = new List<PluginEntry>();

        /// <summary>
        /// Returns a copy, so callers can iterate over it while other threads load plugins.
        /// </summary>
        public Plugin[] Plugins { get { lock (_Sync) return _Plugins.ToArray(); } }

        /// <summary>Charge les modules des assemblages (.dll, .exe) du dossier qui font référence à PlugIns.</summary>
        public void ChargerDossier(string dossier, ULog log)
        {
            // Files are filtered on this assembly name. A plugin assembly must reference the one
            // that declares Plugin.
            string nomPlugIns = typeof(Plugin).Assembly.GetName().Name;
            // Files are sorted by path, so assemblies load in the same order each time, and with
            // them the order of the entries.
            foreach (string fichier in Directory.GetFiles(dossier).Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(fichier);
                    // Reading the references needs the loaded assembly, so a skipped file is
                    // already loaded by LoadFrom.
                    if (!assembly.GetReferencedAssemblies().Any(a => a.Name == nomPlugIns)) continue;
                }
                catch (Exception ex)
                {
                    // Non-.NET files and load failures are only logged at debug level, then
                    // skipped.
                    log.Debug("{0} n'est pas un assemblage .NET lisible : {1}", Path.GetFileName(fichier), ex.Message);
                    continue;
                }
                Charger(assembly, log);
            }
        }

        /// <summary>Crée une instance de chaque module de l'assemblage (une seule fois par assemblage) et enregistre ses entrées.</summary>
        public void Charger(Assembly assembly, ULog log)
        {
            // The assembly is marked before its types are created, so a repeated or concurrent
            // call returns at once. An assembly whose plugins failed is not retried.
            lock (_Sync)
            {
                if (_Assemblies.Contains(assembly)) return;
                _Assemblies.Add(assembly);
            }
            Type[] types;
            // When some types can't load, the exception's Types array holds null for each of them.
            // The types that did load are kept.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            // Only public parameterless constructors are found, so types without one are silently
            // skipped. Types are ordered by FullName, which fixes the entry order within an
            // assembly.
            foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(Plugin).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null).OrderBy(t => t.FullName))
            {
                try
                {
                    // A throw from the constructor, OnInitialization or GetEntries reaches the
                    // catch, and nothing of that type is registered.
                    Plugin plugin = (Plugin)Activator.CreateInstance(type);
                    plugin.OnInitialization();
                    // If GetEntries returns null, the plugin is registered with zero entries.
                    PluginEntry[] entries = plugin.GetEntries() ?? new PluginEntry[0];
                    foreach (PluginEntry entry in entries)
                        entry.Plugin = plugin;
                    // Entries already carry their plugin before they become visible to lookups.
                    // The plugin's own code runs outside the lock.
                    lock (_Sync)
                    {
                        _Plugins.Add(plugin);
                        _Entries.AddRange(entries);
                    }
                    log.Info(LoadPack.StringFormat("Module {0} ({1}) : {2} entrée(s)", plugin.Name, type.FullName, entries.Length));
                }
                catch (Exception ex)
                {
                    log.Error(ex, LoadPack.StringFormat("Le module {0} n'a pas pu être chargé", type.FullName));
                }
            }
        }

        /// <summary>Le récepteur SOAP de ce nom (sans tenir compte de la casse), null si aucun module chargé n'en a.</summary>
        public PluginSOAP SearchSOAPByEntryName(string name)
        {
            // Only PluginSOAP entries are searched. An entry of another kind with the same name is
            // passed over.
            lock (_Sync) return _Entries.OfType<PluginSOAP>().FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public PluginEntry[] GetAllEntries()
        {
            lock (_Sync) return _Entries.ToArray();
        }

        /// <summary>L'entrée de ce nom (sans tenir compte de la casse), null si aucune.</summary>
        public PluginEntry SearchEntry(string name)
        {
            lock (_Sync) return _Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Les paramètres que déclarent tous les modules.</summary>
        public ParamsSet GetParamsSet(ULog log)
        {
            ParamsSet set = new ParamsSet();
            // This loops over a snapshot, so no lock is held while plugin code runs. A plugin
            // loaded during the loop is not included.
            foreach (Plugin plugin in Plugins)
            {
                // Each plugin adds to the same set. After a failure, whatever that plugin had
                // already added stays, and the remaining plugins still run.
                try { plugin.SetParamsList(set); }
                catch (Exception ex) { log.Error(ex, LoadPack.StringFormat("Les paramètres du module {0} n'ont pas pu être déclarés", plugin.Name)); }
            }
            return set;
        }

        /// <summary>Chaque module tire ses réglages des valeurs des paramètres.</summary>
        public void ApplyParams(IParamsValues values, ULog log)
        {
            foreach (Plugin plugin in Plugins)
            {
                // A plugin that throws keeps whatever settings it had already taken. The others
                // are still applied.
                try { plugin.ApplyParams(values); }
                catch (Exception ex) { log.Error(ex, LoadPack.StringFormat("Les paramètres du module {0} n'ont pas pu être appliqués", plugin.Name)); }
            }
        }
    }
}
