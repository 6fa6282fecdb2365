using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;

namespace RepMetier
{
    /// <summary>
    /// Objet métier qui charge des enregistrements d'une table par leurs numéros et y change le champ action
    /// (mvtmagasin.action, facture.action…). TRef décrit la table : seuls son numéro (lu) et action (lu, écrit) y servent.
    /// </summary>
    public abstract class MetierAction<TRef> : CMetier where TRef : TRefTable, new()
    {
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            return new TClassTable[] { new TClassTables(Parent, new TRef(), ContexteCMetier) };
        }

        /// <summary>Charge les enregistrements de ces numéros.</summary>
        public void Load(ContexteMetier CM, List<string> Nos)
        {
            Load(CM, new ChampWhere(ClassTables[0].Comportement.Alias, string.Format("{0}.{1} IN({2})",
                ClassTables[0].Comportement.Alias,
                ClassTables[0].Comportement.NomNo_Interne,
                StringSQL.GenerationIN(Nos)), "", ""));
        }

        /// <summary>Change action pour tous les enregistrements chargés.</summary>
        public void SetAction(bool Action)
        {
            foreach (TClassTable Table in ClassTables[0])
                Table["action"] = Action;
        }

        /// <summary>Change action pour l'enregistrement de ce numéro.</summary>
        public void SetAction(string No, bool Action)
        {
            TClassTable Table = ClassTables[0].GetNo(No);
            if (Table != null)
                Table["action"] = Action;
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }
    }
}
