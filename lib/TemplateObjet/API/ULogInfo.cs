using logger;

namespace TemplateObjet.API
{
    /// <summary>Ce qu'un traitement rend de son journal : son nom et le nombre d'avertissements et d'erreurs qu'il y a écrits.</summary>
    public class ULogInfo
    {
        public readonly string Journal;
        public readonly int NbWarnings;
        public readonly int NbErreurs;

        public ULogInfo(string Journal, int NbWarnings, int NbErreurs)
        {
            this.Journal = Journal ?? "";
            this.NbWarnings = NbWarnings;
            this.NbErreurs = NbErreurs;
        }
    }

    public static class SUlogInfo
    {
        /// <summary>Le bilan du journal (un bilan vide si le traitement n'a pas ouvert de journal).</summary>
        public static ULogInfo GetUlogInfo(ULog log)
        {
            return log == null ? new ULogInfo("", 0, 0) : new ULogInfo(log.Journal, log.NbWarnings, log.NbErreurs);
        }

        /// <summary>
        /// Le renvoi au journal d'un traitement, à joindre à son message de fin : le nom du journal où lire le détail et ses
        /// nombres d'avertissements et d'erreurs (vide si le traitement n'a pas ouvert de journal).
        /// </summary>
        public static string GetLien(ULog log)
        {
            ULogInfo Info = GetUlogInfo(log);
            if (Info.Journal == "") return "";
            return LoadResources.LoadPack.StringFormat("Journal « {0} » : {1} avertissement(s), {2} erreur(s)", Info.Journal, Info.NbWarnings, Info.NbErreurs);
        }
    }
}
