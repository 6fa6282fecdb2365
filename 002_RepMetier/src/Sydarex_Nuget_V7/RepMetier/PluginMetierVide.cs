/*
 * Provides a business plugin with no behaviour: it is named after a type and hands out a table
 * plugin whose construction handler does nothing.
 */
using System;

namespace RepMetier
{
    /// <summary>Plugin d'une classMetier vide</summary>
    public class PluginMetierVide : PluginMetier
    {
        /// <summary>
        /// One instance per plugin, which every read of PluginTable returns.
        /// </summary>
        private TPluginTableVide _TPluginTableVide = new TPluginTableVide();

        /// <summary>
        /// Parent must not be null, since its Name is read for the base constructor.
        /// </summary>
        public PluginMetierVide(Type Parent) : base(Parent.Name)
        {
        }

        protected internal override TPluginTable PluginTable
        {
            get
            {
                return _TPluginTableVide;
            }
        }

        private class TPluginTableVide : TPluginTable
        {
            public override void EvConstruction(object sender,TRefTable.EventArgsConstruction e)
            {
            }
        }
    }
}
