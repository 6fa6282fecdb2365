using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LoadResources;
using logger;
using norteRo;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet;
using torbeZo;

namespace ralrifen_Ventes
{
    public partial class MetierDebit
    {
        #region Client
        /// <summary>Vrai si un client (carte ou membre) est attaché au débit.</summary>
        public bool IsCarte() { return _MetierCarteClient != null; }
        /// <summary>Vrai si le client attaché est un membre connu.</summary>
        public bool IsMembre() { return _MetierCarteClient != null && _MetierCarteClient.GetCarteClientNoMembre() != null; }

        /// <summary>Les cartes d'une carte, d'un membre ou d'une famille (un membre sans carte sous une carte pas encore écrite).</summary>
        public List<MetierCarteClient> LoadFromCarteClient(ContexteMetier Contexte, long? No_Carte = null, long? No_Membre = null, long? No_FamilleClient = null)
        {
            return MetierCarteClient.LoadFromCarteClient(Contexte, No_Carte, No_Membre, No_FamilleClient);
        }

        /// <summary>
        /// Trie les cartes pour la vente : Bloque, celles dont le type ne vaut que dans certains magasins dont celui-ci ; Valide, les
        /// autres cartes valables ici à la date de vente ; Invalide, les cartes périmées ou qui ne valent pas dans ce magasin.
        /// </summary>
        public void TriDesCarte(ContexteMetier Contexte, List<MetierCarteClient> Cartes, out List<MetierCarteClient> Bloque, out List<MetierCarteClient> Valide, out List<MetierCarteClient> Invalide)
        {
            Bloque = new List<MetierCarteClient>();
            Valide = new List<MetierCarteClient>();
            Invalide = new List<MetierCarteClient>();
            if (Cartes == null) return;
            long Magasin = _MetierJourneeVente.GetEntVteNoMagasin();
            DateTime Date = _MetierJourneeVente.GetEntVteDateVte();
            foreach (MetierCarteClient C in Cartes)
            {
                if (C.IsPerimee(Date) || !C.MetierTypeCarteClient.IsMagasin(Magasin)) Invalide.Add(C);
                else if (C.MetierTypeCarteClient.GetMagasins().Count > 0) Bloque.Add(C);
                else Valide.Add(C);
            }
        }

        /// <summary>Attache la carte (le client) au débit, avec ses comptes, bons et cartes prépayées ; null retire le client.</summary>
        public void AddCarte(ContexteMetier Contexte, MetierCarteClient MetierCarteClient)
        {
            _AttacheCarte(Contexte, MetierCarteClient, true);
        }

