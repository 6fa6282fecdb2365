using System.Collections.Generic;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Metier Disponibilité : la disponibilité à la vente de chaque taille d'une déclinaison, au détail (dispotaille.dispo) et par
    /// lot (dispopack) ; critmod.t_dispo dit si une taille au moins est disponible.
    /// </summary>
    public partial class MetierDisponibilite : CMetier
    {
        /// <summary>Disponibilité d'une taille (dispotaille.dispo / dispopack) : plus la valeur est haute, plus la taille est disponible.</summary>
        public enum TypeDispo
        {
            /// <summary>Jamais disponible (aussi la disponibilité d'une taille sans ligne dans dispotaille).</summary>
            Jamais = 0,
            /// <summary>Disponibilité non donnée (009 : le fichier n'a pas la colonne) : la valeur en base est gardée.</summary>
            None = -1,
        }

        private TClassTable _CritMod;

        public MetierDisponibilite()
        {
            TransactionClient = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.BackGround;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _CritMod = new TClassTable(Parent, new Ref_CritMod(), ContexteCMetier);
            return new TClassTable[] { _CritMod };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        private class Ref_CritMod : TRefTable
        {
            public Ref_CritMod() : base("critmod", RepCommon.TypeRW.LECTURE)
            {
                EvConstruction += (sender, e) => new TClassTables(e.Parent, new Ref_DispoTaille());
            }
        }

        private class Ref_DispoTaille : TRefTable
        {
            public Ref_DispoTaille() : base("dispotaille")
            {
            }
        }
    }
}
