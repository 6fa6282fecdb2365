using System;

namespace PlugIns
{
    public abstract partial class PluginEntry
    {
        /// <summary>Une information publiée par une entrée pour l'interface (le texte de la pastille d'un bouton, par exemple).</summary>
        public class CustomInfosEventArgs : EventArgs
        {
            public readonly string TextInfos;

            public CustomInfosEventArgs(string TextInfos)
            {
                this.TextInfos = TextInfos ?? "";
            }
        }

        public delegate void CustomInfosEventHandler(PluginEntry pluginEntry, CustomInfosEventArgs args);

        CustomInfosEventArgs _DerniereInfos;

        /// <summary>Levé quand l'entrée publie une information (args null : aucune information).</summary>
        public event CustomInfosEventHandler CustomInfos;

        /// <summary>Renvoie aux abonnés la dernière information publiée par l'entrée (null si elle n'en a publié aucune).</summary>
        public void RepostCustomInfos()
        {
            CustomInfosEventHandler abonnes = CustomInfos;
            if (abonnes != null) abonnes(this, _DerniereInfos);
        }
    }
}
