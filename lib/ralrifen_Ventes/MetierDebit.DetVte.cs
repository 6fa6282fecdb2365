using System;
using System.Globalization;
using LoadResources;
using norteRo;
using piu_ChangePrices;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;

namespace ralrifen_Ventes
{
    public partial class MetierDebit
    {
        /// <summary>La carte prépayée vendue par une ligne, et le règlement qui la porte.</summary>
        public class DonneeCartePrePayee
        {
            public MetierCPCarte MetierCPCarte;
            public ModReg ModReg;
        }

        /// <summary>
        /// Une ligne d'article du débit (table detvte). pv : prix unitaire de référence TTC ; pvs : prix unitaire vendu (démarque,
        /// remise de ligne) ; pvt : total de la ligne ; remise : sa part des remises du ticket (calculée à l'enregistrement).
        /// </summary>
        public class DetVte
        {
            private readonly MetierDebit _Debit;
            private readonly TClassTable _T;
            private SystemeMetrique _SystemeMetrique;
            private int _TailleEnVente;
            private long? _No_SequencePhoto;
            private long? _No_TSParams;
            private MetierTicketService _TicketService;
            private DonneeCartePrePayee _CartePrePayee;
            private int _CarteValableIci = -1;

            internal DetVte(MetierDebit Debit, TClassTable T, ContexteMetier Contexte)
            {
                _Debit = Debit;
                _T = T;
                if (Contexte != null) _LireInfos(Contexte);
            }

            internal TClassTable Table { get { return _T; } }
            internal int Ordre { get { return Int(_T, "ordre"); } }

            #region Données
            public long? GetNoDetVte() { return Long(_T, "no_detvte"); }
            public long? No_CritMod { get { return Long(_T, "no_critmod"); } }
            public long? No_LibTaille { get { return Long(_T, "no_libtaille"); } }
            public long? No_Article { get { return Long(_T, "no_article"); } }
            public long? No_Sous_Famille { get { return Long(_T, "no_sous_famille"); } }
            public long? No_Vendeur { get { return Long(_T, "no_vendeur"); } }
            public long? No_CPCarte { get { return Long(_T, "no_cpcarte"); } }
            public string Code { get { return Str(_T, "code"); } }
            public string Libelle { get { return Str(_T, "libelle"); } }
            public QueVeuxTu.TAction Action { get { return (QueVeuxTu.TAction)(Long(_T, "action") ?? 0); } }
            public SystemeMetrique SystemeMetrique { get { return _SystemeMetrique; } }
            public int TailleEnVente { get { return _TailleEnVente; } }
            public long? GetNoSequencePhoto() { return _No_SequencePhoto; }

            /// <summary>Vrai si la ligne est un article connu.</summary>
            public bool IsCritMod { get { return No_CritMod != null; } }
            /// <summary>Vrai si la ligne n'est pas un article (sous-famille, code inconnu) : son prix se saisit.</summary>
            public bool IsVteRFS { get { return No_CritMod == null; } }

            /// <summary>Prix unitaire de référence TTC (le changer change le prix vendu).</summary>
            public decimal PV
            {
                get { return Dec(_T, "pv"); }
                set
                {
                    decimal P100 = P100Solde;
                    _T["pv"] = value;
                    _T["pvs"] = Arrondi(value * (1m - P100));
                    _T["remiseauto"] = 0m;
                    _CalculPVT();
                }
            }

            /// <summary>Prix unitaire vendu TTC.</summary>
            public decimal PVS
            {
                get { return Dec(_T, "pvs"); }
                set
                {
                    _T["pvs"] = value;
                    _CalculPVT();
                }
            }

            /// <summary>Total TTC de la ligne ; le changer fixe le prix unitaire vendu.</summary>
            public decimal PVT
            {
                get { return Dec(_T, "pvt"); }
                set
                {
                    _T["pvt"] = value;
                    if (QT_Vte != 0) _T["pvs"] = decimal.Round(value / QT_Vte, 4, MidpointRounding.AwayFromZero);
                    _Debit.RecalculRemisesAuto();
                }
            }

