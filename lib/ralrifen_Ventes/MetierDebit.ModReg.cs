using System;
using System.Globalization;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Ventes
{
    public partial class MetierDebit
    {
        /// <summary>
        /// Un règlement du débit (table modreg) : rg, son montant dans la monnaie du débit (négatif : rendu, remboursement, recharge
        /// de carte) ; devise, le montant dans la monnaie du règlement ; no_bon, le bon repris ; no_cpcarte, la carte prépayée payée
        /// ou rechargée ; donnee, la donnée saisie (numéro de carte, libellé) ; tpe, validé par le terminal de paiement.
        /// </summary>
        public class ModReg
        {
            private readonly MetierDebit _Debit;
            private readonly TClassTable _T;
            private readonly MetierJourneeVente.Reglement _Reglement;
            private MetierBon _Bon;
            private MetierCPCarte _CPCarte;

            internal ModReg(MetierDebit Debit, TClassTable T, ContexteMetier Contexte)
            {
                _Debit = Debit;
                _T = T;
                long? No = Long(T, "no_reglement");
                _Reglement = (No == null ? null : Debit._MetierJourneeVente.GetReglement(No.Value)) ?? new MetierJourneeVente.Reglement { Libelle = LoadPack.Translate("Règlement inconnu") };
                if (Contexte != null)
                {
                    if (No_Bon != null) _Bon = MetierBon.LoadFromBon(Contexte, No_Bon.Value);
                    if (No_CPCarte != null) _CPCarte = MetierCPCarte.LoadFromCPCarte(Contexte, No_CPCarte.Value);
                }
            }

            /// <summary>Le règlement qui porte une carte prépayée vendue (il n'est pas dans le débit).</summary>
            internal ModReg(MetierCPCarte Carte)
            {
                _CPCarte = Carte;
                _Reglement = new MetierJourneeVente.Reglement { Libelle = LoadPack.Translate("Carte prépayée"), TypeReglement = TypeReglement.AnonymatMag };
            }

            internal TClassTable Table { get { return _T; } }
            internal int Ordre { get { return _T == null ? 0 : Int(_T, "ordre"); } }

            #region Données
            public long? GetNoModReg() { return _T == null ? null : Long(_T, "no_modreg"); }
            public long No_Reglement { get { return _Reglement.No_Reglement; } }
            public string Type_Reg { get { return _Reglement.Type_Reg; } }
            public string Libelle { get { return _Reglement.Libelle; } }
            public ComportementReglement ComportementReglement { get { return _Reglement.ComportementReglement; } }
            public TypeReglement TypeReglement { get { return _Reglement.TypeReglement; } }
            public long? No_Bon { get { return _T == null ? null : Long(_T, "no_bon"); } }
            public long? No_CPCarte { get { return _T == null ? _CPCarte?.GetCPCarteNoCPCarte() : Long(_T, "no_cpcarte"); } }

            /// <summary>Montant du règlement dans la monnaie du débit.</summary>
            public decimal Rg
            {
                get { return _T == null ? 0m : Dec(_T, "rg"); }
                set { SetMontant(value); }
            }

            /// <summary>Montant dans la monnaie du règlement (règlements en devise).</summary>
            public decimal Devise { get { return _T == null ? 0m : Dec(_T, "devise"); } }
            public decimal Taux { get { return _T == null ? 1m : Dec(_T, "taux"); } }
            /// <summary>Remise en fraction (0,10 pour 10 %) des remises en pourcentage, sinon null.</summary>
            public decimal? P100 { get { return _T == null ? null : (decimal?)_T["p100"]; } }
            public string Donnee { get { return _T == null ? "" : Str(_T, "donnee"); } }
            /// <summary>Le numéro de la transaction du paiement à distance (autorisation bancaire), modreg.transacid.</summary>
            public string TransacId
            {
                get { return _T == null ? "" : Str(_T, "transacid"); }
                set { if (_T != null) _T["transacid"] = value ?? ""; }
            }

            /// <summary>Date de remise (chèques différés, échéances).</summary>
            public DateTime? Date_Dif
            {
                get { return _T == null ? null : Date(_T, "date_dif"); }
                set { _T["date_dif"] = value; }
            }

            /// <summary>
            /// La donnée du règlement comme la caisse l'édite : { valeur, comportement } — la date de remise (chèques différés, échéances),
            /// le montant en devise, la remise en fraction, le code du bon ou de la carte, sinon la donnée saisie.
            /// </summary>
            public object[] DataReg
            {
                get
                {
                    object Valeur;
                    if ((ComportementReglement & (ComportementReglement.Echeance | ComportementReglement.ChequeDif)) != 0)
                        Valeur = Date_Dif ?? DateTime.MinValue;
                    else if ((ComportementReglement & (ComportementReglement.Devise | ComportementReglement.TauxFlottant | ComportementReglement.DetaxeFlottant)) != 0)
                        Valeur = Devise;
                    else if (IsRemise)
                        Valeur = P100 ?? 0m;
                    else if (_Bon != null)
                        Valeur = _Bon.GetBonCode();
                    else if (_CPCarte != null)
                        Valeur = _CPCarte.GetCodeCode();
                    else
                        Valeur = IsRendu ? "" : Donnee;
                    return new object[] { Valeur, ComportementReglement };
                }
            }

            /// <summary>Vrai si c'est une remise (pas un encaissement).</summary>
            public bool IsRemise { get { return (ComportementReglement & ComportementReglement.PourcentageRemise) != 0 || TypeReglement == TypeReglement.Remise; } }
            /// <summary>Vrai si la remise est calculée par le débit (remise de la carte du client).</summary>
            public bool IsRemiseAuto { get { return IsRemise && (ComportementReglement & ComportementReglement.Carte) != 0; } }
            /// <summary>Vrai si le règlement reprend un bon.</summary>
            public bool IsBonRetour { get { return No_Bon != null; } }
            /// <summary>Vrai si c'est le rendu de monnaie écrit à l'enregistrement.</summary>
            public bool IsRendu { get { return _T != null && Str(_T, "donnee") == Rendu; } }
            /// <summary>Vrai si c'est une recharge de carte prépayée.</summary>
            public bool IsRecharge { get { return (ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Recharge; } }
            /// <summary>Vrai si c'est un paiement par carte prépayée.</summary>
            public bool IsPaiementCarteInterne { get { return !IsRecharge && ((ComportementReglement & ComportementReglement.CarteClient) != 0 || TypeReglement == TypeReglement.AnonymatMag); } }
            /// <summary>Vrai si le règlement ne demande pas d'article (recharge, fond de caisse, acompte, arrhes, crédit réglé).</summary>
            internal bool IsMouvementSansArticle
            {
                get
                {
                    ComportementReglement J = ComportementReglement & ComportementReglement.ExceptionJustificatif;
                    return J == ComportementReglement.Recharge || J == ComportementReglement.FraisCaisse || J == ComportementReglement.Acompte
                        || J == ComportementReglement.Arrhes || J == ComportementReglement.Credit || J == ComportementReglement.AcompteBilletterie
                        || TypeReglement == TypeReglement.Decaissement;
                }
            }
            /// <summary>Vrai si le règlement demande un client (compte : crédit, avoir émis, acompte, arrhes ; remise de carte).</summary>
            internal bool DemandeClient
            {
                get
                {
                    ComportementReglement J = ComportementReglement & ComportementReglement.ExceptionJustificatif;
                    return (ComportementReglement & ComportementReglement.Carte) != 0 || J == ComportementReglement.Credit || J == ComportementReglement.Acompte
                        || J == ComportementReglement.Arrhes || IsEmissionAvoir;
                }
            }
            /// <summary>Vrai si le règlement rembourse par un avoir (bon émis à l'enregistrement).</summary>
            internal bool IsEmissionAvoir { get { return (ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Avoir && Rg < 0m && No_Bon == null; } }
            /// <summary>Ce que la carte prépayée du règlement peut payer : sa valeur, plus ce que lui a pris le ticket que le débit remplace.</summary>
            internal decimal ValeurDisponible
            {
                get
                {
                    if (_CPCarte == null) return 0m;
                    decimal Origine = 0m;
                    if (No_CPCarte != null) _Debit._CartesOrigine.TryGetValue(No_CPCarte.Value, out Origine);
                    return _CPCarte.GetCPCarteValeur() + Origine;
                }
            }

            /// <summary>Vrai si la remise de carte vaut : la carte du client est valable ici et la remise n'est pas nulle.</summary>
            public bool TagValide { get { return IsRemiseAuto && Rg != 0m && _Debit.IsCarteValide(); } }

            /// <summary>Ce qui ne va pas dans le règlement (montré en alerte par la caisse), vide s'il est correct.</summary>
            public string TextErreurReglement()
            {
                DateTime Date = _Debit._MetierJourneeVente.GetEntVteDateVte();
                if (_Bon != null && !(No_Bon != null && _Debit._BonsOrigine.Contains(No_Bon.Value)))
                {
                    if (_Bon.GetBonNRetour() > 0)
                        return LoadPack.StringFormat("Le bon {0} a déjà été repris le {1:d}", _Bon.GetBonCode(), _Bon.GetBonDateRetour());
                    if (_Bon.GetBonDateValidite() != null && _Bon.GetBonDateValidite().Value < Date)
                        return LoadPack.StringFormat("Le bon {0} n'est plus valable depuis le {1:d}", _Bon.GetBonCode(), _Bon.GetBonDateValidite());
                    if (_Bon.GetBonQuarantaine() != TypeQuarantaine.Actif)
                        return LoadPack.StringFormat("Le bon {0} a été supprimé", _Bon.GetBonCode());
                }
                if (_CPCarte != null && IsPaiementCarteInterne)
                {
                    if (!_CPCarte.GetCPCarteVendue())
                        return LoadPack.StringFormat("La carte prépayée {0} n'est pas vendue", _CPCarte.GetCodeCode());
                    if (Rg > ValeurDisponible)
                        return LoadPack.StringFormat(_Debit._MetierJourneeVente.GetNumberFormatInfo(), "La carte prépayée {0} ne vaut que {1:c}", _CPCarte.GetCodeCode(), ValeurDisponible);
                }
                if ((ComportementReglement & ComportementReglement.ChequeDif) != 0 && Date_Dif == null)
                    return LoadPack.StringFormat("Le chèque différé de {0} n'a pas de date de remise", Rg);
                if (IsRecharge && No_CPCarte == null)
                    return LoadPack.Translate("La recharge n'a pas de carte prépayée");
                return "";
            }

            /// <summary>Vrai si le règlement a été validé par le terminal de paiement : il ne se modifie plus.</summary>
            public bool IsVerrouTPE { get { return _T != null && Bool(_T, "tpe"); } }
            #endregion

            #region Modifications
            /// <summary>Le montant du règlement (une recharge est un montant sortant : négatif ; une devise garde son montant en devise).</summary>
            public void SetMontant(decimal Montant)
            {
                if (IsVerrouTPE) return;
                if (IsRecharge) Montant = -Math.Abs(Montant);
                _T["rg"] = Montant;
                if (IsRemise && !IsRemiseAuto && P100 != null) _T["p100"] = null;
                if ((ComportementReglement & (ComportementReglement.Devise | ComportementReglement.TauxFlottant | ComportementReglement.DetaxeFlottant)) != 0)
                    _T["devise"] = decimal.Round(Montant * (Taux == 0m ? 1m : Taux), 2, MidpointRounding.AwayFromZero);
                else
                    _T["devise"] = Montant;
            }

            /// <summary>Montant en devise : le montant dans la monnaie du débit suit au taux du règlement.</summary>
            public void SetDevise(decimal Devise)
            {
                decimal T = Taux == 0m ? 1m : Taux;
                _T["devise"] = Devise;
                _T["rg"] = decimal.Round(Devise / T, 2, MidpointRounding.AwayFromZero);
            }

            /// <summary>Remise de P100 (fraction : 0,10 pour 10 %) du total des lignes.</summary>
            public void SetP100Remise(decimal P100)
            {
                _T["p100"] = P100;
                _T["rg"] = Arrondi(_Debit.GetTotalDetail() * P100);
                _T["devise"] = _T["rg"];
            }

            internal void SetRendu()
            {
                _T["donnee"] = Rendu;
            }

            /// <summary>Marque le règlement validé par le terminal de paiement.</summary>
            public void ActiveVerrouTPE()
            {
                _T["tpe"] = true;
            }

            /// <summary>La donnée saisie du règlement (numéro de carte, référence).</summary>
            public void SetDonnee(string Donnee)
            {
                _T["donnee"] = Donnee ?? "";
            }

            /// <summary>Retire le règlement du débit.</summary>
            public void Remove()
            {
                _T.Delete();
                _Debit._Retire(this);
            }

            internal void SetBon(MetierBon Bon)
            {
                _Bon = Bon;
                _T["no_bon"] = Bon.GetBonNoBon();
            }

            internal void SetCPCarte(MetierCPCarte Carte)
            {
                _CPCarte = Carte;
                _T["no_cpcarte"] = Carte.GetCPCarteNoCPCarte();
                _T["donnee"] = Carte.GetCodeCode();
            }

            /// <summary>Avant écriture : la carte du client sur les règlements qui la demandent.</summary>
            internal void Preparer()
            {
                long? No_Carte = _Debit._MetierCarteClient == null ? null : _Debit._MetierCarteClient.GetCarteClientNoCarte();
                if (Long(_T, "no_carte") != No_Carte) _T["no_carte"] = No_Carte;
            }
            #endregion

            #region Bons, cartes prépayées
            /// <summary>Le bon que reprend le règlement (null sinon).</summary>
            public MetierBon GetMetierRetourBon() { return _Bon; }

            /// <summary>La carte prépayée du règlement (null sinon).</summary>
            public MetierCPCarte MetierCPCarte { get { return _CPCarte; } }

            /// <summary>Vrai si la carte prépayée du règlement n'existe pas encore (code inconnu).</summary>
            public bool IsCreationCPCarte { get { return _CPCarte != null && _CPCarte.IsCreation(); } }

            /// <summary>
            /// Cherche la carte prépayée de ce code pour ce règlement : le règlement prend la carte et, pour un paiement, la valeur de la
            /// carte dans la limite du reste à payer. Un code inconnu donne une carte pas encore écrite (IsCreationCPCarte).
            /// </summary>
            public void RechercheCPCarte(ContexteMetier Contexte, string Code, long? No_CPParam)
            {
                MetierCPCarte Carte = MetierCPCarte.LoadFromCode(Contexte, Code);
                if (Carte == null)
                {
                    long? Param = No_CPParam ?? MetierCPCarte.ParamDuCode(Contexte, Code);
                    Carte = Param == null ? null : MetierCPCarte.Nouvelle(Contexte, Param.Value);
                    if (Carte == null) return;
                    Carte.SetCodeCode(Code);
                }
                SetCPCarte(Carte);
                if (IsPaiementCarteInterne && !Carte.IsCreation())
                {
                    decimal Reste = _Debit.GetResteAPayer() + Rg;
                    SetMontant(Math.Max(0m, Math.Min(ValeurDisponible, Reste)));
                }
            }
            #endregion

            internal const string Rendu = "#rendu";
        }
    }
}
