using System.Collections.Generic;
using System.Globalization;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// La séquence de photos faite par les importations (009) : ses photos ajoutées par AddPhoto (empreinte MD5 et image) sont écrites
    /// à la Sauvegarde (photo : md5, size, data en base64 ; une photo de même empreinte et taille est reprise) et rangées à la suite
    /// dans la séquence. La séquence qu'elle remplace (SetOldNoSequencePhoto) est mise en quarantaine à la Sauvegarde quand plus
    /// rien d'autre ne la désigne (une seule déclinaison, celle qui prend la nouvelle, et aucun magasin).
    /// </summary>
    public partial class MetierSequencePhoto
    {
        string _OldNoSequencePhoto = "%nil%";
        readonly List<KeyValuePair<string, byte[]>> _NouvellesPhotos = new List<KeyValuePair<string, byte[]>>();

        public void SetOldNoSequencePhoto(string No_SequencePhoto)
        {
            _OldNoSequencePhoto = string.IsNullOrEmpty(No_SequencePhoto) ? "%nil%" : No_SequencePhoto;
        }

        public void AddPhoto(string Md5, byte[] Photo)
        {
            _NouvellesPhotos.Add(new KeyValuePair<string, byte[]>(Md5 ?? "", Photo ?? new byte[0]));
        }

        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            if (_NouvellesPhotos.Count > 0)
            {
                TClassTables Liste = _SequencePhoto.GetTables("listesequencephoto");
                int Index = 0;
                foreach (TClassTable Photo in Liste.A_Afficher)
                    if (Photo["index"] != null && (int)Photo["index"] >= Index) Index = (int)Photo["index"] + 1;
                foreach (KeyValuePair<string, byte[]> Photo in _NouvellesPhotos)
                {
                    object No = ContexteMetier.SQLReader(string.Format(CultureInfo.InvariantCulture,
                        "SELECT no_photo FROM photo WHERE md5 = '{0}' AND size = {1} AND quarantaine = 0 ORDER BY no_photo LIMIT 1", Photo.Key.Replace("'", "''"), Photo.Value.Length));
                    if (No == null)
                        No = long.Parse(ContexteMetier.SendToReplicateur(new InsInsertMagic("photo", new Field("md5", Photo.Key), new Field("size", Photo.Value.Length),
                            new Field("data", System.Convert.ToBase64String(Photo.Value)))).ReturnNo_Interne("photo"), CultureInfo.InvariantCulture);
                    TClassTable Ligne = Liste.AddNewClassTable();
                    Ligne["no_photo"] = System.Convert.ToInt64(No, CultureInfo.InvariantCulture);
                    Ligne["index"] = Index++;
                }
                _NouvellesPhotos.Clear();
            }
            base.Sauvegarde(ContexteMetier, Reload);

            long Ancienne;
            if (long.TryParse(_OldNoSequencePhoto, NumberStyles.Integer, CultureInfo.InvariantCulture, out Ancienne) && _SequencePhoto["no_sequencephoto"] != null
                && Ancienne != (long)_SequencePhoto["no_sequencephoto"])
            {
                object Utilisations = ContexteMetier.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT (SELECT count(*) FROM critmod WHERE no_sequencephoto = {0}) + (SELECT count(*) FROM magasinphoto WHERE no_sequencephoto = {0} AND quarantaine = 0)", Ancienne));
                if (Utilisations != null && System.Convert.ToInt64(Utilisations, CultureInfo.InvariantCulture) <= 1)
                    ContexteMetier.SendToReplicateur(new InstUpdateNoInterne("sequencephoto", new Field("quarantaine", 1), Ancienne.ToString(CultureInfo.InvariantCulture)));
                _OldNoSequencePhoto = "%nil%";
            }
        }
    }
}