            public int QT_Vte
            {
                get { return Int(_T, "qt_vte"); }
                set
                {
                    _T["qt_vte"] = value;
                    _CalculPVT();
                }
            }

            public decimal Taxe1
            {
                get { return Dec(_T, "taxe1"); }
                set { _T["taxe1"] = value; }
            }

            public decimal PAMP { get { return Dec(_T, "pamp"); } set { _T["pamp"] = value; } }
            public DateTime? Heure { get { return Date(_T, "heure"); } set { _T["heure"] = value; } }
            /// <summary>L'état de la ligne (detvte.maj : 2 validée, elle compte dans le stock) ; donné, il reste celui de la ligne à
            /// l'enregistrement (009 : une vente importée sans toucher au stock garde OpMaj.Aucune).</summary>
            public OpMaj Maj { get { return (OpMaj)Int(_T, "maj"); } set { _MajImposee = value; _T["maj"] = (int)value; } }
            private OpMaj? _MajImposee;

            /// <summary>Total hors démarque et remise : PV × quantité.</summary>
            public decimal PVHS { get { return Arrondi(PV * QT_Vte); } }
            /// <summary>Montant de la démarque et de la remise de la ligne : PVHS - PVT.</summary>
            public decimal PVSD { get { return PVHS - PVT; } }
            /// <summary>Ce que la ligne rapporte : PVT moins sa part des remises du ticket.</summary>
            public decimal PVTTTC_Reel { get { return PVT - Remise; } }
            /// <summary>Part des remises du ticket (calculée à l'enregistrement).</summary>
            public decimal Remise { get { return Dec(_T, "remise"); } }
            internal decimal PVTTTC { get { return Dec(_T, "pvtttc"); } }
            internal decimal PVTHT { get { return Dec(_T, "pvtht"); } }

            /// <summary>Remise de la ligne sur le prix de référence, en fraction (0,10 pour 10 %).</summary>
            public decimal P100Solde { get { return PV == 0m ? 0m : decimal.Round(1m - PVS / PV, 4, MidpointRounding.AwayFromZero); } }
            /// <summary>Remise automatique (promotion en cours) sur le prix unitaire.</summary>
            public decimal RemiseAutoArticle { get { return Dec(_T, "remiseauto"); } }
            /// <summary>La remise automatique sur le prix de référence, en fraction (0,10 pour 10 %).</summary>
            public decimal PourcentageDeRemiseArticle { get { return PV == 0m ? 0m : decimal.Round(RemiseAutoArticle / PV, 4, MidpointRounding.AwayFromZero); } }

            public StatutVte Statut
            {
                get { return (StatutVte)Int(_T, "statut"); }
                set { _T["statut"] = (int)value; }
            }

            /// <summary>Article défectueux (repris ou vendu comme tel) : son motif est demandé et imprimé.</summary>
            public bool Defectueux
            {
                get { return Bool(_T, "defectueux"); }
                set { _T["defectueux"] = value; }
            }

            public bool IsMessageDefectueux { get { return Defectueux; } }

            public string MessageDefectueux
            {
                get { return Str(_T, "message_defectueux"); }
                set { _T["message_defectueux"] = value ?? ""; }
            }
            #endregion

            #region Calculs
            private void _CalculPVT()
            {
                _T["pvt"] = Arrondi(PVS * QT_Vte);
                _Debit.RecalculRemisesAuto();
            }

            internal void SetRemise(decimal Remise)
            {
                if (Dec(_T, "remise") != Remise) _T["remise"] = Remise;
            }

            /// <summary>Totaux hors taxe, TVA et remises de la ligne ; Maj : 2 ligne validée, 0 en attente.</summary>
            internal void CalculTotaux(int Maj, DateTime Maintenant)
            {
                decimal Taxe = Taxe1 == 0m ? 1m : Taxe1;
                decimal Ttc = PVT - Remise;
                decimal Ht = decimal.Round(Ttc / Taxe, 4, MidpointRounding.AwayFromZero);
                _T["pvtttc"] = Ttc;
                _T["pvtht"] = Ht;
                _T["tva"] = Ttc - Ht;
                _T["remiseht"] = decimal.Round(Remise / Taxe, 4, MidpointRounding.AwayFromZero);
                _T["remiseartttc"] = PVHS - PVT;
                _T["remiseartht"] = decimal.Round((PVHS - PVT) / Taxe, 4, MidpointRounding.AwayFromZero);
                _T["date_vte"] = _Debit._MetierJourneeVente.GetEntVteDateVte();
                if (Heure == null) _T["heure"] = Maintenant;
                if (_MajImposee != null) Maj = (int)_MajImposee.Value;
                if (Int(_T, "maj") != Maj) _T["maj"] = Maj;
            }

