namespace logger
{
    /// <summary>Les fonctions d'éditeur (hors utilisation normale de la caisse) tracées dans le journal technique NF525.</summary>
    public enum FonctionEditeurAuditNF525
    {
        /// <summary>Un vendeur a dû s'identifier à nouveau (débit mis en attente ou repris après un problème de connexion).</summary>
        LoginProblem,
        /// <summary>Accès à une fonction réservée à l'éditeur (maintenance, correction de données).</summary>
        AccesMaintenance,
        /// <summary>Correction d'un ticket par l'éditeur.</summary>
        CorrectionTicket,
    }

    public partial class ULog
    {
        public partial class JournalNF525
        {
            /// <summary>Événement 150 : l'imprimante de tickets est indisponible, ou l'impression a été désactivée ; texte : le document concerné.</summary>
            public void Audit150_ImprimanteIndisponible(string texte)
            {
                Audit(150, "Imprimante indisponible", texte);
            }

            /// <summary>Événement 90 : usage d'une fonction d'éditeur (voir FonctionEditeurAuditNF525), avec son contexte (la vente…).</summary>
            public void AuditFonctionEditeur(FonctionEditeurAuditNF525 fonction, string texte)
            {
                Audit(90, "Fonction éditeur " + fonction, texte);
            }
        }
    }
}
