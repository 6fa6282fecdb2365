using System;

namespace RepCommon
{
    /// <summary>
    /// Lecture / écriture d'une table ou d'un champ d'un objet métier. Les parties écrivent les mêmes drapeaux
    /// sous plusieurs noms (Lecture, READ, Read…) : ce sont des alias des mêmes valeurs.
    /// </summary>
    [Flags]
    public enum TypeRW
    {
        Aucun = 0, None = Aucun,
        Lecture = 1, READ = Lecture, Read = Lecture, LECTURE = Lecture, LectureSeule = Lecture, ReadOnly = Lecture,
        Ecriture = 2, WRITE = Ecriture, Write = Ecriture, ECRITURE = Ecriture,
        Lu_Ecrit = Lecture | Ecriture, Normal = Lu_Ecrit, RW = Lu_Ecrit, Rw = Lu_Ecrit, READWRITE = Lu_Ecrit, ReadWrite = Lu_Ecrit,
        // Drapeaux propres des autres parties (007, 008) : lus, avec leur marque en plus.
        Cache = Lecture | 4,
        ReadCopie = Lecture | 8,
        /// <summary>Modes d'écriture des tables annexes par site (si_*, 008) : lues et écrites, avec leur marque (Global : création permise ; Special, MAJ : mise à jour).</summary>
        Special = Lu_Ecrit | 16,
        MAJ = Lu_Ecrit | 32,
        Global = Lu_Ecrit | 64,
        /// <summary>Lu, et écrit seulement à la création de l'enregistrement.</summary>
        CREATION = Lecture | 128, Create = CREATION,
        CreationDifferee = 256,
        /// <summary>Écrit à la sauvegarde (avec sa marque).</summary>
        Save = Ecriture | 512,
        /// <summary>Copie lue à part (jamais sauvegardée).</summary>
        CustomRW = Lecture | 1024,
    }

    /// <summary>Valeur de la colonne quarantaine : 0 actif, 1 en quarantaine (supprimé).</summary>
    public enum TypeQuarantaine
    {
        NonPrecise = -1,
        Actif = 0, Correct = Actif, Normal = Actif, aucune = Actif,
        Quarantaine = 1, Supprimer = Quarantaine,
        Annuler = 2,
        QTUpdate = 3,
    }
}