            /// <summary>Remise de la ligne sur son prix de référence, en fraction (0,10 pour 10 %) ; Permanent : elle reste si la quantité change.</summary>
            public void SetSolde(decimal P100, StatutVte Statut)
            {
                _T["pvs"] = Arrondi(PV * (1m - P100));
                this.Statut = Statut;
                _CalculPVT();
            }

            /// <summary>
            /// Commande de caisse sur la ligne : Avoirs reprend Facteur articles (quantité négative), les autres actions remettent la
            /// ligne de Facteur %. L'action est gardée sur la ligne.
            /// </summary>
            public void SetSolde(int Facteur, QueVeuxTu.TAction Action)
            {
                _T["action"] = (long)(this.Action | Action);
                if ((Action & QueVeuxTu.TAction.Avoirs) != 0)
                    QT_Vte = -Math.Abs(Facteur == 0 ? QT_Vte : Facteur);
                else
                    SetSolde(Facteur / 100m, Statut);
            }

            /// <summary>Multiplie : la quantité devient Facteur (de même signe).</summary>
            public void SetFacteur(int Facteur)
            {
                if (Facteur == 0) return;
                QT_Vte = QT_Vte < 0 ? -Math.Abs(Facteur) : Math.Abs(Facteur);
            }

            /// <summary>Le vendeur de la ligne (celui du débit si la ligne n'en a pas ; null s'il n'y en a pas).</summary>
            public Vendeur GetVendeur()
            {
                if (No_Vendeur == null) return null;
                if (No_Vendeur.Value == _Debit._Vendeur.No_Vendeur) return _Debit._Vendeur;
                if (No_Vendeur.Value == _Debit._Caissier.No_Vendeur) return _Debit._Caissier;
                return LireVendeur(_Debit.Contexte, No_Vendeur.Value);
            }

            /// <summary>Le vendeur de la ligne.</summary>
            public void SetVendeur(ContexteMetier Contexte, long No_Vendeur)
            {
                object Existe = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_vendeur FROM vendeur WHERE no_vendeur = {0}", No_Vendeur));
                if (Existe == null)
                    throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD, LoadPack.StringFormat("Le vendeur {0} n'existe pas", No_Vendeur));
                SetNoVendeur(No_Vendeur);
            }

            internal void SetNoVendeur(long No_Vendeur)
            {
                if (No_Vendeur != (this.No_Vendeur ?? 0)) _T["no_vendeur"] = No_Vendeur;
            }

            /// <summary>Retire la ligne du débit.</summary>
            public void Remove()
            {
                _T.Delete();
                _Debit._Retire(this);
            }

            /// <summary>Le texte de la ligne sur l'afficheur client (20 caractères).</summary>
            public string FormatDescriptifAfficheur()
            {
                string Texte = (Libelle != "" ? Libelle : Code).Trim();
                return Texte.Length > 20 ? Texte.Substring(0, 20) : Texte;
            }
            #endregion

