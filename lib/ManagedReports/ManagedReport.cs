using System;
using System.Collections.Generic;
using System.Data;
using LoadResources;
using ManagedReports.Elements;
using ManagedReports.Params;
using RepGestionBase;
using TemplateObjet;

namespace ManagedReports
{
    /// <summary>Une édition chargée : ses paramètres (EMEdition) et, après LoadReport, son résultat.</summary>
    public class ManagedReport
    {
        readonly ContexteMetier _Contexte;
        EMElementLibrary _Library;

        /// <param name="Library">La bibliothèque des briques ; null : celle de la base, lue au premier chargement.</param>
        public ManagedReport(ContexteMetier ctx, EMElementLibrary Library)
        {
            _Contexte = ctx;
            _Library = Library;
        }

        public EMEdition Parametres { get; set; }

        /// <summary>Le résultat du dernier chargement (null avant).</summary>
        public DataTable Resultat { get; private set; }

        /// <summary>
        /// Calcule le résultat de l'édition : la table de sa brique, avec les valeurs données (Valeurs, noms sans casse : les paramètres,
        /// le numéro de la fiche sous le nom du sélecteur…) ; un paramètre non donné prend sa valeur par défaut, et sans elle c'est une erreur.
        /// </summary>
        public void LoadReport(ProgressTraitment Traitment, Dictionary<string, string> Valeurs)
        {
            if (Parametres == null)
                throw new InvalidOperationException(LoadPack.Translate("L'édition à charger n'est pas donnée"));
            Dictionary<string, string> Toutes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Valeurs != null)
                foreach (KeyValuePair<string, string> v in Valeurs)
                    Toutes[v.Key] = v.Value;
            foreach (EMParam p in Parametres.Params)
            {
                string v;
                Toutes.TryGetValue(p.Nom, out v);
                if (v == null) v = p.Defaut;
                if (v == null)
                    throw new InvalidOperationException(LoadPack.StringFormat("L'édition {0} attend la valeur du paramètre « {1} »", Parametres.EditionUID, p.Nom));
                Toutes[p.Nom] = v;
            }
            if (_Library == null)
                _Library = EMElementLibrary.CreateFromBdd(_Contexte);
            Traitment = Traitment ?? _Contexte.ProgressTraitment;
            using (Traitment.Logs.Do(LoadPack.StringFormat("Édition {0}", Parametres.Title == null ? Parametres.EditionUID : Parametres.Title.Translate())))
                Resultat = _Library.Executer(Traitment, _Contexte.Pool, Parametres.Element, Toutes);
        }
    }
}
