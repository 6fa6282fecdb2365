using System.Collections.Generic;
using Filters;
using IOLicence;
using RepGestionSQL;

namespace RepGestionBase
{
    /// <summary>
    /// Le site où le contexte travaille et ce que l'utilisateur y voit.
    ///
    /// Les numéros internes et les codes portent le numéro de nœud (NUR) de la base qui les a créés ; le serveur central (TLR) a le
    /// NUR 0 (la ligne « aucun » 16384 = (1 &lt;&lt; 14) | 0 y est créée) et une base installée seule n'a pas de NUR (-1) : elle est son
    /// propre serveur central. Une base de magasin (NUR &gt; 0) ne tient que les magasins qu'elle a créés (segmentation) ; sur le
    /// serveur central, et donc sur une installation à une seule base, il n'y a pas de segmentation. Un NUR illisible (-2) n'est
    /// ni le serveur central ni un magasin identifié : les traitements réservés au serveur central y sont refusés.
    /// </summary>
    public partial class ContexteMetier
    {
        /// <summary>Vrai sur le serveur central (NUR 0) et sur une base sans NUR (installation à une seule base).</summary>
        public bool IsTLR
        {
            get
            {
                int Nur = NUR;
                return Nur == 0 || Nur == -1;
            }
        }

        /// <summary>Vrai si l'utilisateur a le droit d'administration (CSTRights.Admin) ; le serveur, qui a tous les droits, l'a.</summary>
        public bool IsAdmin
        {
            get { return Rights != null && Rights.ContainsAll(CSTRights.Admin); }
        }

        /// <summary>Vrai sur une base de magasin : elle ne tient (et l'utilisateur n'y voit) que les magasins de MagasinsSegmentation.</summary>
        public bool IsSegmentation
        {
            get { return !IsTLR; }
        }

        List<long> _MagasinsSegmentation;

        /// <summary>
        /// Les magasins que tient la base de magasin : ceux qu'elle a créés (no_magasin &amp; 16383 = NUR), hors quarantaine ;
        /// vide sur le serveur central (pas de segmentation).
        /// </summary>
        public List<long> MagasinsSegmentation
        {
            get
            {
                if (_MagasinsSegmentation == null)
                {
                    List<long> Magasins = new List<long>();
                    if (IsSegmentation && NUR > 0)
                        SQLReader(string.Format("SELECT no_magasin FROM magasin WHERE quarantaine = 0 AND (no_magasin & {0}) = {1} ORDER BY no_magasin",
                            (1 << Replication.Replicateur.BitsNUR) - 1, NUR), Ligne => Magasins.Add(Ligne.DataReader.GetInt64(0)));
                    _MagasinsSegmentation = Magasins;
                }
                return _MagasinsSegmentation;
            }
        }

        /// <summary>Le magasin où l'utilisateur travaille (UserParams.No_Magasin), "" s'il n'en a pas.</summary>
        public string RepNoMagasin
        {
            get { return UserParams == null ? "" : UserParams.No_Magasin ?? ""; }
        }

        /// <summary>Un filtre (vide) pour l'utilisateur du contexte, sur le pool du contexte.</summary>
        public UserFilterComponent CreateFilter()
        {
            return new UserFilterComponent(Pool, UserParams, "");
        }

        /// <summary>Le pool d'origine (sous les connexions directes), null si le contexte n'en a pas.</summary>
        internal SqlConnectionsPool PoolOrigine
        {
            get
            {
                ISqlConnectionsPool P = Pool;
                while (P is SqlDirectConnection) P = ((SqlDirectConnection)P).BasePooler;
                return P as SqlConnectionsPool;
            }
        }
    }
}