            #region Article
            /// <summary>Lit l'article (prix, taxe, mesure, photo, service) et remplit la ligne.</summary>
            internal void InitialiserArticle(ContexteMetier Contexte, long? No_Critmod, long? No_LibTaille, string Code, QueVeuxTu.TAction Action, int Qte, decimal? Pv)
            {
                MetierJourneeVente J = _Debit._MetierJourneeVente;
                long No_Magasin = J.GetEntVteNoMagasin();
                _T["code"] = Code;
                _T["action"] = (long)Action;
                long? No_Groupe_Taxe = null;
                decimal Prix = 0m, Pamp = 0m, EcoTaxeHt = 0m;
                long? No_Article = null;
                bool Trouve = false;
                if (No_Critmod != null)
                {
                    Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                        "SELECT a.no_article, COALESCE(a.pva, 0), COALESCE(a.pamp, 0), mo.libelle, COALESCE(lt.libelle, ''), mo.no_groupe_taxe, mo.no_sous_famille, mo.ecotaxeht " +
                        "FROM critmod AS cm JOIN modele AS mo ON (mo.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON (lt.no_libtaille = {1}) " +
                        "LEFT JOIN article AS a ON (a.no_critmod = cm.no_critmod AND a.no_libtaille = {1} AND a.no_magasin = {2}) WHERE cm.no_critmod = {0}",
                        No_Critmod.Value, No_LibTaille ?? 0, No_Magasin), L =>
                    {
                        Trouve = true;
                        No_Article = L.DataReader.IsDBNull(0) ? (long?)null : L.DataReader.GetInt64(0);
                        Prix = L.DataReader.GetDecimal(1);
                        Pamp = L.DataReader.GetDecimal(2);
                        _T["libelle"] = (L.DataReader.GetString(3) + " " + L.DataReader.GetString(4)).Trim();
                        No_Groupe_Taxe = L.DataReader.IsDBNull(5) ? (long?)null : L.DataReader.GetInt64(5);
                        if (!L.DataReader.IsDBNull(6)) _T["no_sous_famille"] = L.DataReader.GetInt64(6);
                        EcoTaxeHt = L.DataReader.GetDecimal(7);
                    });
                }
                if (Trouve)
                {
                    _T["no_critmod"] = No_Critmod.Value;
                    if (No_LibTaille != null) _T["no_libtaille"] = No_LibTaille.Value;
                    if (No_Article == null && No_LibTaille != null)
                    {
                        // L'article n'existe pas encore dans ce magasin : il est créé (sans prix) pour porter le stock vendu.
                        InstArticleSansPrix Creation = new InstArticleSansPrix(No_Critmod.Value.ToString(CultureInfo.InvariantCulture),
                            No_Magasin.ToString(CultureInfo.InvariantCulture), No_LibTaille.Value.ToString(CultureInfo.InvariantCulture));
                        Contexte.SendToReplicateur(new Instructions { Creation }, RepCommon.Constantes.RepPriorities.SaisieInteractive, RepCommon.Constantes.JobTypes.Gestion);
                        No_Article = Convert.ToInt64(Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                            "SELECT no_article FROM article WHERE no_critmod = {0} AND no_libtaille = {1} AND no_magasin = {2} LIMIT 1", No_Critmod.Value, No_LibTaille.Value, No_Magasin)), CultureInfo.InvariantCulture);
                    }
                    if (No_Article != null) _T["no_article"] = No_Article.Value;
                    _T["pamp"] = Pamp;
                }
                else
                {
                    _T["libelle"] = Code != "" ? LoadPack.StringFormat("Article {0}", Code) : LoadPack.Translate("Article sans référence");
                    No_Groupe_Taxe = MetierDebit.GroupeTaxeDefaut();
                }
                if (!Trouve && No_Groupe_Taxe == null) No_Groupe_Taxe = MetierDebit.GroupeTaxeDefaut();
                decimal Taxe;
                int CodeTva;
                LireTaxe(Contexte, No_Groupe_Taxe, J.GetNoPays(), J.GetEntVteDateVte(), out Taxe, out CodeTva);
                _T["taxe1"] = Taxe;
                _T["code_tva"] = CodeTva;

                if (Trouve) _T["ecotaxettc"] = Arrondi(EcoTaxeHt * Taxe);
                decimal Reference = Pv ?? Prix;
                _T["pv"] = Reference;
                decimal Vendu = Reference;
                if (Trouve && Pv == null && ParamVente.OptionVente.Promotion && No_Article != null)
                {
                    decimal? Demarque = _PrixDemarque(Contexte, No_Article.Value, No_Magasin, J.GetEntVteDateVte());
                    if (Demarque != null && Demarque.Value < Reference)
                    {
                        Vendu = Demarque.Value;
                        _T["remiseauto"] = Reference - Vendu;
                    }
                }
                if ((Action & QueVeuxTu.TAction.Offerts) != 0) Vendu = 0m;
                _T["pvs"] = Vendu;
                _T["qt_vte"] = (Action & QueVeuxTu.TAction.Avoirs) != 0 ? -Math.Abs(Qte) : Qte;
                _CalculPVT();
                _LireInfos(Contexte);
            }

            /// <summary>Le prix démarqué de l'article à cette date (plan de soldes ou promotion du magasin en cours), null sans démarque.</summary>
            private static decimal? _PrixDemarque(ContexteMetier Contexte, long No_Article, long No_Magasin, DateTime Date)
            {
                decimal? Prix = null;
                string D = StringSQL.FormatSQLDate(Date);
                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT CASE WHEN sm.date6 IS NOT NULL AND sm.date6 <= '{2}' AND sp.pvs6 > 0 THEN sp.pvs6 WHEN sm.date5 IS NOT NULL AND sm.date5 <= '{2}' AND sp.pvs5 > 0 THEN sp.pvs5 " +
                    "WHEN sm.date4 IS NOT NULL AND sm.date4 <= '{2}' AND sp.pvs4 > 0 THEN sp.pvs4 WHEN sm.date3 IS NOT NULL AND sm.date3 <= '{2}' AND sp.pvs3 > 0 THEN sp.pvs3 " +
                    "WHEN sm.date2 IS NOT NULL AND sm.date2 <= '{2}' AND sp.pvs2 > 0 THEN sp.pvs2 WHEN sm.date1 IS NOT NULL AND sm.date1 <= '{2}' AND sp.pvs1 > 0 THEN sp.pvs1 END " +
                    "FROM soldeprix AS sp JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin) JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete) " +
                    "WHERE sp.no_article = {0} AND sm.no_magasin = {1} AND sp.quarantaine = 0 AND sm.quarantaine = 0 AND se.quarantaine = 0 AND se.magasin " +
                    "AND sm.date1 <= '{2}' AND (sm.date_fin IS NULL OR sm.date_fin >= '{2}')",
                    No_Article, No_Magasin, D), L =>
                {
                    if (!L.DataReader.IsDBNull(0))
                    {
                        decimal P = L.DataReader.GetDecimal(0);
                        if (Prix == null || P < Prix.Value) Prix = P;
                    }
                });
                return Prix;
            }

            /// <summary>Vente sans article dans une sous-famille.</summary>
            internal void InitialiserSousFamille(ContexteMetier Contexte, long? No_Sous_Famille, int Qte, decimal? Pv)
            {
                MetierJourneeVente J = _Debit._MetierJourneeVente;
                long? No_Groupe_Taxe = null;
                string Libelle = LoadPack.Translate("Divers");
                string CodeRfs = "";
                if (No_Sous_Famille != null)
                {
                    _T["no_sous_famille"] = No_Sous_Famille.Value;
                    Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT libelle, no_groupe_taxe, code_rfs FROM sous_famille WHERE no_sous_famille = {0}", No_Sous_Famille.Value), L =>
                    {
                        Libelle = L.DataReader.GetString(0);
                        No_Groupe_Taxe = L.DataReader.IsDBNull(1) ? (long?)null : L.DataReader.GetInt64(1);
                        CodeRfs = L.DataReader.GetString(2);
                    });
                }
                if (No_Groupe_Taxe == null) No_Groupe_Taxe = MetierDebit.GroupeTaxeDefaut();
                decimal Taxe;
                int CodeTva;
                LireTaxe(Contexte, No_Groupe_Taxe, J.GetNoPays(), J.GetEntVteDateVte(), out Taxe, out CodeTva);
                _T["taxe1"] = Taxe;
                _T["code_tva"] = CodeTva;
                _T["libelle"] = Libelle;
                _T["code"] = CodeRfs;
                _T["pv"] = Pv ?? 0m;
                _T["pvs"] = Pv ?? 0m;
                _T["qt_vte"] = Qte;
                _CalculPVT();
                _LireInfos(Contexte);
            }

            /// <summary>Mesure, photo et service de l'article de la ligne ; carte prépayée qu'elle vend.</summary>
            private void _LireInfos(ContexteMetier Contexte)
            {
                if (No_CritMod != null)
                    Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                        "SELECT mo.unite, mo.tailleenvente, cm.no_sequencephoto FROM critmod AS cm JOIN modele AS mo ON (mo.no_modele = cm.no_modele) WHERE cm.no_critmod = {0}", No_CritMod.Value), L =>
                    {
                        _SystemeMetrique = (SystemeMetrique)L.DataReader.GetInt32(0);
                        _TailleEnVente = L.DataReader.GetInt32(1);
                        _No_SequencePhoto = L.DataReader.IsDBNull(2) ? (long?)null : L.DataReader.GetInt64(2);
                    });
                _No_TSParams = null;
                if (No_CritMod != null || No_Sous_Famille != null)
                {
                    object No = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                        "SELECT no_ts_params FROM ts_params WHERE quarantaine = 0 AND ({0} OR {1}) ORDER BY no_critmod NULLS LAST LIMIT 1",
                        No_CritMod == null ? "FALSE" : "no_critmod = " + No_CritMod.Value.ToString(CultureInfo.InvariantCulture),
                        No_Sous_Famille == null ? "FALSE" : "no_sous_famille = " + No_Sous_Famille.Value.ToString(CultureInfo.InvariantCulture)));
                    if (No != null) _No_TSParams = Convert.ToInt64(No, CultureInfo.InvariantCulture);
                }
                // Carte prépayée : la carte de la ligne, ou une carte neuve du type que vend cet article.
                if (No_CPCarte != null)
                    _AttacheCartePrePayee(Contexte, MetierCPCarte.LoadFromCPCarte(Contexte, No_CPCarte.Value));
                else if (No_CritMod != null)
                {
                    object Param = Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture, "SELECT no_cpparam FROM cpparam WHERE no_critmod = {0} AND quarantaine = 0 LIMIT 1", No_CritMod.Value));
                    if (Param != null && QT_Vte > 0)
                        _AttacheCartePrePayee(Contexte, MetierCPCarte.Nouvelle(Contexte, Convert.ToInt64(Param, CultureInfo.InvariantCulture)));
                }
            }

            internal void _AttacheCartePrePayee(ContexteMetier Contexte, MetierCPCarte Carte)
            {
                _CartePrePayee = new DonneeCartePrePayee { MetierCPCarte = Carte, ModReg = new ModReg(Carte) };
                _CarteValableIci = Carte.MetierCPParam.IsMagasin(_Debit._MetierJourneeVente.GetEntVteNoMagasin()) ? 1 : 0;
                if (Carte.GetCPCarteNoCPCarte() != null && No_CPCarte == null) _T["no_cpcarte"] = Carte.GetCPCarteNoCPCarte().Value;
            }
            #endregion

            #region Carte prépayée, service
            /// <summary>La carte prépayée que vend la ligne (null sinon).</summary>
            public DonneeCartePrePayee DonneeCartePrePayer { get { return _CartePrePayee; } }
            public bool IsDonneeCarteInterne { get { return _CartePrePayee != null; } }

            /// <summary>-1 : la ligne ne vend pas de carte prépayée ; 0 : la carte ne se vend pas dans ce magasin ; 1 : carte à vendre.</summary>
            public int IsCPCarte()
            {
                return _CartePrePayee == null ? -1 : _CarteValableIci;
            }

            public MetierCPCarte GetCPCarte()
            {
                return _CartePrePayee == null ? null : _CartePrePayee.MetierCPCarte;
            }

            /// <summary>Vrai si l'article de la ligne est un service (ts_params).</summary>
            public bool IsService()
            {
                return _No_TSParams != null;
            }

            /// <summary>Le service de la ligne (null si ce n'en est pas un).</summary>
            public MetierTicketService GetMetierTicketService()
            {
                if (_No_TSParams == null) return null;
                if (_TicketService == null) _TicketService = MetierTicketService.LoadFromTSParams(_Debit.Contexte, _No_TSParams.Value);
                return _TicketService;
            }
            #endregion
        }
    }
}
