/*
 * Reads a client as a member row with its client family nested beneath it and that family's
 * address nested beneath the family. The client is loaded either by member number or as the active
 * head of a family. Ref_Membre builds the familleclient table under membre, and Ref_FamilleClient
 * builds adresses under it. Both nested tables are read-only, so the address getters reach the
 * address only through _Membre. ListCheckData reports error 1 when the member's name is empty.
 */
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepMetier;
using TemplateObjet.API;

namespace torbeZo
{
    /// <summary>
    /// Metier Client : un membre (membre) de sa famille client (familleclient), avec l'adresse de la famille (adresses).
    /// </summary>
    public partial class MetierClient : CMetier
    {
        /// <summary>
        /// This is the root of the nested tables. The other partial file also reads it for flag,
        /// ident and the family's key numbers.
        /// </summary>
        private TClassTable _Membre;

        public MetierClient(List<PluginMetier> PluginMetiers = null) : base(PluginMetiers, false)
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
            // Unlike the constructors of the other business objects, this one calls NewMetier
            // itself.
            NewMetier();
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Membre = new TClassTable(Parent, new Ref_Membre(), ContexteCMetier);
            return new TClassTable[] { _Membre };
        }

        /// <summary>
        /// Walks membre, then familleclient, then adresses on every call, so it always reflects the
        /// currently loaded family.
        /// </summary>
        private TClassTable Adresses { get { return _Membre.GetTable("familleclient").GetTable("adresses"); } }

        /// <summary>
        /// A null or non-string value gives "".
        /// </summary>
        private string Adresse(string Champ) { return Adresses[Champ] as string ?? ""; }

        #region Get
        /// <summary>Nom et prénom du membre (« NOM Prénom »), précédés de sa civilité.</summary>
        public string GetMembreFullName()
        {
            // The surname is upper-cased and a null surname becomes "" before formatting. The
            // civility and first name are passed as stored.
            return FormatString.SansChaineVide(_Membre["civilite"] as string, (_Membre["nom"] as string ?? "").ToUpper(), FormatString.StylePrenom(_Membre["prenom"] as string));
        }
        public string GetAdressesAdresse1() { return Adresse("adresse1"); }
        public string GetAdressesAdresse2() { return Adresse("adresse2"); }
        public string GetAdressesAdresse3() { return Adresse("adresse3"); }
        public string GetAdressesCodePostal() { return Adresse("code_postal"); }
        public string GetAdressesVille() { return Adresse("ville"); }
        public string GetAdressesRaisonSociale() { return Adresse("raisonsociale"); }
        /// <summary>
        /// A null country gives 0. Otherwise the value is unboxed as a long.
        /// </summary>
        public long GetAdressesNoPays() { return Adresses["no_pays"] == null ? 0 : (long)Adresses["no_pays"]; }
        #endregion

        /// <summary>Le client de numéro de membre donné.</summary>
        public static MetierClient LoadFromClient(ContexteMetier Contexte, long No_Membre, List<PluginMetier> PluginMetiers = null)
        {
            MetierClient Metier = new MetierClient(PluginMetiers);
            // No_Membre is a long, so the filter text holds only a formatted integer.
            Metier.Load(Contexte, new ChampWhere("membre", string.Format("membre.no_membre = {0}", No_Membre)));
            return Metier;
        }

        /// <summary>Le chef (membre.chef) actif de la famille client donnée.</summary>
        public static MetierClient LoadChefFromFamille(ContexteMetier Contexte, long No_FamilleClient, List<PluginMetier> PluginMetiers = null)
        {
            MetierClient Metier = new MetierClient(PluginMetiers);
            // The filter keeps only members flagged chef whose quarantaine is 0 within the given
            // family.
            Metier.Load(Contexte, new ChampWhere("membre", string.Format("membre.no_familleclient = {0} AND membre.chef AND membre.quarantaine = 0", No_FamilleClient)));
            return Metier;
        }

        [ErreurAttribut(@"1 : Nom du client non défini")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            // This checks the raw column, so both a null name and an empty name count as missing.
            if (string.IsNullOrEmpty(_Membre["nom"] as string)) Erreurs.Add(1);
            return Erreurs;
        }

        #region Ref
        private class Ref_Membre : TRefTable
        {
            public Ref_Membre() : base("membre")
            {
                EvConstruction += (sender, e) =>
                {
                    // Nests the member's client family, one row, under the member.
                    new TClassTable(e.Parent, new Ref_FamilleClient());
                    // Forcing quarantaine to read-only keeps this object from changing the
                    // member's quarantine state.
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                };
            }
        }

        private class Ref_FamilleClient : TRefTable
        {
            /// <summary>
            /// TypeRW.LECTURE makes the family read-only in this object.
            /// </summary>
            public Ref_FamilleClient() : base("familleclient", TypeRW.LECTURE)
            {
                EvConstruction += (sender, e) =>
                {
                    // Nests the family's address under the family, so a member reaches it through
                    // two levels.
                    new TClassTable(e.Parent, new Ref_Adresses());
                };
            }
        }

        private class Ref_Adresses : TRefTable
        {
            /// <summary>
            /// The address is read-only here as well.
            /// </summary>
            public Ref_Adresses() : base("adresses", TypeRW.LECTURE)
            {
            }
        }
        #endregion
    }
}
