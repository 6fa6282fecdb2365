using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier
{
    /// <summary>
    /// L'action des commandes fournisseurs (entcde.action) : l'importation des commandes (009) la lève sur les commandes qu'elle
    /// modifie, pour que leurs modifications soient traitées (réplication, envoi au fournisseur).
    /// </summary>
    public class ActionCde : MetierAction<ActionCde.Ref_Action_Cde>
    {
        public class Ref_Action_Cde : TRefTable
        {
            public Ref_Action_Cde()
                : base("entcde")
            {
                base.EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.ForceAll(0);
                    e.Parent.Comportement.Force(TypeRW.Read, "no_entcde");
                    e.Parent.Comportement.Force(TypeRW.Read | TypeRW.Save, "action");
                };
            }
        }
    }
}
