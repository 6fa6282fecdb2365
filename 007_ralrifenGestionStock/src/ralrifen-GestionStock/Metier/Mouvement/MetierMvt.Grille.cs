/*
 * Gets and enters the quantities of one line of a model's size grid in a movement document.
 * GetQuantite reads two sources: the document details chosen by _Details, which depend on the
 * document family and on whether the line stands for an emitter-receiver pair, and the article
 * counters from _ArticleExistant. From these it derives totals, end stock and remaining
 * quantities. SetQuantite holds the document's MutexRead lock while it works. It caps the quantity
 * by the emitter's end stock, makes sure the store headers exist, and writes qt_cde on the
 * emitting and receiving sides. A detail that was never saved is dropped through _RetireDetail
 * when its quantity goes back to zero.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt
    {
        /// <summary>
        /// Une ligne de la grille des tailles d'un modèle pour un magasin : ses compteurs d'article (stock, commandes, réceptions,
        /// ventes), la quantité du bon (Demande, saisissable pour un couple émetteur-récepteur) et le stock qui en résulte.
        /// </summary>
        public partial class MvtTransfert
        {
            /// <summary>
            /// Linked store number read from _No_MagasinLien; null when the line has no link.
            /// </summary>
            long? _Lien
            {
                get { return _No_MagasinLien == null ? (long?)null : Convert.ToInt64(_No_MagasinLien); }
            }

            /// <summary>Les détails du bon que montre la ligne pour une taille : ceux du couple (côté réception pour un transfert), ou ceux du magasin.</summary>
            List<TClassTable> _Details(int Ordre)
            {
                List<TClassTable> Result = new List<TClassTable>();
                // Without a model criterion no detail can be found, so every detail-based value of
                // GetQuantite comes out as 0 with Existe false.
                if (_CritMod == null)
                {
                    return Result;
                }
                TypeRealMvt Famille = _MetierMvt.GetMvtEntTypeEntConfiguration();
                long? Lien = _Lien;
                // A link to the line's own store does not count as a pair.
                bool Couple = Lien.HasValue && Lien.Value != _No_Magasin;
                foreach (TClassTable MvtMagasin in _Actifs(_MetierMvt._MvtMagasins))
                {
                    long Magasin = (long)MvtMagasin["no_magasin"];
                    long? LienMagasin = MvtMagasin["no_magasinlien"] == null ? (long?)null : (long)MvtMagasin["no_magasinlien"];
                    TypeRealMvt TypeEnt = (TypeRealMvt)(int)MvtMagasin["typeent"];
                    bool Pris;
                    if (Couple)
                    {
                        // For a pair in a transfer, only this store's reception details linked to
                        // the partner are taken. For an internal order, the partner's details
                        // linked back to this store are taken instead. Example: store 3 linked to
                        // 7 in a transfer takes only ReceptionStock documents of store 3 with link
                        // 7.
                        if (_IsTransfert(Famille)) Pris = TypeEnt == TypeRealMvt.ReceptionStock && Magasin == _No_Magasin && LienMagasin == Lien;
                        else if (Famille == TypeRealMvt.CommandeInterne) Pris = Magasin == Lien.Value && LienMagasin == _No_Magasin;
                        else Pris = Magasin == _No_Magasin;
                    }
                    else if (_IsTransfert(Famille))
                    {
                        // Without a pair, a transfer line shows its reception side when _Sens is
                        // positive, and its emission side otherwise.
                        Pris = Magasin == _No_Magasin && TypeEnt == (_Sens > 0 ? TypeRealMvt.ReceptionStock : TypeRealMvt.EmissionStock);
                    }
                    else
                    {
                        Pris = Magasin == _No_Magasin;
                    }
                    if (Pris)
                    {
                        // The last argument is false here, whereas SetQuantite passes true when it
                        // must write a quantity.
                        TClassTable Detail = _MetierMvt._Detail(MvtMagasin, _CritMod, Ordre, false);
                        // Details marked for deletion no longer count in any total.
                        if (Detail != null && !Detail.A_Supprimer) Result.Add(Detail);
                    }
                }
                return Result;
            }

            /// <summary>
            /// For each detail, the first field is added and every later field is subtracted, with
            /// null read as 0. Example: qt_cde 10, qt_mvtcde 4 and qt_a 1 give 5.
            /// </summary>
            static int _Somme(List<TClassTable> Details, params string[] Champs)
            {
                int Total = 0;
                foreach (TClassTable Detail in Details)
                {
                    for (int i = 0; i < Champs.Length; i++)
                    {
                        int Valeur = Detail[Champs[i]] == null ? 0 : Convert.ToInt32(Detail[Champs[i]]);
                        Total += i == 0 ? Valeur : -Valeur;
                    }
                }
                return Total;
            }

            int _Article(int Ordre, string Champ, ref bool Existe)
            {
                if (_CritMod == null) return 0;
                // Existe becomes true only when this store has the article for the model and size.
                // A missing article or a null counter reads as 0.
                TClassTable Article = _MetierMvt._ArticleExistant(_No_Magasin, _CritMod.MagicNumber, Ordre);
                Existe = Article != null;
                return Article == null || Article[Champ] == null ? 0 : Convert.ToInt32(Article[Champ]);
            }

            /// <summary>
            /// Returns 0 both when the dictionary is null and when the size is absent.
            /// </summary>
            static int _Cde(Dictionary<int, int> ParOrdre, int Ordre)
            {
                int Qte;
                return ParOrdre != null && ParOrdre.TryGetValue(Ordre, out Qte) ? Qte : 0;
            }

            /// <summary>La valeur de la ligne pour une taille (Type : celle de la ligne ou une autre) ; Existe : un détail du bon ou un article la porte.</summary>
            public int GetQuantite(int Ordre, TypeLigneAffiche Type, ref bool Existe)
            {
                Existe = false;
                List<TClassTable> Details;
                // Throwaway flag for the extra counters, so only the first counter read decides
                // Existe.
                bool Article = false;
                switch (Type)
                {
                    // These three kinds of line all show the summed ordered quantity.
                    case TypeLigneAffiche.Demande:
                    case TypeLigneAffiche.DemandeMagUnique:
                    case TypeLigneAffiche.QtCde:
                        Details = _Details(Ordre);
                        Existe = Details.Count > 0;
                        return _Somme(Details, "qt_cde");
                    case TypeLigneAffiche.QtMvt:
                        Details = _Details(Ordre);
                        Existe = Details.Count > 0;
                        return _Somme(Details, "qt_mvt");
                    case TypeLigneAffiche.QtA:
                        Details = _Details(Ordre);
                        Existe = Details.Count > 0;
                        return _Somme(Details, "qt_a");
                    case TypeLigneAffiche.QtMvtCde:
                        Details = _Details(Ordre);
                        Existe = Details.Count > 0;
                        return _Somme(Details, "qt_mvtcde");
                    case TypeLigneAffiche.QteReste:
                        Details = _Details(Ordre);
                        Existe = Details.Count > 0;
                        // Remaining quantity: ordered, minus moved against the order, minus qt_a.
                        return _Somme(Details, "qt_cde", "qt_mvtcde", "qt_a");
                    case TypeLigneAffiche.Stock:
                        return _Article(Ordre, "stock", ref Existe);
                    case TypeLigneAffiche.Cde:
                        // Ordered, plus qcip and qtrarep, for the same article.
                        return _Article(Ordre, "cde", ref Existe) + _Article(Ordre, "qcip", ref Article) + _Article(Ordre, "qtrarep", ref Article);
                    case TypeLigneAffiche.QciM:
                        return _Article(Ordre, "qcim", ref Existe);
                    case TypeLigneAffiche.Liv:
                        return _Article(Ordre, "qlv", ref Existe);
                    case TypeLigneAffiche.Vte:
                        return _Article(Ordre, "qvt", ref Existe);
                    case TypeLigneAffiche.StockFin:
                    {
                        // Existe comes from the article only; the details merely adjust the stock.
                        int Stock = _Article(Ordre, "stock", ref Existe);
                        Details = _Details(Ordre);
                        // Each detail counts as qt_cde minus qt_mvt, signed by the direction.
                        // Example: stock 20, _Sens negative, qt_cde 5 and qt_mvt 2 give 20 - 3 =
                        // 17.
                        return Stock + Math.Sign(_Sens) * _Somme(Details, "qt_cde", "qt_mvt");
                    }
                    case TypeLigneAffiche.QteStockFinAttente:
                    {
                        // Starts from StockFin, then adds the incoming counters (cde, qcip,
                        // qtrarep) and takes off the outgoing ones (qcim, qtraem).
                        int StockFin = GetQuantite(Ordre, TypeLigneAffiche.StockFin, ref Existe);
                        return StockFin + _Article(Ordre, "cde", ref Article) + _Article(Ordre, "qcip", ref Article) + _Article(Ordre, "qtrarep", ref Article)
                            - _Article(Ordre, "qcim", ref Article) - _Article(Ordre, "qtraem", ref Article);
                    }
                    case TypeLigneAffiche.QtTotalCdeTra:
                    case TypeLigneAffiche.QtTotalCdeTraRes:
                    {
                        // Both order dictionaries are keyed by no_critmod, so without it there is
                        // nothing to look up.
                        if (_CritMod == null || _CritMod["no_critmod"] == null) return 0;
                        Dictionary<int, int> ParOrdre;
                        // ParOrdre stays null when the model is absent, and _Cde then returns 0.
                        _MetierMvt._DicCritModPosTailleQteCde.TryGetValue((long)_CritMod["no_critmod"], out ParOrdre);
                        int Total = _Cde(ParOrdre, Ordre);
                        Existe = ParOrdre != null && ParOrdre.ContainsKey(Ordre);
                        if (Type == TypeLigneAffiche.QtTotalCdeTra) return Total;
                        int Demande = 0;
                        foreach (TClassTable MvtMagasin in _Actifs(_MetierMvt._MvtMagasins))
                        {
                            // Emitting documents are left out, so only the demand of the receiving
                            // side is deducted. Example: a total of 12 with receptions of 5 and 3
                            // leaves 4.
                            if ((TypeRealMvt)(int)MvtMagasin["typeent"] == TypeRealMvt.EmissionStock) continue;
                            TClassTable Detail = _MetierMvt._Detail(MvtMagasin, _CritMod, Ordre, false);
                            if (Detail != null && !Detail.A_Supprimer) Demande += Convert.ToInt32(Detail["qt_cde"]);
                        }
                        return Total - Demande;
                    }
                    case TypeLigneAffiche.QtCdeTra:
                    case TypeLigneAffiche.QtCdeTraRes:
                    {
                        if (_CritMod == null || _CritMod["no_critmod"] == null) return 0;
                        Dictionary<long, Dictionary<int, int>> ParMagasin;
                        Dictionary<int, int> ParOrdre = null;
                        if (_MetierMvt._DicCritModMagPosTailleQteCde.TryGetValue((long)_CritMod["no_critmod"], out ParMagasin))
                        {
                            // ParOrdre stays null when this store has no orders for the model.
                            ParMagasin.TryGetValue(_No_Magasin, out ParOrdre);
                        }
                        int Cde = _Cde(ParOrdre, Ordre);
                        Existe = ParOrdre != null && ParOrdre.ContainsKey(Ordre);
                        if (Type == TypeLigneAffiche.QtCdeTra) return Cde;
                        // What is left of this store's order once the quantity demanded in this
                        // document is taken off.
                        return Cde - _Somme(_Details(Ordre), "qt_cde");
                    }
                    default:
                        return 0;
                }
            }

            /// <summary>Saisit la quantité d'une taille (ligne saisissable).</summary>
            public void SetQuantite(ContexteMetier ContexteMetier, int Ordre, int Qte)
            {
                MagicNumber MagicEmis, MagicRecep;
                // Callers of this overload do not need the written detail numbers.
                SetQuantite(ContexteMetier, Ordre, Qte, false, out MagicEmis, out MagicRecep);
            }

            /// <summary>
            /// Saisit la quantité d'une taille : dans les détails du couple émetteur-récepteur de la ligne (émission et réception d'un
            /// transfert), ou du magasin de la ligne ; les bons magasin, lignes et détails manquants sont créés, avec leurs prix.
            /// Forcer : le détail est créé même pour une quantité nulle. MagicEmis / MagicRecep : les détails écrits côté émetteur et récepteur.
            /// </summary>
            public void SetQuantite(ContexteMetier ContexteMetier, int Ordre, int Qte, bool Forcer, out MagicNumber MagicEmis, out MagicNumber MagicRecep)
            {
                MagicEmis = null;
                MagicRecep = null;
                // Sizes are numbered from 1. Otherwise nothing is written and both outputs stay
                // null.
                if (_CritMod == null || Ordre <= 0)
                {
                    return;
                }
                lock (_MetierMvt.MutexRead)
                {
                    long? Lien = _Lien;
                    // The cap applies only when negative stock is not allowed, the quantity is
                    // positive and the line has an emitter end-stock line.
                    if (!_MetierMvt._Negatif && Qte > 0 && _StockFinEmetteur != null)
                    {
                        bool Existe = false;
                        // Example: emitter end stock 3 and GetQuantite(Ordre) 2 make 5 available,
                        // so entering 8 stores 5. A negative availability caps the quantity at 0.
                        int Disponible = _StockFinEmetteur.GetQuantite(Ordre, TypeLigneAffiche.StockFin, ref Existe) + GetQuantite(Ordre);
                        Qte = Math.Min(Qte, Math.Max(Disponible, 0));
                    }
                    if (Lien.HasValue)
                    {
                        // For a pair, the linked store emits and the line's store receives; both
                        // header line numbers are refreshed.
                        _MetierMvt.AddEnteteTransfert(Lien.Value, _No_Magasin, out _MagicLigEmis, out _MagicLigRecep);
                    }
                    else
                    {
                        // Without a link only the line's own store document is used, and the
                        // receiving side may come back null.
                        _MetierMvt.AddEnteteTransfert(_No_Magasin, null, out _MagicLigEmis, out _MagicLigRecep);
                    }
                    foreach (MagicNumber Magic in new[] { _MagicLigEmis, _MagicLigRecep })
                    {
                        if (Magic == null) continue;
                        TClassTable MvtMagasin = _MetierMvt._MvtMagasin(Magic);
                        // A detail is created only when a non-zero quantity is written or Forcer
                        // is set.
                        TClassTable Detail = _MetierMvt._Detail(MvtMagasin, _CritMod, Ordre, Qte != 0 || Forcer);
                        if (Detail == null) continue;
                        // Setting zero on a detail that was never saved removes it instead of
                        // storing 0. A saved detail keeps 0.
                        if (Qte == 0 && !Forcer && Detail.IsCreation)
                        {
                            _MetierMvt._RetireDetail(MvtMagasin, Detail, Ordre);
                            continue;
                        }
                        Detail["qt_cde"] = Qte;
                        if ((TypeRealMvt)(int)MvtMagasin["typeent"] == TypeRealMvt.ReceptionStock)
                        {
                            MagicRecep = Detail.MagicNumber;
                        }
                        else
                        {
                            MagicEmis = Detail.MagicNumber;
                            // When there is no receiving side, the same detail is reported as
                            // received too, so MagicRecep is set whenever a detail was written.
                            if (_MagicLigRecep == null) MagicRecep = Detail.MagicNumber;
                        }
                    }
                    // Set after any call that gets past the guard, even when the cap brought the
                    // quantity down to 0.
                    _MetierMvt._IsSaisie = true;
                }
            }
        }

        /// <summary>Retire un détail jamais sauvé (quantité remise à zéro).</summary>
        void _RetireDetail(TClassTable MvtMagasin, TClassTable Detail, int Ordre)
        {
            TClassTable Ligne = Detail.Parent;
            TClassTable Critmod = null;
            if (_ModeleEnCours != null && Ligne != null && Ligne["no_critmod"] != null)
            {
                // The model criterion is looked up through the line's no_critmod, and only when a
                // model is in progress.
                Critmod = ((TClassTable)_ModeleEnCours.GetTables("critmod")).GetNo((long)Ligne["no_critmod"]);
            }
            if (Critmod != null)
            {
                long Cle;
                // _CleDetail gives the detail index and the key built from store, link, model,
                // size and direction. Removing that entry keeps the index from pointing to the
                // removed detail.
                _CleDetail((long)MvtMagasin["no_magasin"], MvtMagasin["no_magasinlien"], Critmod.MagicNumber, Ordre, Convert.ToInt32(MvtMagasin["sens"]), out Cle).Remove(Cle);
            }
            if (Ligne != null)
            {
                // The detail is also deleted from its line's mvtdet table, using its MagicNumber.
                Ligne.GetTables("mvtdet").Delete(Detail.MagicNumber);
            }
        }
    }
}
