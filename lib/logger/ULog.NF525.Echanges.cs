namespace logger
{
    public partial class ULog
    {
        public partial class JournalNF525
        {
            /// <summary>Événement 110 : exportation de données hors du système (fichiers envoyés à un partenaire, stock publié) ; texte : ce qui est exporté.</summary>
            public void Audit110_ExportationDonnees(string texte)
            {
                Audit(110, "Exportation de données", texte);
            }

            /// <summary>Événement 140 : importation de données dans le système (fichier reçu, commande d'une place de marché) ; texte : ce qui est importé.</summary>
            public void Audit140_ImportationDonnees(string texte)
            {
                Audit(140, "Importation de données", texte);
            }
        }
    }
}
