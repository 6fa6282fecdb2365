using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Listes;

namespace AvSaisie.Lieur
{
    /// <summary>
    /// Fait d'une colonne d'une liste un lien vers le débit (ticket) dont elle porte le numéro (no_ligvte, la première valeur
    /// de la case) : un clic sur une case non vide ouvre le débit en consultation (IOVentesNF525.Ouvrir).
    /// </summary>
    public class LieurDebit
    {
        readonly BListView _Liste;
        readonly int _Colonne;

        /// <param name="Liste">La liste.</param>
        /// <param name="Colonne">L'index (Columns) de la colonne du numéro de débit.</param>
        /// <param name="Lien">Vrai : la colonne est dessinée comme un lien (bleue, soulignée).</param>
        public LieurDebit(BListView Liste, int Colonne, bool Lien)
        {
            _Liste = Liste;
            _Colonne = Colonne;
            if (Lien && Colonne >= 0 && Colonne < Liste.Columns.Count)
            {
                BColumnHeader c = Liste.Columns[Colonne];
                c.ColForeColor = Color.Blue;
                c.ColFont = new Font(c.ColFont ?? Liste.Font, FontStyle.Underline);
            }
            Liste.MouseClick += Liste_MouseClick;
            Liste.MouseMove += Liste_MouseMove;
        }

        /// <summary>Le numéro de débit de la case de la ligne Ligne, ou null si elle est vide.</summary>
        public long? NoLigVte(int Ligne)
        {
            if (Ligne < 0 || Ligne >= _Liste.Items.Count) return null;
            BListViewItem item = _Liste.Items[Ligne];
            if (item.Noeud || _Colonne >= item.data.Length || item.data[_Colonne] == null) return null;
            object v = item.data[_Colonne].Valeur;
            if (v == null || v is DBNull) return null;
            long no;
            if (v is long) return (long)v;
            if (long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out no)) return no;
            return null;
        }

        void Liste_MouseMove(object sender, MouseEventArgs e)
        {
            int ligne;
            BColumnHeader colonne;
            bool lien = _Liste.CaseSous(e.Location, out ligne, out colonne) && colonne != null && colonne.Index == _Colonne && NoLigVte(ligne).HasValue;
            _Liste.Cursor = lien ? Cursors.Hand : Cursors.Default;
        }

        void Liste_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            int ligne;
            BColumnHeader colonne;
            if (!_Liste.CaseSous(e.Location, out ligne, out colonne) || colonne == null || colonne.Index != _Colonne) return;
            long? no = NoLigVte(ligne);
            if (no.HasValue) IOVentesNF525.Ouvrir(_Liste.FindForm(), no.Value);
        }
    }
}
