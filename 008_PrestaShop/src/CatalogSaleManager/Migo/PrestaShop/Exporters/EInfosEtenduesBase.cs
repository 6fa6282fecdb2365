/*
 * Base class for exporters that turn rows of an extended information table into PrestaShop
 * categories, all placed under one parent category. The constructor asks the InformationsEtendues
 * exporter for that parent and keeps its ID. An existing category is then matched by its name, and
 * the match is accepted only when its parent is that same ID. New categories start inactive, under
 * the parent, with a URL slug built from their name.
 */
namespace sydaZo.PrestaShop.Exporters
{
    using System;

    using sydaZo.PrestaShop.Objects;

    internal abstract class EInfosEtenduesBase : PrestaShopExporter<sydaZo.PrestaShop.Objects.Category>
    {
        #region Override Members

        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return @"name"; }
        }

        public override string GetAlternativeReferenceFor( Category obj )
        {
            return obj.Name.GetValue( WebService.Configuration.Config.LangID );
        }

        #endregion

        #region PrestaShopExporter Members Implementations

        protected override Category CreatePrestaShopObject()
        {
            return new sydaZo.PrestaShop.Objects.Category( WebService );
        }

        protected override string GetAlternativeRefFor( WorkData data )
        {
            return GetStringData( data, @"libelle", false );
        }

        /// <summary>
        /// A category with the same name but a different parent is not taken as a match.
        /// </summary>
        protected override bool CheckIfAlternativeIsRight( Category obj, WorkData data )
        {
            return obj.ParentCategoryID.Value == parentCategoryID;
        }

        protected override bool OnFillItem( Category obj, WorkData data )
        {
            var langID = WebService.Configuration._SpecificConfig.LangID;

            obj.Name.SetValue( langID, FirstNotNull( GetStringData( data, @"libelle", false ), @"catégorie sans nom" ) );

            // Parent and slug are set only at creation, so later exports change just the name.
            if( obj.IsOnCreation )
            {
                // On désactive ce truc pour éviter tout effet de bord dès la création
                obj.Active.Value = false;

                obj.ParentCategoryID.Value = parentCategoryID;
                obj.LinkRewrite.SetValue( langID, SmartURLFrom( new string [] { obj.Name.GetValue( langID ) } ) );
            }

            return true;
        }

        #endregion

        /// <summary>
        /// ID of the parent category for every category of this exporter, set once in the
        /// constructor.
        /// </summary>
        private string parentCategoryID = "";

        #region Constructors
        
        /// <summary>
        /// The first two characters of information are read as the parent's number, so "03" gives
        /// 3. A shorter or non-numeric prefix makes Substring or Convert.ToInt32 throw.
        /// </summary>
        public EInfosEtenduesBase ( string information, PrestaShopWebService webService )
            : base( webService, true )
        {
            // notre XX niveau dans la racine : le No Information étendue est donc /NoXXX

            parentCategoryID = webService.InformationsEtendues.AssureExistsOnPrestashopFor( Convert.ToInt32( information.Substring( 0, 2 ) ) );
        }

        #endregion
    }

}
