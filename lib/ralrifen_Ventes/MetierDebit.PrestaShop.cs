using System.Collections.Generic;
using RepGestionBase;
using torbeZo;

namespace ralrifen_Ventes
{
    public partial class MetierDebit
    {
        /// <summary>
        /// Attache au débit la carte du client donné par le numéro de sa carte, de son membre ou de sa famille : la première carte écrite
        /// qui vaut dans ce magasin à la date de vente (celles propres à ce magasin d'abord). Sans telle carte, rien n'est attaché
        /// (IsCarte() reste faux) : l'appelant peut alors émettre une carte et rappeler AddCarte.
        /// </summary>
        public void AddCarte(ContexteMetier Contexte, long? No_Carte, long? No_Membre, long? No_FamilleClient)
        {
            List<MetierCarteClient> Bloque, Valide, Invalide;
            TriDesCarte(Contexte, LoadFromCarteClient(Contexte, No_Carte, No_Membre, No_FamilleClient), out Bloque, out Valide, out Invalide);
            foreach (List<MetierCarteClient> Cartes in new[] { Bloque, Valide })
                foreach (MetierCarteClient Carte in Cartes)
                    if (Carte.IsCarteExistante())
                    {
                        AddCarte(Contexte, Carte);
                        return;
                    }
        }
    }
}
