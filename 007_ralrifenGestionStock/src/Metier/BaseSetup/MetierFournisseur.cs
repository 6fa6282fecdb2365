using System.Collections.Generic;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>Metier Fournisseur : un fournisseur et ses réglages (table fournisseur).</summary>
    public class MetierFournisseur : CMetier
    {
        /// <summary>
        /// Ce que devient un article rendu défectueux par un client (fournisseur.gdefectueux), traité par TacheCronGDefectueux :
        /// sortie de stock par un ajustement du magasin, ou retour au fournisseur.
        /// </summary>
        public enum GDefectueux
        {
            /// <summary>Ajustement de stock sortant dans le magasin qui a repris l'article.</summary>
            Ajutement = 0,
            /// <summary>Retour de l'article au fournisseur, depuis le magasin qui l'a repris.</summary>
            RetourFour = 1,
        }

        private TClassTable _Fournisseur;

        public MetierFournisseur()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Fournisseur = new TClassTable(Parent, new TRefFournisseur(), ContexteCMetier);
            return new TClassTable[] { _Fournisseur };
        }

        [ErreurAttribut(@"1 : Nom du fournisseur non défini")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (string.IsNullOrEmpty(_Fournisseur["nom"] as string)) Erreurs.Add(1);
            return Erreurs;
        }

        private class TRefFournisseur : TRefTable
        {
            public TRefFournisseur() : base("fournisseur")
            {
                EvConstruction += (sender, e) => e.Parent.Comportement.Force(RepCommon.TypeRW.LECTURE, "quarantaine");
            }
        }
    }
}
