namespace IOLicence
{
    /// <summary>
    /// Un droit qu'une action demande : celui que l'utilisateur doit avoir, et celui d'un superviseur qui peut l'accorder à sa place
    /// (l'invite de droits de la caisse, AvControl.VBVerrouNext.Autorisation, les demande l'un après l'autre). Motif : pourquoi il est
    /// demandé, montré dans l'invite et écrit dans le journal.
    /// </summary>
    public class QDroit
    {
        public readonly CSTRights Droit;
        public readonly CSTRights DroitSuperviseur;
        public readonly string Motif;

        public QDroit(CSTRights Droit, CSTRights DroitSuperviseur, string Motif)
        {
            this.Droit = Droit;
            this.DroitSuperviseur = DroitSuperviseur;
            this.Motif = Motif ?? "";
        }

        public override string ToString()
        {
            return Motif;
        }
    }
}