        private void _AttacheCarte(ContexteMetier Contexte, MetierCarteClient Carte, bool Nouvelle)
        {
            // La même carte reprise (sa fiche modifiée) garde ses cadeaux ; une autre carte perd ceux de la précédente et leurs remises.
            bool Meme = Carte != null && _MetierCarteClient != null && Carte.GetCarteClientNoCarte() == _MetierCarteClient.GetCarteClientNoCarte();
            _MetierCarteClient = Carte;
            _Comptes = null;
            _LBons = null;
            _LCPCarte = null;
            if (Nouvelle && !Meme)
            {
                _CadeauxChoisis.Clear();
                foreach (ModReg M in _ModRegs.Where(M => M.IsRemise && M.Donnee == RemiseCadeau).ToList()) M.Remove();
            }
            if (Carte == null)
            {
                RecalculRemisesAuto();
                return;
            }
            DateTime Date = _MetierJourneeVente.GetEntVteDateVte();
            long? No_Membre = Carte.GetCarteClientNoMembre();
            _Comptes = new EnComptes(Date);
            _LBons = new List<OBon>();
            _LCPCarte = new List<MetierCPCarte>();
            if (No_Membre != null)
            {
                int Masque = (int)ComportementReglement.ExceptionJustificatif;
                List<EnCompte> Lus = new List<EnCompte>();
                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT e.date_vte, mo.rg, r.type_reg, r.libelle, mo.date_dif, r.flag FROM modreg AS mo JOIN ligvte AS l ON (l.no_ligvte = mo.no_ligvte) " +
                    "JOIN entvte AS e ON (e.no_entvte = l.no_entvte) JOIN reglement AS r ON (r.no_reglement = mo.no_reglement) " +
                    "WHERE l.no_membre = {0} AND mo.quarantaine = 0 AND l.quarantaine = 0 AND l.flag & 1 = 0 AND NOT l.annulation AND l.no_ligvteann IS NULL " +
                    "AND (r.flag & {1} IN ({2}, {3}, {4}, {5}) OR r.flag & {6} = {6}) ORDER BY e.date_vte DESC, mo.no_modreg DESC",
                    No_Membre.Value, Masque, (int)ComportementReglement.Avoir, (int)ComportementReglement.Credit, (int)ComportementReglement.Arrhes,
                    (int)ComportementReglement.Acompte, (int)ComportementReglement.ChequeDif), L =>
                    Lus.Add(new EnCompte
                    {
                        Date_Vte = L.DataReader.GetDateTime(0),
                        Rg = L.DataReader.GetDecimal(1),
                        Type_Reg = L.DataReader.GetString(2),
                        Libelle = L.DataReader.GetString(3),
                        Date_dif = L.DataReader.IsDBNull(4) ? DateTime.MinValue : L.DataReader.GetDateTime(4),
                        ComportementReglement = (MetierJourneeVente.ApiReglement.eComportementReglement)Convert.ToInt32(L.DataReader.GetValue(5), CultureInfo.InvariantCulture),
                    }));
                foreach (EnCompte C in Lus) _Comptes.Add(C);

                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT b.no_bon, c.code, b.type_bon, b.montant, b.p100, b.date_validite, b.date_emis FROM bon AS b JOIN code AS c ON (c.no_code = b.no_code) " +
                    "WHERE b.no_membre = {0} AND b.quarantaine = 0 AND b.n_retour = 0 AND (b.date_validite IS NULL OR b.date_validite >= '{1}') AND b.date_emis <= '{2}' " +
                    "AND (b.no_monnaies IS NULL OR b.no_monnaies = {3}) ORDER BY b.date_validite NULLS LAST, b.no_bon",
                    No_Membre.Value, StringSQL.FormatSQLDate(Date.AddMonths(-1)), StringSQL.FormatSQLDate(Date), _MetierJourneeVente.GetNoMonnaies() ?? 0), L =>
                    _LBons.Add(new OBon
                    {
                        No_Bon = L.DataReader.GetInt64(0),
                        Code = L.DataReader.GetString(1).Trim(),
                        TypeBon = (TType_Bon)L.DataReader.GetInt32(2),
                        Montant = L.DataReader.GetDecimal(3),
                        P100 = L.DataReader.IsDBNull(4) ? (decimal?)null : L.DataReader.GetDecimal(4),
                        Date_Validite = L.DataReader.IsDBNull(5) ? DateTime.MaxValue : L.DataReader.GetDateTime(5),
                        Date_Emis = L.DataReader.IsDBNull(6) ? DateTime.MinValue : L.DataReader.GetDateTime(6),
                    }));

                List<long> Cartes = new List<long>();
                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_cpcarte FROM cpcarte WHERE no_membre = {0} AND vendue AND NOT verrou AND quarantaine = 0 ORDER BY no_cpcarte", No_Membre.Value),
                    L => Cartes.Add(L.DataReader.GetInt64(0)));
                foreach (long No in Cartes) _LCPCarte.Add(MetierCPCarte.LoadFromCPCarte(Contexte, No));
            }
            RecalculRemisesAuto();
        }
        #endregion

        #region Fidélité
        private bool IsRFActive { get { return Bool(_LigVte, "rfactive"); } }

        /// <summary>Vrai si la carte est valable pour la vente : écrite, pas périmée, valable dans ce magasin.</summary>
        public bool IsCarteValide()
        {
            return _MetierCarteClient != null && _MetierCarteClient.IsCarteExistante() && !_MetierCarteClient.IsPerimee(_MetierJourneeVente.GetEntVteDateVte())
                && _MetierCarteClient.MetierTypeCarteClient.IsMagasin(_MetierJourneeVente.GetEntVteNoMagasin());
        }

        /// <summary>Vrai si la carte attachée n'est pas valable ici alors que la fidélisation est active.</summary>
        public bool IsErreurFid()
        {
            return _MetierCarteClient != null && _MetierCarteClient.IsCarteExistante() && IsRFActive && !IsCarteValide();
        }

        /// <summary>La remise de carte qu'aurait le débit (carte de remise valable), 0 sinon.</summary>
        private decimal _RemiseCarte()
        {
            if (!IsCarteValide() || _MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte != TypeCarte.Remise) return 0m;
            decimal P100 = _MetierCarteClient.GetCarteClientPRemise();
            return Arrondi(_DetVtes.Where(D => D.RemiseAutoArticle == 0m).Sum(D => D.PVT) * P100 / 100m);
        }

        /// <summary>Vrai si la remise de fidélité est appliquée ; FidEuro : son montant.</summary>
        public bool IsFidActive(ref decimal FidEuro)
        {
            ModReg R = RechercherRemise(ComportementReglement.Carte);
            if (R == null || !IsRFActive) return false;
            FidEuro = R.Rg;
            return true;
        }

        /// <summary>Vrai si la remise de fidélité pourrait s'appliquer mais est désactivée ; FidEuro : le montant qu'elle aurait.</summary>
        public bool IsFidDesActive(ref decimal FidEuro)
        {
            if (IsRFActive) return false;
            decimal Remise = _RemiseCarte();
            if (Remise == 0m) return false;
            FidEuro = Remise;
            return true;
        }

        /// <summary>Active la remise de fidélité de la carte.</summary>
        public void RFActive()
        {
            _LigVte["rfactive"] = true;
            RecalculRemisesAuto();
        }

        /// <summary>Désactive la remise de fidélité de la carte.</summary>
        public void RFDesactive()
        {
            _LigVte["rfactive"] = false;
            RecalculRemisesAuto();
        }

        /// <summary>Recalcule la remise de la carte du client (carte de remise valable, fidélisation active) sur les lignes du débit, sauf d'une vente internet (prix du site).</summary>
        public void RecalculRemisesAuto()
        {
            if (_Signe || _MetierJourneeVente == null) return;
            ModReg Existante = _ModRegs.FirstOrDefault(M => M.IsRemiseAuto);
            decimal Remise = IsRFActive && (Int64Flag & 4) == 0 ? _RemiseCarte() : 0m;
            if (Remise == 0m)
            {
                if (Existante != null) Existante.Remove();
                return;
            }
            if (Existante == null)
            {
                MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(ComportementReglement.Carte | ComportementReglement.PourcentageRemise);
                if (R == null) return;
                Existante = _NouveauReglement(R);
            }
            Existante.SetMontant(Remise);
            Existante.Table["p100"] = _MetierCarteClient.GetCarteClientPRemise() / 100m;
        }

        /// <summary>Les points que la vente fait gagner (cartes à points valables, fidélisation active).</summary>
        private int _PointsGagnes()
        {
            if (!IsCarteValide() || !IsRFActive) return 0;
            MetierTypeCarteClient.OptionPoint Points = _MetierCarteClient.MetierTypeCarteClient.GetOptionPoint();
            if (Points == null) return 0;
            TDeclancheur Declencheur = _MetierCarteClient.MetierTypeCarteClient.GetOptionFidelite();
            if (Declencheur.Passage) return _DetVtes.Any(D => D.QT_Vte > 0) ? 1 : _No_Annule != null ? -1 : 0;
            if (Declencheur.Article) return _DetVtes.Sum(D => D.QT_Vte);
            return (int)Math.Truncate((GetTotalDetail() - GetTotalReg(ComportementReglement.PourcentageRemise)) * Points.PointParEuro);
        }

        /// <summary>Points de la carte avec ceux que la vente fait gagner, moins ceux des cadeaux choisis.</summary>
        public int GetTotalPoint()
        {
            if (_MetierCarteClient == null) return 0;
            return _MetierCarteClient.GetCarteClientPoints() + _PointsGagnes() - GetTotalPointUse();
        }

        /// <summary>Points pris par les cadeaux choisis dans la vente.</summary>
        public int GetTotalPointUse()
        {
            return _CadeauxChoisis.Where(C => C.Point > 0).Sum(C => C.Point);
        }

        /// <summary>Les cadeaux que la carte propose (au seuil de points de son type).</summary>
        public List<MetierCarteClient.InfoCadeaux> GetCadeaux()
        {
            List<MetierCarteClient.InfoCadeaux> Cadeaux = new List<MetierCarteClient.InfoCadeaux>();
            if (!IsCarteValide()) return Cadeaux;
            MetierTypeCarteClient Type = _MetierCarteClient.MetierTypeCarteClient;
            MetierTypeCarteClient.OptionPoint Points = Type.GetOptionPoint();
            if (Points == null || Points.MinPoint <= 0) return Cadeaux;
            TDeclancheur Declencheur = Type.GetOptionFidelite();
            if (Points.MontantCadeau != 0m)
                Cadeaux.Add(new MetierCarteClient.InfoCadeaux
                {
                    Montant = Points.MontantCadeau,
                    cheque = Declencheur.BonCadeau,
                    Point = Points.MinPoint,
                    Libelle = LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(), Declencheur.BonCadeau ? "Bon cadeau de {0:c}" : "Remise de {0:c}", Points.MontantCadeau),
                });
            if (Type.GetTypeCarteP100() != 0m && Type.GetOptionCarte().ActionCarte != TypeCarte.Remise)
                Cadeaux.Add(new MetierCarteClient.InfoCadeaux
                {
                    Pourcentage = Type.GetTypeCarteP100() / 100m,
                    cheque = Declencheur.BonCadeau,
                    Point = Points.MinPoint,
                    Libelle = LoadPack.StringFormat("Remise de {0} %", Type.GetTypeCarteP100()),
                });
            return Cadeaux;
        }

        /// <summary>Vrai si la vente donne un bon ou une remise de cadeau.</summary>
        public bool IsBonCadeaux() { return _CadeauxChoisis.Any(C => C.Montant != null || C.Pourcentage != null); }
        public decimal GetTotalMontanBonCadeaux() { return _CadeauxChoisis.Where(C => C.Montant != null).Sum(C => C.Montant.Value); }
        public decimal GetTotalP100BonCadeaux() { return _CadeauxChoisis.Where(C => C.Pourcentage != null).Sum(C => C.Pourcentage.Value); }
        public int GetTotalArticleCadeaux() { return _CadeauxChoisis.Count(C => !string.IsNullOrEmpty(C.code_barre)); }

        /// <summary>
        /// Donne un cadeau de la carte : un article offert (code_barre), une remise immédiate ou, avec cheque, un bon de remise émis à
        /// l'enregistrement. Un cadeau vide annule les bons et remises de cadeau. Rend la ligne de l'article offert (sinon null).
        /// </summary>
        public DetVte AddCadeaux(ContexteMetier Contexte, MetierCarteClient.InfoCadeaux InfoCadeau)
        {
            if (InfoCadeau == null || InfoCadeau.IsVide)
            {
                _CadeauxChoisis.RemoveAll(C => C.Montant != null || C.Pourcentage != null);
                foreach (ModReg M in _ModRegs.Where(M => M.IsRemise && M.Donnee == RemiseCadeau).ToList()) M.Remove();
                return null;
            }
            if (InfoCadeau.Point > 0 && InfoCadeau.Point > GetTotalPoint())
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("La carte n'a pas assez de points ({0}) pour ce cadeau ({1})", GetTotalPoint(), InfoCadeau.Point));
            _CadeauxChoisis.Add(InfoCadeau);
            if (!string.IsNullOrEmpty(InfoCadeau.code_barre))
                return AddDetail(Contexte, InfoCadeau.code_barre.Trim(), QueVeuxTu.TAction.Offerts, 1, null);
            if (!InfoCadeau.cheque)
            {
                MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(ComportementReglement.PourcentageRemise, TypeReglement.Remise)
                    ?? _MetierJourneeVente.GetReglement(ComportementReglement.PourcentageRemise);
                if (R != null)
                {
                    ModReg M = _NouveauReglement(R);
                    if (InfoCadeau.Montant != null) M.SetMontant(InfoCadeau.Montant.Value);
                    else M.SetP100Remise(InfoCadeau.Pourcentage.Value);
                    M.SetDonnee(RemiseCadeau);
                }
            }
            return null;
        }

        internal const string RemiseCadeau = "#cadeau";
        #endregion

        #region Bons
        /// <summary>
        /// Reprend le bon en règlement : le mode de règlement de son genre, pour son montant (ou son pourcentage du débit) dans la limite du
        /// reste à payer. Null si le bon n'est pas dans la monnaie de la journée ou si aucun mode ne le reprend.
        /// </summary>
        public ModReg AddBonModReg(ContexteMetier Contexte, long No_Bon)
        {
            MetierBon Bon = MetierBon.LoadFromBon(Contexte, No_Bon);
            if (Bon.IsCreation()) return null;
            if (Bon.GetBonNoMonnaies() != null && _MetierJourneeVente.GetNoMonnaies() != null && Bon.GetBonNoMonnaies() != _MetierJourneeVente.GetNoMonnaies()) return null;
            MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(Bon.GetTypeReglementBon() | ComportementReglement.Bon)
                ?? _MetierJourneeVente.GetReglement(Bon.GetTypeReglementBon());
            if (R == null) return null;
            decimal EnDevise = 0m;
            decimal Montant = Bon.GetMontant(GetResteAPayer(), ref EnDevise, 2, false);
            ModReg M = _NouveauReglement(R);
            M.SetBon(Bon);
            M.SetMontant(Montant);
            if (Bon.IsPourcentage()) M.Table["p100"] = Bon.GetBonP100() / 100m;
            if (!IsCarte() && Bon.GetBonNoMembre() != null)
            {
                List<MetierCarteClient> Cartes = MetierCarteClient.LoadFromCarteClient(Contexte, No_Membre: Bon.GetBonNoMembre());
                if (Cartes.Count == 1) AddCarte(Contexte, Cartes[0]);
            }
            return M;
        }

        /// <summary>Les bons émis par ce débit (avoirs, bons cadeaux), après son enregistrement.</summary>
        public List<MetierBon> GetBonDebit(ContexteMetier Contexte)
        {
            List<MetierBon> Bons = new List<MetierBon>();
            if (GetLigVteNoLigVte() == null) return Bons;
            List<long> Nos = new List<long>();
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_bon FROM bon WHERE no_ligvte = {0} AND quarantaine = 0 ORDER BY no_bon", GetLigVteNoLigVte().Value),
                L => Nos.Add(L.DataReader.GetInt64(0)));
            foreach (long No in Nos) Bons.Add(MetierBon.LoadFromBon(Contexte, No));
            return Bons;
        }
        #endregion

        #region Cartes prépayées
        /// <summary>Vrai si la carte prépayée est déjà dans le débit (vendue, payée ou rechargée).</summary>
        public bool IsCPCarteExiste(long No_CPCarte)
        {
            return _ModRegs.Any(M => M.No_CPCarte == No_CPCarte) || _DetVtes.Any(D => D.No_CPCarte == No_CPCarte || (D.GetCPCarte() != null && D.GetCPCarte().GetCPCarteNoCPCarte() == No_CPCarte));
        }

        /// <summary>Vrai si la carte prépayée de ce code est déjà dans le débit.</summary>
        public bool IsCPCarteExiste(string Code)
        {
            return _ModRegs.Any(M => M.MetierCPCarte != null && string.Equals(M.MetierCPCarte.GetCodeCode(), Code, StringComparison.OrdinalIgnoreCase))
                || _DetVtes.Any(D => D.GetCPCarte() != null && string.Equals(D.GetCPCarte().GetCodeCode(), Code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Vend la carte prépayée (pas encore vendue) : une ligne de l'article de son type (sinon sans article), sa valeur à saisir.</summary>
        public DetVte AddCPCarte(ContexteMetier Contexte, QueVeuxTu.RetourCarteInterne CarteInterne)
        {
            MetierCPCarte Carte = MetierCPCarte.LoadFromCPCarte(Contexte, CarteInterne.No_CP_Carte.Value);
            DetVte Ligne = _NouvelleLigne(Contexte);
            long? No_Critmod = Carte.MetierCPParam.GetNoCritMod();
            long? No_LibTaille = null;
            if (No_Critmod != null)
            {
                object Taille = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_libtaille FROM critcode WHERE no_critmod = {0} AND quarantaine = 0 ORDER BY no_libtaille LIMIT 1", No_Critmod.Value));
                if (Taille != null) No_LibTaille = Convert.ToInt64(Taille, CultureInfo.InvariantCulture);
            }
            Ligne.Table["no_cpcarte"] = Carte.GetCPCarteNoCPCarte().Value;
            Ligne.InitialiserArticle(Contexte, No_Critmod, No_LibTaille, Carte.GetCodeCode(), QueVeuxTu.TAction.Aucune, 1, Carte.GetCPCarteValeur() > 0m ? Carte.GetCPCarteValeur() : (decimal?)null);
            Ligne.Table["libelle"] = LoadPack.StringFormat("Carte prépayée {0} {1}", Carte.MetierCPParam.GetLibelle(), Carte.GetCodeCode()).Trim();
            return Ligne;
        }

        /// <summary>Paie avec la carte prépayée (vendue) : sa valeur dans la limite du reste à payer.</summary>
        public ModReg AddRegCPCarte(ContexteMetier Contexte, QueVeuxTu.RetourCarteInterne CarteInterne)
        {
            MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(ComportementReglement.CarteClient) ?? _MetierJourneeVente.GetReglement(ComportementReglement.Aucun, TypeReglement.AnonymatMag);
            if (R == null)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.Translate("Aucun mode de règlement ne reprend les cartes prépayées"));
            MetierCPCarte Carte = MetierCPCarte.LoadFromCPCarte(Contexte, CarteInterne.No_CP_Carte.Value);
            ModReg M = _NouveauReglement(R);
            M.SetCPCarte(Carte);
            M.SetMontant(Math.Max(0m, Math.Min(Carte.GetCPCarteValeur(), GetResteAPayer())));
            return M;
        }

        /// <summary>Recharge la carte prépayée de ce code : un règlement de recharge dont le montant est à saisir.</summary>
        public ModReg AddRechargeCPCarte(ContexteMetier Contexte, string Code)
        {
            MetierCPCarte Carte = MetierCPCarte.LoadFromCode(Contexte, Code);
            if (Carte == null)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("La carte prépayée {0} n'existe pas", Code));
            if (!Carte.MetierCPParam.OptionCP.Rechargeable || !Carte.GetCPCarteVendue())
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("La carte prépayée {0} ne se recharge pas", Code));
            MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(ComportementReglement.Recharge);
            if (R == null)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.Translate("Aucun mode de règlement ne recharge les cartes prépayées"));
            ModReg M = _NouveauReglement(R);
            M.SetCPCarte(Carte);
            M.SetMontant(0m);
            return M;
        }
        #endregion

        #region Commandes clients (prépaiements)
        /// <summary>Un prépaiement pris en compte par la vente.</summary>
        internal const string PreDebit = "###PREDEBIT###";

        /// <summary>
        /// Les règlements des commandes clients reprises (si_modreg pas encore pris en compte) : leur total et la date du dernier.
        /// </summary>
        private decimal _PrepaiementCommandes(out DateTime DernierReglement)
        {
            decimal Total = 0m;
            DateTime Dernier = DateTime.MinValue;
            if (_CdeClis.Count > 0)
            {
                ContexteMetier Ctx = Contexte;
                if (Ctx.SQLReader("SELECT to_regclass('si_modreg')::text") != null)
                    Ctx.SQLReader(string.Format(CultureInfo.InvariantCulture,
                        "SELECT COALESCE(SUM(rg), 0), MAX(date_reg) FROM si_modreg WHERE no_si_entcdecli IN ({0}) AND prisencompte = 0 AND quarantaine = 0",
                        string.Join(",", _CdeClis.Select(C => C.ToString(CultureInfo.InvariantCulture)))), L =>
                    {
                        Total = L.DataReader.GetDecimal(0);
                        if (!L.DataReader.IsDBNull(1)) Dernier = L.DataReader.GetDateTime(1);
                    });
            }
            DernierReglement = Dernier;
            return Total;
        }

        /// <summary>Vrai si le débit reprend des commandes clients déjà (en partie) payées.</summary>
        public bool IsPreDebit()
        {
            DateTime Dernier;
            return _PrepaiementCommandes(out Dernier) > 0m;
        }

        /// <summary>La date jusqu'à laquelle le prépaiement des commandes vaut : un an après leur dernier règlement.</summary>
        public DateTime TaDatePayement
        {
            get
            {
                DateTime Dernier;
                _PrepaiementCommandes(out Dernier);
                return Dernier == DateTime.MinValue ? DateTime.MinValue : Dernier.AddYears(1);
            }
        }

        /// <summary>Ajoute (ou ajuste) le règlement du mode de ce code (le nom de la valeur) pour le prépaiement des commandes, dans la limite du reste à payer.</summary>
        public ModReg AddPayement(Enum Type)
        {
            DateTime Dernier;
            decimal Prepaiement = _PrepaiementCommandes(out Dernier);
            // Un seul règlement de ce mode : repris à chaque ligne de commande ajoutée, il suit ce qui reste à payer.
            List<ModReg> Deja = GetAllPayements(Type);
            decimal Montant = Math.Max(0m, Math.Min(Prepaiement, GetResteAPayer() + (Deja.Count > 0 ? Deja[0].Rg : 0m)));
            if (Deja.Count == 0) return AddModReg(Type.ToString(), Montant);
            Deja[0].SetMontant(Montant);
            return Deja[0];
        }

        /// <summary>Marque payés (Reference dans leur donnée) les règlements du mode de ce code ; à l'enregistrement, les prépaiements des commandes sont pris en compte.</summary>
        public void SetPaid(Enum Type, string Reference)
        {
            foreach (ModReg M in GetAllPayements(Type))
                if (M.Donnee != Reference) M.SetDonnee(Reference);
        }
        #endregion

        #region Annulation et modification
        /// <summary>Annule le ticket : ticket d'annulation signé (copie en négatif, motif) et ticket marqué annulé.</summary>
        internal void Annuler(ContexteMetier Contexte, string Motif)
        {
            Contexte.Transaction(true);
            try
            {
                _Annuler(Contexte, Motif, 0);
                Contexte.Commit();
            }
            catch
            {
                Contexte.RollBack();
                throw;
            }
            _JournaliserAnnulation(Contexte, Motif);
        }

        /// <summary>Devient le ticket d'annulation de ce ticket et s'enregistre (dans la transaction ouverte). N_DebitReserve : un numéro de débit à ne pas prendre.</summary>
        internal void _Annuler(ContexteMetier Contexte, string Motif, long N_DebitReserve)
        {
            if (!_Signe)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.Translate("Seul un ticket enregistré s'annule"));
            if (IsAnnule() || _No_Annule != null)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le ticket {0} est déjà annulé ou est une annulation", GetCodeTicket()));
            long Origine = GetLigVteNoLigVte().Value;
            long N_Debit = _MetierJourneeVente.CalculMaxDebit(Contexte);
            if (N_Debit == N_DebitReserve) N_Debit += 1L << 14;
            CloneNew();
            _LigVte["n_debit"] = N_Debit;
            _LigVte["no_ligvteann"] = Origine;
            _LigVte["no_ligvtemodif"] = null;
            _LigVte["libelle"] = Motif ?? "";
            _LigVte.SetLecture("signature", null);
            _LigVte.SetLecture("annulation", false);
            _LigVte["heure"] = null;
            foreach (DetVte D in _DetVtes)
            {
                decimal Remise = D.Remise;
                D.Table["qt_vte"] = -D.QT_Vte;
                D.Table["pvt"] = -D.PVT;
                D.Table["remise"] = -Remise;
                D.Table["remiseauto"] = -D.RemiseAutoArticle;
                D.Table["heure"] = null;
            }
            foreach (ModReg M in _ModRegs)
            {
                M.Table["rg"] = -M.Rg;
                M.Table["devise"] = -M.Devise;
                M.Table["tpe"] = false;
            }
            _Signe = false;
            _No_Annule = Origine;
            _No_Origine = null;
            _CadeauxChoisis.Clear();
            _EnPause = false;
            _Preparer(false);
            base.Sauvegarde(Contexte, true);
            _Signe = true;
        }

        /// <summary>Journalise l'annulation, une fois la transaction validée (le numéro du ticket d'annulation n'est connu qu'alors).</summary>
        internal void _JournaliserAnnulation(ContexteMetier Contexte, string Motif)
        {
            object Signee = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT signature FROM ligvte WHERE no_ligvte = {0}", GetLigVteNoLigVte() ?? 0));
            _LigVte.SetLecture("signature", Signee);
            Contexte.Logs.Info(LoadPack.StringFormat("Ticket {0} annulé ({1}) par le ticket {2}", Signature.FormatNF525DocumentTicket(_No_Annule ?? 0), Motif, GetCodeTicket()));
        }

        /// <summary>Devient un débit neuf, copie de ce ticket, qui le remplacera (annuler et modifier).</summary>
        internal MetierDebit CloneModification(ContexteMetier Contexte, long N_Debit, string Motif)
        {
            if (!_Signe)
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.Translate("Seul un ticket enregistré s'annule et se modifie"));
            long Origine = GetLigVteNoLigVte().Value;
            foreach (ModReg M in _ModRegs)
            {
                if (M.No_CPCarte != null)
                {
                    decimal Pris;
                    _CartesOrigine.TryGetValue(M.No_CPCarte.Value, out Pris);
                    _CartesOrigine[M.No_CPCarte.Value] = Pris + M.Rg;
                }
                if (M.No_Bon != null) _BonsOrigine.Add(M.No_Bon.Value);
            }
            foreach (ModReg R in _ModRegs.Where(M => M.IsRendu).ToList()) _ModRegs.Remove(R);
            CloneNew();
            foreach (TClassTable T in _TModRegs)
                if (Str(T, "donnee") == ModReg.Rendu) T.Delete();
            _LigVte["n_debit"] = N_Debit;
            _LigVte["no_ligvtemodif"] = Origine;
            _LigVte["no_ligvteann"] = null;
            _LigVte.SetLecture("signature", null);
            _LigVte.SetLecture("annulation", false);
            _LigVte["heure"] = null;
            foreach (DetVte D in _DetVtes) D.Table["heure"] = null;
            foreach (ModReg M in _ModRegs) M.Table["tpe"] = false;
            _Signe = false;
            _No_Origine = Origine;
            _MotifOrigine = Motif ?? "";
            _Contexte = Contexte;
            return this;
        }
        #endregion

        #region Effets d'un ticket
        /// <summary>Les écritures qu'un ticket validé entraîne (même transaction que lui) ; No : le numéro du ticket.</summary>
        private void _Effets(Instructions Ins, MagicField No)
        {
            int Signe = _No_Annule != null ? -1 : 1;
            DateTime Date = _MetierJourneeVente.GetEntVteDateVte();
            string NoMagasin = _MetierJourneeVente.GetEntVteNoMagasin().ToString(CultureInfo.InvariantCulture);
            long? No_Membre = _MetierCarteClient == null ? null : _MetierCarteClient.GetCarteClientNoMembre();

            // Ticket d'annulation : le ticket annulé, et ses bons émis.
            if (_No_Annule != null)
            {
                string Annule = _No_Annule.Value.ToString(CultureInfo.InvariantCulture);
                Ins.Add(new InstructionUpdate("ligvte", new Field("annulation", true), Annule));
                Ins.Add(new InstQuanrantaineWithCondition("bon", "no_ligvte = {0} AND quarantaine = 0", TypeQuarantaine.Quarantaine, new NumField("no_ligvte", Annule)));
            }

            // Bons repris (rendus valables par une annulation).
            foreach (ModReg M in GetModRegs(true).Where(M => M.No_Bon != null))
            {
                Fields F = new Fields { new UField("n_retour", Signe, "+") };
                if (Signe > 0)
                {
                    F.Add(new Field("date_retour", Date));
                    F.Add(new MagicField("no_ligvteretour", No.Value, No.MagicID));
                }
                else
                {
                    F.Add(new NumField("date_retour", "NULL"));
                    F.Add(new NumField("no_ligvteretour", "NULL"));
                }
                Ins.Add(new InstructionUpdate("bon", F, M.No_Bon.Value.ToString(CultureInfo.InvariantCulture)));
            }

            // Avoirs émis (remboursement par avoir), bons cadeaux.
            if (Signe > 0)
            {
                foreach (ModReg M in GetModRegs(true).Where(M => M.IsEmissionAvoir))
                    _EmettreBon(Ins, No, TType_Bon.Avoir, -M.Rg, null, No_Membre, Date, NoMagasin);
                foreach (MetierCarteClient.InfoCadeaux C in _CadeauxChoisis.Where(C => C.cheque && (C.Montant != null || C.Pourcentage != null)))
                    _EmettreBon(Ins, No, TType_Bon.Cadeau, C.Montant ?? 0m, C.Pourcentage == null ? (decimal?)null : C.Pourcentage.Value * 100m, No_Membre, Date, NoMagasin);
            }

            // Cartes prépayées vendues.
            foreach (DetVte D in _DetVtes.Where(D => D.IsDonneeCarteInterne))
            {
                MetierCPCarte Carte = D.GetCPCarte();
                if (Carte.IsCreation())
                {
                    if (Signe < 0) continue;
                    MagicField NoCarte = new MagicField("no_cpcarte");
                    string Code = Carte.GetCodeCode() != "" ? Carte.GetCodeCode() : MetierBon.NouveauCode(_Contexte ?? _MetierJourneeVente.Contexte, Carte.MetierCPParam.GetPrefixe() != "" ? Carte.MetierCPParam.GetPrefixe() : "4");
                    Ins.Add(new InsInsertMagic("cpcarte", NoCarte, new Field("no_cpparam", Carte.MetierCPParam.GetNoCPParam()), new Field("code", Code),
                        new Field("valeur", D.PVT), new Field("vendue", true), new Field("date_depart", Date), _DateValidite(Carte, Date),
                        Carte.GetCPCarteNoMembre() != null ? new Field("no_membre", Carte.GetCPCarteNoMembre().Value) : new NumField("no_membre", No_Membre == null ? "NULL" : No_Membre.Value.ToString(CultureInfo.InvariantCulture)),
                        new Field("nom", Carte.GetCPCarteNom()), new Field("message", Carte.GetCPCarteMessage()), new Field("pw", Carte.GetCPCartePW()),
                        new NumField("no_magasin", NoMagasin), new MagicField("no_ligvte", No.Value, No.MagicID)));
                    Ins.Add(new InsUpdateMagic("detvte", new Fields { NoCarte }, D.Table.GetMagicField("no_detvte")));
                }
                else
                {
                    // Vendue, la carte vaut ce qui a été payé (une carte préparée porte déjà le prix de sa ligne : il ne s'y ajoute pas) ;
                    // son annulation lui reprend le montant de la ligne.
                    Fields F = new Fields { Signe > 0 ? new Field("valeur", D.PVT) : new UField("valeur", D.PVT, "+"), new Field("vendue", Signe > 0) };
                    if (Signe > 0)
                    {
                        F.Add(new Field("date_depart", Date));
                        F.Add(_DateValidite(Carte, Date));
                        F.Add(new MagicField("no_ligvte", No.Value, No.MagicID));
                        F.Add(new NumField("no_magasin", NoMagasin));
                        if (Carte.GetCPCarteNoMembre() == null && No_Membre != null) F.Add(new Field("no_membre", No_Membre.Value));
                        F.Add(new Field("nom", Carte.GetCPCarteNom()));
                        F.Add(new Field("message", Carte.GetCPCarteMessage()));
                        F.Add(new Field("pw", Carte.GetCPCartePW()));
                    }
                    Ins.Add(new InstructionUpdate("cpcarte", F, Carte.GetCPCarteNoCPCarte().Value.ToString(CultureInfo.InvariantCulture)));
                }
            }
            // Cartes prépayées payées (valeur diminuée) ou rechargées (règlement négatif : valeur augmentée).
            foreach (ModReg M in GetModRegs(true).Where(M => M.No_CPCarte != null))
                Ins.Add(new InstructionUpdate("cpcarte", new Fields { new UField("valeur", -M.Rg, "+") }, M.No_CPCarte.Value.ToString(CultureInfo.InvariantCulture)));

            // Prépaiements des commandes reprises, pris en compte.
            if (Signe > 0 && _CdeClis.Count > 0 && _ModRegs.Any(M => M.Donnee == PreDebit))
                Ins.Add(new InstructionUpdateWithCondition("si_modreg", new[] { new Field("prisencompte", 1) },
                    string.Format(CultureInfo.InvariantCulture, "no_si_entcdecli IN ({0}) AND quarantaine = 0", string.Join(",", _CdeClis.Select(C => C.ToString(CultureInfo.InvariantCulture)))), false));
            // Les lignes des commandes reprises que la vente livre : leur quantité expédiée ; la commande est livrée (50), ou en partie (30).
            if (Signe > 0 && _CdeClis.Count > 0)
            {
                string Cdes = string.Join(",", _CdeClis.Select(C => C.ToString(CultureInfo.InvariantCulture)));
                foreach (DetVte D in _DetVtes.Where(D => (D.Action & QueVeuxTu.TAction.Commande) != 0 && D.QT_Vte > 0 && D.No_CritMod != null && D.No_LibTaille != null))
                    Ins.Add(new InstSQL(string.Format(CultureInfo.InvariantCulture, "UPDATE si_detcdecli SET qte_exp = qte_exp + {0} WHERE no_si_detcdecli = (SELECT d.no_si_detcdecli " +
                        "FROM si_detcdecli AS d JOIN si_ligcdecli AS l ON (l.no_si_ligcdecli = d.no_si_ligcdecli) JOIN article AS a ON (a.no_article = d.no_article) " +
                        "WHERE l.no_si_entcdecli IN ({1}) AND a.no_critmod = {2} AND a.no_libtaille = {3} AND d.quarantaine = 0 AND d.qte_cde - d.qte_annul - d.qte_exp >= {0} " +
                        "ORDER BY l.no_si_entcdecli, d.no_si_detcdecli LIMIT 1)", D.QT_Vte, Cdes, D.No_CritMod.Value, D.No_LibTaille.Value)));
                Ins.Add(new InstSQL(string.Format(CultureInfo.InvariantCulture, "UPDATE si_entcdecli AS e SET etat = CASE WHEN EXISTS (SELECT 1 FROM si_detcdecli AS d " +
                    "JOIN si_ligcdecli AS l ON (l.no_si_ligcdecli = d.no_si_ligcdecli) WHERE l.no_si_entcdecli = e.no_si_entcdecli AND d.quarantaine = 0 " +
                    "AND d.qte_cde - d.qte_annul - d.qte_exp > 0) THEN 30 ELSE 50 END WHERE e.no_si_entcdecli IN ({0}) AND e.etat < 40", Cdes)));
            }

            // Compteurs de la carte du client.
            long? No_Carte = _MetierCarteClient == null ? null : _MetierCarteClient.GetCarteClientNoCarte();
            if (No_Carte != null)
            {
                int Passage = Convert.ToInt32(_LigVte["passage"] ?? 0);
                int Articles = _DetVtes.Sum(D => D.QT_Vte);
                decimal Total = Dec(_LigVte, "pvtttc");
                int Utilises = GetTotalPointUse() * Signe;
                int Gagnes = _PointsGagnes();
                Fields F = new Fields
                {
                    new UField("n_passage", Passage, "+"), new UField("total_passage", Passage, "+"),
                    new UField("n_article", Articles, "+"), new UField("total_article", Articles, "+"),
                    new UField("vente", Total, "+"), new UField("total_vente", Total, "+"),
                    new UField("points", Gagnes - Utilises, "+"),
                    new UField("montant_cadeaux", GetTotalMontanBonCadeaux() * Signe, "+"),
                };
                if (Passage > 0) F.Add(new Field("date_passage", Date));
                Ins.Add(new InstructionUpdate("carte", F, No_Carte.Value.ToString(CultureInfo.InvariantCulture)));
            }
        }

        private static Field _DateValidite(MetierCPCarte Carte, DateTime Date)
        {
            int Mois = Carte.MetierCPParam.GetDureeValidite();
            return Carte.GetCPCarteDateValidite() != null ? new Field("date_validite", Carte.GetCPCarteDateValidite().Value)
                : Mois > 0 ? new Field("date_validite", Date.AddMonths(Mois)) : new NumField("date_validite", "NULL");
        }

        /// <summary>Émet un bon (code de bon neuf, type 2) au nom du membre.</summary>
        private void _EmettreBon(Instructions Ins, MagicField No, TType_Bon Type, decimal Montant, decimal? P100, long? No_Membre, DateTime Date, string NoMagasin)
        {
            MagicField NoCode = new MagicField("no_code");
            string Code = MetierBon.NouveauCode(_Contexte ?? _MetierJourneeVente.Contexte, "2");
            Ins.Add(new InsInsertMagic("code", NoCode, new Field("code", Code), new NumField("type", "2")));
            Fields F = new Fields
            {
                NoCode, new NumField("type_bon", ((int)Type).ToString(CultureInfo.InvariantCulture)), new Field("montant", Montant),
                new Field("date_emis", Date), new Field("date_validite", Date.AddYears(1)), new NumField("no_magasin", NoMagasin),
                new MagicField("no_ligvte", No.Value, No.MagicID),
            };
            if (P100 != null) F.Add(new Field("p100", P100.Value));
            if (No_Membre != null) F.Add(new Field("no_membre", No_Membre.Value));
            if (_MetierJourneeVente.GetNoMonnaies() != null) F.Add(new Field("no_monnaies", _MetierJourneeVente.GetNoMonnaies().Value));
            Ins.Add(new InsInsertMagic("bon", F));
        }
        #endregion
    }
}
