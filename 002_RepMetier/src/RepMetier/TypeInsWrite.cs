namespace RepMetier
{
    /// <summary>
    /// Every member has an explicit number, so a new member takes the next free one and existing
    /// numbers never shift.
    /// </summary>
    public enum TypeInsWrite
    {
        /// <summary>
        /// Value 0, so TRefTable.TypeInsWrite reads Normal until it is assigned.
        /// </summary>
        Normal = 0,
        InsertToUpdate = 1,
        /// <summary>
        /// Lien and CASCADE_2 are the two values that TRefTable.EstLien treats as link tables.
        /// </summary>
        Lien = 2,
        Manuel = 3,
        ForceNoInterne = 4,
        InsertOnly = 5,
        /// <summary>Comme Normal, mais chaque écriture porte tous les champs écrits qui ont une valeur, même non modifiés.</summary>
        AllFields = 6,
        /// <summary>
        /// Table de lien entre son parent et la table de son enfant (magasinphoto → sequencephoto, magasin_groupe → magasin) :
        /// écrite et supprimée comme Lien ; cloner le parent clone le lien, pas l'enregistrement lié.
        /// </summary>
        CASCADE_2 = 7,
        /// <summary>
        /// Table de référence partagée (catégories, niveaux) : l'enregistrement n'est écrit que pour être créé, quand il est
        /// en TypeRW.CreationDifferee (nouvelle valeur saisie) ; une valeur existante (TypeRW.Cache) n'est jamais modifiée.
        /// </summary>
        CreationQuandEcriture = 8,
        /// <summary>Table de lien vers une table en lecture seule (thememodele → theme) : SetTable y accroche l'enregistrement lu et écrit son numéro.</summary>
        EcritureQuandLectureSeul = 9,
        /// <summary>Création par mise à jour ou insertion : l'enregistrement qui a déjà les mêmes valeurs uniques est mis à jour, sinon il est inséré.</summary>
        IWUpdateInsert = 10,
        /// <summary>
        /// Écrite avec des droits limités (publication d'une déclinaison sur un site, si_critmod) : l'écriture passe par l'instruction
        /// que donne TRefTable.OnCreateInstructionForManual (comme Manuel).
        /// </summary>
        WithLimitedRigths = 11,
        /// <summary>Table annexe qui ne demande aucun droit d'écriture sur son parent (si_modele) : écrite comme Normal.</summary>
        NoRigths = 12,
    }
}
