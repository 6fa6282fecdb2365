using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LoadResources;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace ralrifen_Systeme.Parametre
{
    /// <summary>
    /// Les paramètres propres à une fiche (un magasin : table params_magasin), attachés à son objet métier par CreatePluginMetier.
    /// Ce sont les paramètres que déclarent les modules (ParamsSet) avec les emplacements donnés (ParamLocationParam). La fiche dit
    /// laquelle elle est par No_Magasin ; sauvegardée sans numéro (une fiche nouvelle, ou copiée d'une autre puis No_Magasin = ""),
    /// elle reçoit, avec le numéro que lui donne la sauvegarde, les paramètres de la fiche dont elle a été copiée.
    /// </summary>
    public class MetierParametre : CMetier
    {
        /// <summary>Les emplacements (ParamLocation) des paramètres que l'objet garde.</summary>
        public class ParamLocationParam
        {
            public readonly ParamLocation[] Locations;

            public ParamLocationParam(params ParamLocation[] Locations)
            {
                this.Locations = Locations ?? new ParamLocation[0];
            }

            /// <summary>Vrai si le paramètre est gardé par magasin (MAGASIN ou onlyhim : params_magasin) et que ces emplacements le comprennent.</summary>
            internal bool ContientMagasin(ParamLocation Location)
            {
                if (!Magasin(Location)) return false;
                foreach (ParamLocation l in Locations)
                    if (Magasin(l))
                        return true;
                return false;
            }

            static bool Magasin(ParamLocation l)
            {
                return l == ParamLocation.MAGASIN || l == ParamLocation.onlyhim;
            }
        }

        readonly ParamsSet _Set;
        readonly ParamLocationParam _Locations;
        /// <summary>La table de la fiche qui porte les paramètres (l'alias donné à CreatePluginMetier).</summary>
        string _Table = "magasin";
        string _No_Magasin = "";
        /// <summary>La fiche dont viennent les paramètres (la dernière fiche enregistrée connue).</summary>
        string _Source = "";

        /// <param name="Licence">La licence de l'installation, sous laquelle les modules ont déclaré leurs paramètres.</param>
        /// <param name="Set">Les paramètres déclarés par les modules.</param>
        /// <param name="Locations">Les emplacements des paramètres gardés.</param>
        /// <param name="No_Profil">Le profil ("" : aucun ; les paramètres par magasin n'en dépendent pas).</param>
        /// <param name="No_Magasin">La fiche ("" : pas encore enregistrée).</param>
        public MetierParametre(IOLicence.IOLicence Licence, ParamsSet Set, ParamLocationParam Locations, string No_Profil, string No_Magasin)
            : base(false)
        {
            _Set = Set ?? new ParamsSet();
            _Locations = Locations ?? new ParamLocationParam();
            ClassTables = new TClassTable[0];
            this.No_Magasin = No_Magasin;
            EvApresSauvegarde += (sender, e) => CopierParametres(e.ContexteMetier, e.NoReturns);
        }

        /// <summary>Le numéro de la fiche ("" pour une fiche pas encore enregistrée, ou copiée).</summary>
        public string No_Magasin
        {
            get { return _No_Magasin; }
            set
            {
                _No_Magasin = value ?? "";
                if (_No_Magasin != "")
                    _Source = _No_Magasin;
            }
        }

        /// <summary>Le plugin à ajouter à l'objet métier de la fiche ; Alias est la table de la fiche (« magasin »).</summary>
        public override GenericPluginMetier CreatePluginMetier(string Alias)
        {
            _Table = Alias;
            return base.CreatePluginMetier(Alias);
        }

        /// <summary>L'objet n'a pas de table à lui : les paramètres sont lus et écrits directement dans params_magasin.</summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            return new TClassTable[0];
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>
        /// Après la sauvegarde de la fiche : une fiche qui n'avait pas de numéro prend celui que la sauvegarde lui a donné et reçoit
        /// les paramètres (déclarés, aux emplacements gardés) de la fiche dont elle vient.
        /// </summary>
        void CopierParametres(ContexteMetier ctx, RepGestionBase.Replication.NoReturns Retours)
        {
            if (_No_Magasin != "") return;
            string Nouveau = Retours == null ? null : Retours.ReturnNo_Interne(_Table);
            if (string.IsNullOrEmpty(Nouveau)) return;
            string Source = _Source;
            No_Magasin = Nouveau;
            if (Source == "" || Source == Nouveau) return;

            List<string> Cles = new List<string>();
            foreach (Param p in _Set.Params)
                if (_Locations.ContientMagasin(p.Location))
                    Cles.Add("'" + FormatString.SqlEscape(p.Name.ToLowerInvariant()) + "'");
            if (Cles.Count == 0) return;

            StringBuilder sql = new StringBuilder();
            sql.Append("INSERT INTO params_magasin (no_magasin, params_key, params_value, quarantaine) ");
            sql.AppendFormat(CultureInfo.InvariantCulture, "SELECT {0}, params_key, params_value, 0 FROM params_magasin ", Convert.ToInt64(Nouveau, CultureInfo.InvariantCulture));
            sql.AppendFormat(CultureInfo.InvariantCulture, "WHERE no_magasin = {0} AND quarantaine = 0 AND params_key IN ({1}) ", Convert.ToInt64(Source, CultureInfo.InvariantCulture), string.Join(", ", Cles));
            sql.Append("ON CONFLICT (no_magasin, params_key) DO UPDATE SET params_value = EXCLUDED.params_value, quarantaine = 0");
            SQLDirectReader.QuickSql(ctx.ProgressTraitment, ctx.Pool, sql.ToString());
            ctx.Logs.Info(LoadPack.StringFormat("Paramètres de la fiche {0} {1} copiés sur la fiche {2}", _Table, Source, Nouveau));
        }
    }
}
