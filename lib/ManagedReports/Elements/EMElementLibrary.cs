using System;
using System.Collections.Generic;
using System.Data;
using LoadResources;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.API;

namespace ManagedReports.Elements
{
    /// <summary>Les éléments (briques) dont se servent les éditions et les rapports, par UID.</summary>
    public partial class EMElementLibrary
    {
        /// <summary>Les catégories des définitions qui sont des éléments (MetierDefinitions.Category.Brique et CalculBrique).</summary>
        const int CategorieBrique = 16, CategorieCalculBrique = 32;

        readonly Dictionary<string, EMElement> _Elements = new Dictionary<string, EMElement>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Les éléments en cours de calcul (pour refuser une brique qui dépend d'elle-même).</summary>
        readonly HashSet<string> _EnCours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// La bibliothèque des éléments enregistrés dans la table definitions (hors quarantaine) ; pour un même UID, la révision la plus
        /// haute. Une définition illisible est écrite au journal et laissée de côté.
        /// </summary>
        public static EMElementLibrary CreateFromBdd(ContexteMetier ctx)
        {
            return CreateFromBdd(ctx, "quarantaine = 0 AND category IN ({0}, {1})");
        }

        /// <summary>La bibliothèque des éléments de la table definitions qui répondent à la condition ({0}, {1} : les catégories des briques).</summary>
        static EMElementLibrary CreateFromBdd(ContexteMetier ctx, string Condition)
        {
            EMElementLibrary Library = new EMElementLibrary();
            ctx.SQLReader(string.Format("SELECT no_definitions, category, def FROM definitions WHERE " + Condition + " ORDER BY revision, no_definitions",
                CategorieBrique, CategorieCalculBrique),
                Resultat =>
                {
                    string Def = Resultat.DataReader.GetString(2);
                    try
                    {
                        EMElement Element = Resultat.DataReader.GetInt32(1) == CategorieBrique ? (EMElement)EMSQLElement.FromXml(Def) : EMOperationElement.FromXml(Def);
                        Library._Elements[FormatString.SimpleUID(Element.UID)] = Element;
                    }
                    catch (InvalidOperationException ex)
                    {
                        ctx.Logs.Warning(ex, LoadPack.StringFormat("Définition {0} ignorée", Resultat.DataReader.GetString(0)));
                    }
                });
            return Library;
        }

        /// <summary>L'élément de cet UID (avec ou sans accolades) ; une erreur s'il n'est pas dans la bibliothèque.</summary>
        internal EMElement Element(string UID)
        {
            EMElement Element;
            if (!_Elements.TryGetValue(FormatString.SimpleUID(UID), out Element))
                throw new InvalidOperationException(LoadPack.StringFormat("La brique {0} n'est pas dans la bibliothèque des éditions", UID));
            return Element;
        }

        /// <summary>La table de l'élément de cet UID pour ces valeurs.</summary>
        internal DataTable Executer(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string UID, IDictionary<string, string> Valeurs)
        {
            EMElement Element = this.Element(UID);
            string Cle = FormatString.SimpleUID(UID);
            if (!_EnCours.Add(Cle))
                throw new InvalidOperationException(LoadPack.StringFormat("La brique {0} dépend d'elle-même", Element));
            try
            {
                return Element.Executer(Traitment, Pool, this, Valeurs);
            }
            finally
            {
                _EnCours.Remove(Cle);
            }
        }
    }
}
