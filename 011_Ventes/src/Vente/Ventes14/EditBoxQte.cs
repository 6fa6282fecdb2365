/*
 * Quantity box whose value is a two-item array: the quantity and a marker that is either empty or
 * the abandon keyword.
 */
using System;

namespace Ventes
{
    public class EditBoxQte : Listes.AvRControlQte, iDefaut
    {
        public override bool OnValidating()
        {
            // Typing the abandon keyword stores quantity 0 with the keyword as marker and skips
            // the base validation.
            if (_Edit.Text.ToUpper() == OVentesNF525.Abandon)
            {
                this.Donnee = new object[] { 0, OVentesNF525.Abandon };
                return true;
            }
            return base.OnValidating();
        }

        public virtual void Defaut()
        {
            this.Donnee = new object[] { 0, "" };
        }

        public override object Donnee
        {
            get
            {
                return base.Donnee;
            }
            set
            {
                try
                {
                    // A value that is not an object array resets the field to {0, ""}. The text
                    // box is rewritten with the integer quantity only when the marker is not the
                    // abandon keyword.
                    _Donnee = (object[])value;
                }
                catch 
                {
                    this._Donnee = new object[] { 0, "" };
                }
                if ((((object[])_Donnee)[1]).ToString().ToUpper() != OVentesNF525.Abandon)
                    this._Edit.Text = System.Convert.ToInt32(((object[])_Donnee)[0]).ToString();
            }
        }
    }
}
