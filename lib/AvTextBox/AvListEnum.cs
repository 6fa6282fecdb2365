/*
 * Setting Enumeration rebuilds the list from an enum type name: each value becomes a two-cell row,
 * with its description shown in the single visible column and the value itself in the second cell.
 * Once the rows are filled, the list is regenerated and the first row is selected. SelectedItem
 * reads ChampDeReference, and its setter scans each row's GetChampDeReference for a match.
 * OnLayout keeps the single column as wide as the control.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Listes;
using LoadResources;
using TemplateObjet;

namespace AvTextBox
{
    /// <summary>
    /// La liste des valeurs d'une énumération (Enumeration : « Espace.Type, Assemblage ») avec leur description ; SelectedItem
    /// est la valeur de la ligne sélectionnée (la première au départ).
    /// </summary>
    public class AvListEnum : BListView
    {
        string _Enumeration = "";
        readonly BColumnHeader _Colonne = new BColumnHeader();

        public AvListEnum()
        {
            _Colonne.Width = 400;
            _Colonne.FormatChamp = RepCommon.ColumnCasing.RIEN;
            Columns.Add(_Colonne);
            HeaderVisible = false;
            SaisieBox = false;
        }

        protected override void OnLayout(System.Windows.Forms.LayoutEventArgs e)
        {
            // The column width is the client width minus 2, with a floor of 20: a client width of
            // 300 gives 298, and a width of 10 gives 20.
            _Colonne.Width = Math.Max(20, ClientSize.Width - 2);
            base.OnLayout(e);
        }

        /// <summary>Le type de l'énumération montrée.</summary>
        public string Enumeration
        {
            get { return _Enumeration; }
            set
            {
                // Null is stored as "". TrouverType returns no type for "", so the list is left
                // empty.
                _Enumeration = value ?? "";
                // The rows are cleared before the lookup, so if TrouverType throws, the list stays
                // empty.
                Items.Clear();
                Type type = TrouverType(_Enumeration);
                if (type != null)
                    foreach (object v in Enum.GetValues(type))
                    {
                        BListViewItem item = new BListViewItem(2);
                        item.data[0].donnee = EnumDescription.ReturnDescription((Enum)v);
                        item.data[1].donnee = v;
                        Items.Add(item);
                    }
                GeneListeNonThread();
                // An enum with no values leaves the selection untouched.
                if (Items.Count > 0) Selected = 0;
            }
        }

        /// <summary>La valeur sélectionnée (null : aucune) ; l'affecter sélectionne sa ligne.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object SelectedItem
        {
            get { return ChampDeReference; }
            set
            {
                if (value == null) { Selected = -1; return; }
                for (int i = 0; i < Items.Count; i++)
                {
                    object v = GetChampDeReference(i);
                    // A row matches either by equality or by equal Int64 values, so an int 2
                    // selects the enum value whose number is 2. If no row matches, the selection
                    // is left as it was.
                    if (Equals(v, value) || Convert.ToInt64(v) == Convert.ToInt64(value)) { Selected = i; return; }
                }
            }
        }

        static Type TrouverType(string nom)
        {
            if (nom == "") return null;
            // The full name is tried first. The fallback searches every loaded assembly for the
            // part before the first comma, so "Espace.Type, Assemblage" is looked up as
            // "Espace.Type".
            Type type = Type.GetType(nom, false);
            if (type != null && type.IsEnum) return type;
            string court = nom.Split(',')[0].Trim();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = a.GetType(court, false);
                if (type != null && type.IsEnum) return type;
            }
            throw new ArgumentException(LoadPack.StringFormat("L'énumération « {0} » n'existe pas", nom));
        }
    }
}
