using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Metier Grille de colis : une façon de conditionner une déclinaison (colisgrille : libellé), que les déclinaisons désignent par
    /// critmod.no_colisgrille. L'importation des modèles (009) la retrouve par son libellé.
    /// </summary>
    public class MetierColis : CMetier
    {
        private TClassTable _ColisGrille;

        public MetierColis()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _ColisGrille = new TClassTable(Parent, new Ref_ColisGrille(), ContexteCMetier);
            return new TClassTable[] { _ColisGrille };
        }

        /// <summary>La grille de colis active de ce libellé (non trouvée : GetColisGrilleNoColisGrille est vide).</summary>
        public static MetierColis LoadFromColisGrilleLibelle(ContexteMetier Contexte, string Libelle)
        {
            MetierColis Metier = new MetierColis();
            Metier.Load(Contexte, new ChampWhere("colisgrille", string.Format("colisgrille.libelle = '{0}' AND colisgrille.quarantaine = 0", StringSQL.AddSlash(Libelle ?? ""))));
            return Metier;
        }

        /// <summary>Le numéro de la grille, null si elle n'a pas été trouvée.</summary>
        public long? GetColisGrilleNoColisGrille()
        {
            return _ColisGrille["no_colisgrille"] as long?;
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        private class Ref_ColisGrille : TRefTable
        {
            public Ref_ColisGrille() : base("colisgrille")
            {
            }
        }
    }
}
