/*
 * Exports brands as PrestaShop manufacturers, one per brand row joined with its row for the
 * configured site. The alternative reference is the manufacturer name, and GetAlternativeRefFor
 * and OnFillItem build that name the same way. The description is rewritten on creation or when
 * OverwriteDescription is set. Activation and the meta description are set on creation only.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{

    internal class EMarque : PrestaShopExporter<Manufacturer>
    {
        public override string ExporterName
        {
            get { return "marques"; }
        }

        public override string MapLocalName
        {
            get { return "marque"; }
        }

        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return "name"; }
        }

        public override string GetAlternativeReferenceFor(Manufacturer obj)
        {
            return obj.Name.Value;
        }

        protected override Manufacturer CreatePrestaShopObject()
        {
            return new Manufacturer(WebService);
        }

        protected override string GetSqlQueryFieldID()
        {
            return "m.no_marque";
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            // Both timestamps are listed because the exported data is read from marque and from
            // si_marque.
            return new string[] { "m.t_lastmodif", "sm.t_lastmodif" };
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            return new af[] {
                new af("nom", "m.nom"),
                // Champs internet        
                new af("si_nom", "sm.libelle"),
                new af("si_description", "sm.description"),
                new af("si_summary", "sm.summary"),
                new af("no_sequencephoto_for_logo", "sm.no_sequencephoto"),
            };
        }

        protected override string GetSqlWherePublished()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Only brands returned by the published-model subquery for the site are exported.
            sb.Append("m.no_marque IN (");
            sb.Append(EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_m.no_marque"));
            sb.Append(')');
            return sb.ToString();
        }

        protected override string GetSqlFrom()
        {
            // The LEFT JOIN keeps brands that have no si_marque row for the site. Their si_ fields
            // are then null, and the name falls back to nom.
            return string.Format(@"marque AS m LEFT JOIN si_marque AS sm ON (sm.no_marque = m.no_marque AND sm.no_si_site = {0})", WebService.Configuration.NoSite);
        }

        protected override string GetAlternativeRefFor(WorkData data)
        {
            // The site-specific name si_nom is offered before nom. This is the same value
            // OnFillItem writes to Name, so the reference matches the stored name.
            return ConvertToGenericName(FirstNotNull(GetStringData(data, "si_nom", false), GetStringData(data, "nom", false)));
        }

        protected override bool OnFillItem(Manufacturer obj, WorkData data)
        {
            int specLangId = WebService.Configuration._SpecificConfig.LangID;
            // Propriétés
            obj.Name.Value = ConvertToGenericName(FirstNotNull(GetStringData(data, "si_nom", false), GetStringData(data, "nom", false)));
            // Des infos internet
            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwriteDescription) > 0)
            {
                // The description is split on newlines, and the resulting lines are passed to
                // LinesToHtml.
                obj.Description.SetValue(specLangId, LinesToHtml(GetStringData(data, "si_description", false).Split(new char[] { '\n' })));
            }
            if (obj.IsOnCreation)
            {
                obj.Active.Value = true;
                // These two fields are set only on creation, so later changes to them in the shop
                // are kept on resync. The summary is passed to ConvertToGenericName with 255 as
                // the length argument.
                obj.MetaDescription.SetValue(specLangId, ConvertToGenericName(GetStringData(data, "si_summary", false), 255));
            }
            return true; // Pour qu'il soit bien transformé en Manufacturer 
        }

        public EMarque(PrestaShopWebService webService)
            : base(webService, true)
        {
        }
    }

}
