using System.Collections.Generic;
using VReport.Graphs.TypeDonnees;

namespace VReport
{
    /// <summary>
    /// Les séries d'un graphique, rangées par axe de valeurs : Add(axe, série) ; le premier axe nommé est à gauche, le second
    /// à droite (les suivants partagent le second). Changer les séries prévient le graphique (Change).
    /// </summary>
    public class SeriesGraph
    {
        readonly List<KeyValuePair<string, Serie>> _Series = new List<KeyValuePair<string, Serie>>();

        /// <summary>Les séries ont changé.</summary>
        public event System.EventHandler Change;

        public void Add(string Axe, Serie Serie)
        {
            _Series.Add(new KeyValuePair<string, Serie>(Axe ?? "", Serie));
            if (Change != null) Change(this, System.EventArgs.Empty);
        }

        public void Clear()
        {
            _Series.Clear();
            if (Change != null) Change(this, System.EventArgs.Empty);
        }

        public int Count { get { return _Series.Count; } }

        /// <summary>Les séries et leur axe, dans l'ordre d'ajout.</summary>
        public IList<KeyValuePair<string, Serie>> Series { get { return _Series; } }

        /// <summary>Les noms des axes, dans l'ordre où ils apparaissent.</summary>
        public List<string> Axes()
        {
            List<string> l = new List<string>();
            foreach (var kv in _Series) if (!l.Contains(kv.Key)) l.Add(kv.Key);
            return l;
        }

        /// <summary>L'index (0 : gauche, 1 : droite) de l'axe d'une série.</summary>
        public int IndexAxe(string Axe)
        {
            int i = Axes().IndexOf(Axe);
            return i <= 0 ? 0 : 1;
        }

        /// <summary>Les catégories de toutes les séries, dans l'ordre où elles apparaissent.</summary>
        public List<string> Categories()
        {
            List<string> l = new List<string>();
            foreach (var kv in _Series)
                foreach (var v in kv.Value.Valeurs) if (!l.Contains(v.Key)) l.Add(v.Key);
            return l;
        }
    }
}
