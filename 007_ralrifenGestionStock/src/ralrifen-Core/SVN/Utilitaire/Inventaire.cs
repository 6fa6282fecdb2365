using System;

namespace norteRo.Sortied.CompteursGestion.Anonymes
{
    /// <summary>État d'un inventaire (invent.state).</summary>
    public enum InventaireStates
    {
        /// <summary>En cours de saisie ou de préparation (saisie sur terminal portable, conversion, préparation en cours).</summary>
        LocalHandheldComputer = 1,
        /// <summary>Préparé : le stock théorique de chaque article à la date de l'inventaire est calculé (invnewarticle).</summary>
        Prepared = 2,
    }

    /// <summary>Les informations d'un inventaire telles que les échangent les terminaux de saisie (MetierInventaire.CompatibleInventaire).</summary>
    [Serializable]
    public class Inventaire
    {
        public string NoInvent = "";
        public string Name = "";
        public DateTime Date;
        public string XMLFilter = "";
        public InventaireStates State;
        public string NoMonnaies = "";
        /// <summary>Numéro multi (entmvt.entmulti) du bon d'ajustement de l'inventaire, "" s'il n'en a pas.</summary>
        public string Ajust_NoEntMulti = "";
    }
}
