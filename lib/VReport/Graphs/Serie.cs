using System.Collections.Generic;

namespace VReport.Graphs.TypeDonnees
{
    /// <summary>La forme d'une série dans le graphique.</summary>
    public enum TypeGraphSerie
    {
        /// <summary>Des barres, côte à côte avec celles des autres séries en barres, pour chaque catégorie.</summary>
        GS_Bar,
        /// <summary>Une ligne qui relie les valeurs des catégories.</summary>
        GS_Line,
    }

    /// <summary>
    /// Une série de valeurs par catégorie (dans l'ordre d'ajout), avec son nom (première ligne : la légende ; les suivantes :
    /// l'explication montrée en bulle), le format de ses valeurs (format .NET : « 0.## », « p », « 0.00 € »…), sa forme, et
    /// son total (la somme des valeurs, sauf si un total est donné : un indice ne s'additionne pas).
    /// </summary>
    public class Serie
    {
        readonly List<KeyValuePair<string, decimal>> _Valeurs = new List<KeyValuePair<string, decimal>>();
        decimal? _Total;

        public Serie(string Nom, string Format, TypeGraphSerie Type)
        {
            this.Nom = Nom ?? "";
            this.Format = Format ?? "";
            this.Type = Type;
        }

        /// <summary>Une série dont le total est donné (Total), et non la somme des valeurs.</summary>
        public Serie(string Nom, string Format, TypeGraphSerie Type, decimal Total)
            : this(Nom, Format, Type)
        {
            _Total = Total;
        }

        public string Nom { get; private set; }
        public string Format { get; private set; }
        public TypeGraphSerie Type { get; private set; }

        /// <summary>La série est dessinée (la légende permet de la montrer ou de la cacher).</summary>
        public bool Visible { get; set; } = true;

        /// <summary>La légende : la première ligne du nom.</summary>
        public string Legende { get { int i = Nom.IndexOf('\n'); return i < 0 ? Nom : Nom.Substring(0, i); } }

        /// <summary>L'explication : les lignes du nom après la première.</summary>
        public string Explication { get { int i = Nom.IndexOf('\n'); return i < 0 ? "" : Nom.Substring(i + 1); } }

        /// <summary>Les valeurs, par catégorie, dans l'ordre d'ajout.</summary>
        public IList<KeyValuePair<string, decimal>> Valeurs { get { return _Valeurs; } }

        /// <summary>Ajoute la valeur d'une catégorie (une catégorie ajoutée deux fois cumule ses valeurs).</summary>
        public void Add(string Categorie, decimal Valeur)
        {
            for (int i = 0; i < _Valeurs.Count; i++)
                if (_Valeurs[i].Key == Categorie)
                {
                    _Valeurs[i] = new KeyValuePair<string, decimal>(Categorie, _Valeurs[i].Value + Valeur);
                    return;
                }
            _Valeurs.Add(new KeyValuePair<string, decimal>(Categorie, Valeur));
        }

        /// <summary>La valeur d'une catégorie (null si la série n'en a pas).</summary>
        public decimal? Valeur(string Categorie)
        {
            foreach (var kv in _Valeurs) if (kv.Key == Categorie) return kv.Value;
            return null;
        }

        /// <summary>Le total de la série : celui qui a été donné, sinon la somme des valeurs.</summary>
        public decimal Total()
        {
            if (_Total.HasValue) return _Total.Value;
            decimal s = 0;
            foreach (var kv in _Valeurs) s += kv.Value;
            return s;
        }

        /// <summary>Donne le total de la série.</summary>
        public void SetTotal(decimal Total)
        {
            _Total = Total;
        }
    }
}
