/*
 * Exports customer addresses to PrestaShop as Address objects, one per row of the adresses table
 * joined to a member. The query is built from the SQL pieces returned by the Get... overrides, and
 * GetSqlWherePublished keeps only members that are not in quarantine and have a non-empty email.
 * OnFillItem then copies each row's aliased columns onto the Address. It fills only addresses that
 * already exist and returns false while the object is being created.
 */
namespace sydaZo.PrestaShop.Exporters
{
    using System;
    using System.Collections.Generic;

    using TemplateObjet.API;
    using LoadResources;

    using sydaZo.PrestaShop.Objects;

    internal class EAdresse : PrestaShopExporter<sydaZo.PrestaShop.Objects.Address>
    {
        #region Override Members

        /// <summary>
        /// Both this property and GetAlternativeReferenceFor return null, so no alternative
        /// reference is defined for addresses.
        /// </summary>
        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return null; }
        }

        public override string ExporterName
        {
            get { return "adresses"; }
        }
        public override string MapLocalName
        {
            get { return "adresses"; }
        }

        public override string GetAlternativeReferenceFor( Address obj )
        {
            return null;
        }

        #endregion

        #region Constructors

        public EAdresse( PrestaShopWebService webService )
            : base( webService, true )
        { }

        #endregion

        #region PrestaShopExporter Members Implementations

        protected override Address CreatePrestaShopObject()
        {
            return new Address( WebService );
        }

        protected override string GetSqlQueryFieldID()
        {
            return @"a.no_adresses";
        }

        protected override string [] GetSqlQueryFieldLastModif()
        {
            return new string [] {
                "a.t_lastmodif"
            };
        }

        /// <summary>
        /// The member comes from the address's own no_membre when that is set. When it is null, the
        /// join falls back to the lowest no_membre among members whose client family points at this
        /// address, so the IN subquery matches at most one member.
        /// </summary>
        protected override string GetSqlFrom()
        {
            return @"adresses AS a 
                    LEFT JOIN membre AS m ON (
                        (a.no_membre IS NOT NULL AND m.no_membre = a.no_membre) 
                        OR 
                        (a.no_membre IS NULL AND m.no_membre IN (
                            SELECT MIN(no_membre) 
                            FROM membre 
                            LEFT JOIN familleclient ON (familleclient.no_familleclient = membre.no_familleclient) 
                            WHERE familleclient.no_adresses = a.no_adresses
                            )
                        )
                    )";
        }

        /// <summary>
        /// The first argument of each entry is the name that OnFillItem reads back with
        /// GetStringData; s_nom and s_prenom come from the joined member rather than the address.
        /// </summary>
        protected override IEnumerable<af> GetSqlFields()
        {
            return new af [] {
                new af( @"s_libelle", @"a.libelle" ),
                new af( "s_adresse1", "a.adresse1" ),
                new af( "s_adresse2", "a.adresse2" ),
                new af( "s_adresse3", "a.adresse3" ),
                new af( @"s_ville", "a.ville" ),
                new af( @"s_nom", "m.nom" ),
                new af( @"s_prenom", "m.prenom" ),
                new af( "s_raisonsociale", "a.raisonsociale" ),
                new af( "s_tel1", "a.tel1" ),
                new af( "s_cp", "a.code_postal" ),
                new af( "s_no_pays", "a.no_pays" ),
                new af( "s_no_membre", @"m.no_membre" )
                };
        }

        protected override string GetSqlWherePublished()
        {
            return String.Format( @"m.quarantaine = 0 AND m.mail IS NOT NULL AND m.mail <> ''" );
        }

        protected override bool OnFillItem( Address obj, WorkData data )
        {
            if( obj.IsOnCreation ) return false;

            // When the label is missing, the alias falls back to the translated default text, and
            // the result is cut to 32 characters by TruncateWithGlyph.
            obj.Alias.Value = FormatString.TruncateWithGlyph( FirstNotNull( GetStringData( data, @"s_libelle", false ), LoadPack.Translate( @"Adresse par défaut" ) ), 32 );

            obj.Address1.Value = GetStringData(data, @"s_adresse1", false).UcFirst();
            obj.Address2.Value = GetStringData(data, @"s_adresse2", false).UcFirst();

            obj.City.Value = GetStringData(data, @"s_ville", false).ToUpper();

            var nom = GetStringData(data, @"s_nom", false);
            var prenom = GetStringData(data, @"s_prenom", false);
            var rs = GetStringData(data, @"s_raisonsociale", false);

            // Company stays empty when the company name only repeats the person's name in either
            // order: with nom "A", prenom "B" and raison sociale "B A", the second test matches
            // and Company becomes "". Otherwise the company name is written in upper case.
            if( nom + " " + prenom != rs && prenom + " " + nom != rs )
                obj.Company.Value = rs.ToUpper();
            else
                obj.Company.Value = "";

            // The country ID is obtained from the country exporter, which is asked to make sure
            // the country exists on PrestaShop for this no_pays.
            obj.CountryID.Value = WebService.PaysExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_pays"));

            // A phone number of 16 characters or more is not written, so Phone keeps whatever
            // value it already had.
            if (GetStringData(data, "s_tel1", false).Length < 16)
                obj.Phone.Value = GetStringData(data, "s_tel1", false);

            obj.PostCode.Value = GetStringData(data, "s_cp", false);

            obj.FirstName.Value = GetStringData(data, @"s_prenom", false).UcWords();
            obj.LastName.Value = GetStringData(data, @"s_nom", false).ToUpper();

            return true;
        }
        #endregion
    }
}
