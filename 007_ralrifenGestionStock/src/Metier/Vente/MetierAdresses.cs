/*
 * Reads and checks one row of the adresses table. NewClass builds _Adresses, LoadFromAdresses
 * fills it by number, and the Get accessors read its fields, with text fields turning null into
 * "". ListCheckData reports error 1 when both town and postcode are empty, and quarantaine is
 * forced read-only.
 */
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace torbeZo
{
    /// <summary>Metier Adresses : une adresse (table adresses), celle d'une famille client ou d'un destinataire de facture.</summary>
    public partial class MetierAdresses : CMetier
    {
        private TClassTable _Adresses;

        public MetierAdresses()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Adresses = new TClassTable(Parent, new Ref_Adresses(), ContexteCMetier);
            return new TClassTable[] { _Adresses };
        }

        /// <summary>
        /// A null or non-string field gives "", so the text Gets and ListCheckData never see null.
        /// </summary>
        private string Champ(string Nom) { return _Adresses[Nom] as string ?? ""; }

        #region Get
        public string GetAdressesAdresse1() { return Champ("adresse1"); }
        public string GetAdressesAdresse2() { return Champ("adresse2"); }
        public string GetAdressesAdresse3() { return Champ("adresse3"); }
        public string GetAdressesCodePostal() { return Champ("code_postal"); }
        public string GetAdressesVille() { return Champ("ville"); }
        public string GetAdressesRaisonSociale() { return Champ("raisonsociale"); }
        /// <summary>
        /// The value is unboxed directly, so a missing country stays null rather than becoming 0.
        /// </summary>
        public long? GetAdressesNoPays() { return (long?)_Adresses["no_pays"]; }
        #endregion

        /// <summary>L'adresse de ce numéro (vide si elle n'existe pas : IsCreation).</summary>
        public static MetierAdresses LoadFromAdresses(ContexteMetier Contexte, long No_Adresses)
        {
            MetierAdresses Metier = new MetierAdresses();
            // When no row has this number, the object stays empty, so IsCreation is true and the
            // partial Sauvegarde inserts instead of updating.
            Metier.Load(Contexte, No_Adresses);
            return Metier;
        }

        [ErreurAttribut(@"1 : Adresse sans ville ni code postal")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            // Both fields must be empty for the error; an address with code_postal "75001" and
            // ville "" passes.
            if (GetAdressesVille() == "" && GetAdressesCodePostal() == "") Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_Adresses : TRefTable
        {
            public Ref_Adresses() : base("adresses")
            {
                EvConstruction += (sender, e) => e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
            }
        }
    }
}
