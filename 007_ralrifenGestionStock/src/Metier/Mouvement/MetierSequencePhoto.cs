/*
 * Loads, copies and checks a photo sequence: one sequencephoto row and its listesequencephoto
 * lines, each line pointing to a photo (no_photo) at a position (index). NewClass builds
 * _SequencePhoto, whose construction hook attaches the line tables. Load, Clone and ListCheckData
 * all reach the lines through _SequencePhoto.GetTables("listesequencephoto"). Load keeps only
 * lines not in quarantine, in index order. Clone copies the title and the listed lines into a new
 * instance that shares the same photos.
 */
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase;
using RepMetier;
using TemplateObjet.ParamsControl;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Metier Séquence de photos : une suite ordonnée de photos (sequencephoto, listesequencephoto : no_photo à la position index),
    /// partagée par les déclinaisons (critmod.no_sequencephoto) et les logos des magasins. Une séquence se clone pour qu'une
    /// déclinaison ait la sienne, qui pointe sur les mêmes photos.
    /// </summary>
    public partial class MetierSequencePhoto : CMetier
    {
        private readonly IParamsValues _ParamsValues;
        private TClassTable _SequencePhoto;

        public MetierSequencePhoto(IParamsValues ParamsValues)
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.BackGround;
            _ParamsValues = ParamsValues;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _SequencePhoto = new TClassTable(Parent, new Ref_SequencePhoto(), ContexteCMetier);
            return new TClassTable[] { _SequencePhoto };
        }

        public long GetSequencePhotoNoSequencePhoto()
        {
            return (long)_SequencePhoto["no_sequencephoto"];
        }

        public void Load(ContexteMetier Contexte, string No_SequencePhoto)
        {
            long No;
            // A number that does not parse becomes NULL, and "no_sequencephoto = NULL" matches no
            // row, so the object stays empty; e.g. "12" gives "= 12", while "abc" gives "= NULL".
            string SqlNo = long.TryParse(No_SequencePhoto, NumberStyles.Integer, CultureInfo.InvariantCulture, out No) ? No.ToString(CultureInfo.InvariantCulture) : "NULL";
            Load(Contexte, new ChampWhere("sequencephoto", string.Format("sequencephoto.no_sequencephoto = {0}", SqlNo)),
                new ChampWhere("listesequencephoto", "listesequencephoto.quarantaine = 0", "listesequencephoto.index"));
        }

        /// <summary>Une nouvelle séquence (non enregistrée) avec le libellé et les mêmes photos, aux mêmes positions.</summary>
        public MetierSequencePhoto Clone()
        {
            // The copy takes the same IParamsValues but no no_sequencephoto and no line numbers:
            // only the title and, for each line, its no_photo and index, so both sequences point
            // at the same photo rows.
            MetierSequencePhoto Copie = new MetierSequencePhoto(_ParamsValues);
            Copie._SequencePhoto["libelle"] = _SequencePhoto["libelle"] ?? "";
            TClassTables Photos = Copie._SequencePhoto.GetTables("listesequencephoto");
            foreach (TClassTable Photo in _SequencePhoto.GetTables("listesequencephoto").A_Afficher)
            {
                TClassTable P = Photos.AddNewClassTable();
                P["no_photo"] = Photo["no_photo"];
                P["index"] = Photo["index"];
            }
            return Copie;
        }

        [ErreurAttribut(@"1 : Séquence sans photo")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            int Nb = 0;
            // A single line listed by A_Afficher is enough to clear error 1.
            foreach (TClassTable Photo in _SequencePhoto.GetTables("listesequencephoto").A_Afficher)
                Nb++;
            if (Nb == 0) Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_SequencePhoto : TRefTable
        {
            public Ref_SequencePhoto() : base("sequencephoto")
            {
                EvConstruction += (sender, e) =>
                {
                    // Each sequence row gets its own listesequencephoto child tables, which Load,
                    // Clone, ListCheckData and the partial Sauvegarde read through GetTables.
                    new TClassTables(e.Parent, new Ref_ListeSequencePhoto());
                    e.Parent.SetLecture("libelle", "");
                    // Quarantaine is read-only through this object; the partial Sauvegarde puts an
                    // old sequence in quarantine with a separate update instruction instead.
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                };
            }
        }

        private class Ref_ListeSequencePhoto : TRefTable
        {
            public Ref_ListeSequencePhoto() : base("listesequencephoto")
            {
            }
        }
    }
}
