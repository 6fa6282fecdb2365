/*
 * Sets and spreads per-size quantities for stock transfers between stores, and declares the
 * movement types, policies and data holders that MetierMvt uses. A MvtTransfert line can be
 * cleared, filled from a list, or given a share of its emitter's start-of-period stock. That share
 * comes from a percentage or from a total quantity, and SetStock spreads it over sizes by largest
 * remainder. ListMvtTransfert keeps only lines whose kind fits its mask. _SortSaisie orders store
 * ids by formatted name, and MvtTaille reads label and availability data for one size from two
 * table rows. Sizes are numbered from 1 to LocalComportement.NombreMaxTaille throughout.
 */
using System;
using System.Collections.Generic;

using TemplateObjet.API;
using TemplateObjet;

using RepMetier;
using RepGestionSQL;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using Npgsql;
using GestionBase;

using ManagedReports;
using System.Linq;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        #region Internal Class

        //
        // Gestion TransfertDirect
        //
        public partial class MvtTransfert : IMetierData
        {
            /// <summary>
            /// Each member has its own single bit, from 0x1 to 0x20000, so one value can join
            /// several line kinds. ListMvtTransfert tests a line's TypeDeLigne against such a mask.
            /// GetQuantite also takes one, as with StockFin in SetStockPourcentage.
            /// </summary>
            [Flags()]
            public enum TypeLigneAffiche
            {
                Cde = 0x1,
                QciM = 0x2,
                Liv = 0x4,
                Vte = 0x8,
                Stock = 0x10,
                Demande = 0x20,
                StockFin = 0x40,
                QteStockFinAttente = 0x80,
                QteReste = 0x100,
                QtCde = 0x200,
                QtMvt = 0x400,
                QtA = 0x800,
                QtMvtCde = 0x1000,
                QtTotalCdeTra = 0x2000,
                QtTotalCdeTraRes = 0x4000,
                QtCdeTra = 0x8000,
                QtCdeTraRes = 0x10000,
                DemandeMagUnique = 0x20000,
            }

            /// <summary>
            /// Resets to zero only the sizes whose quantity is above zero, leaving zero and
            /// negative sizes as they are. It does nothing at all when the line is not Modifiable.
            /// </summary>
            public void SetSuppression(ContexteMetier ContexteMetier)
            {
                if (Modifiable)
                {
                    for (int Taille = 1; Taille <= _MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; Taille++)
                    {
                        if (GetQuantite(Taille) > 0)
                        {
                            SetQuantite(ContexteMetier, Taille, 0);
                        }
                    }
                }
            }

            /// <summary>
            /// Passes straight to Metier.SupresssionAll and, unlike the other setters here, makes
            /// no Modifiable check of its own.
            /// </summary>
            public void SetSupresssionAll()
            {
                Metier.SupresssionAll();
            }

            /// <summary>
            /// Copies list items into sizes in order, item 0 going to size 1. For example, [3, 0,
            /// 2] with ten sizes sets sizes 1 to 3 and leaves sizes 4 to 10 untouched. Items past
            /// NombreMaxTaille are ignored, and a null list or an empty list changes nothing.
            /// </summary>
            public void SetQuantites(ContexteMetier ContexteMetier, List<int> Liste)
            {
                if (Modifiable && Liste != null)
                {
                    for (int Taille = 1; Taille <= _MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; Taille++)
                    {
                        // Stops once the list runs out, so a short list never indexes past its end
                        // and the remaining sizes keep their old values.
                        if (Taille > Liste.Count)
                        {
                            break;
                        }

                        SetQuantite(ContexteMetier, Taille, Liste[Taille - 1]);
                    }
                }
            }

            /// <summary>
            /// Work item for one size while a total is being split across sizes. It is filled by
            /// SetStockPourcentage or SetStockQuantite and then updated in place by SetStock.
            /// </summary>
            class QteReparti
            {
                /// <summary>
                /// Size number, from 1 up, that the final quantity is written back to.
                /// </summary>
                public int Post;
                /// <summary>
                /// Emitter's start-of-period stock for this size; it is the weight of this size's
                /// share.
                /// </summary>
                public int QteEmetteur;
                /// <summary>
                /// Upper bound for the rounding step in SetStock: a size only gets an extra unit
                /// while this stays above its current share.
                /// </summary>
                public int QteEmetteurRestant;

                /// <summary>
                /// Exact share before rounding, QteEmetteur times the ratio.
                /// </summary>
                public decimal QteRef;
                /// <summary>
                /// Whole part of QteRef, the quantity that is finally written.
                /// </summary>
                public int QteReel;
                /// <summary>
                /// Fractional part left over by truncation; the largest remainders get the leftover
                /// units first.
                /// </summary>
                public decimal RestQteRef;
            }

            /// <summary>
            /// Takes p100 as a fraction, not a percent: 0.5 asks for half of the emitter's start
            /// stock. It gathers one QteReparti per size with non-zero start stock, works out the
            /// target total, then hands off to SetStock.
            /// </summary>
            public void SetStockPourcentage(ContexteMetier ContexteMetier, decimal p100)
            {
                if (Modifiable)
                {
                    int TotalStock = 0;
                    List<QteReparti> list = new List<QteReparti>();


                    for (int Taille = 1; Taille <= _MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; Taille++)
                    {
                        int Qte;

                        Qte = _StockDebutEmetteur.GetQuantite(Taille);
                        bool UniquementProvenance = false;
                        // Reads the StockFin figure of the same emitter line for this size; it
                        // feeds the rounding cap below.
                        int QteRestant = _StockDebutEmetteur.GetQuantite(Taille, MvtTransfert.TypeLigneAffiche.StockFin, ref UniquementProvenance);
                        TotalStock += Qte;
                        // Sizes with zero start stock get no entry, so SetStock leaves them at
                        // zero. A negative start stock is kept and lowers TotalStock.
                        if (Qte != 0)
                        {
                            QteReparti qr = new QteReparti();
                            qr.QteEmetteur = Qte;
                            // Adds back this line's current quantity, which SetStock will
                            // overwrite, so the cap counts stock this line already holds.
                            qr.QteEmetteurRestant = QteRestant + GetQuantite(Taille);
                            qr.Post = Taille;
                            list.Add(qr);
                        }
                    }

                    // With no stock to share, the method returns before SetStock, so the line's
                    // quantities stay as they were.
                    if (TotalStock == 0)
                    {
                        return;
                    }

                    // The cast truncates toward zero: 17 in stock at 0.5 gives 8.5, so the target
                    // is 8. A product outside the int range makes the explicit decimal-to-int cast
                    // throw OverflowException.
                    int QteTotal = (int)((decimal)TotalStock * p100);

                    SetStock(ContexteMetier, list, QteTotal, p100);
                }
            }

            /// <summary>
            /// Same gathering as SetStockPourcentage, but the caller gives the total and the ratio
            /// is derived from it. It needs _StockDebutEmetteur to have been passed to the
            /// constructor.
            /// </summary>
            public void SetStockQuantite(ContexteMetier ContexteMetier, int QteTotal)
            {
                if (Modifiable)
                {
                    int TotalStock = 0;
                    List<QteReparti> list = new List<QteReparti>();

                    for (int Taille = 1; Taille <= _MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; Taille++)
                    {
                        int Qte;

                        Qte = _StockDebutEmetteur.GetQuantite(Taille);
                        bool UniquementProvenance = false;
                        int QteRestant = _StockDebutEmetteur.GetQuantite(Taille, MvtTransfert.TypeLigneAffiche.StockFin, ref UniquementProvenance);
                        TotalStock += Qte;
                        if (Qte != 0)
                        {
                            QteReparti qr = new QteReparti();
                            qr.QteEmetteur = Qte;
                            qr.QteEmetteurRestant = QteRestant + GetQuantite(Taille);
                            qr.Post = Taille;
                            list.Add(qr);
                        }
                    }

                    // This also keeps the division below from dividing by zero.
                    if (TotalStock == 0)
                    {
                        return;
                    }

                    // For example, asking for 9 out of 17 in stock gives a ratio of about 0.5294
                    // for every size.
                    decimal p100 = (decimal)QteTotal / (decimal)TotalStock;
                    SetStock(ContexteMetier, list, QteTotal, p100);
                }
            }

            /// <summary>
            /// Largest-remainder split. Each size first gets the truncated share of its weight. If
            /// the sum falls short of QteTotal, sizes are ranked and topped up by one unit each.
            /// All sizes are then zeroed and only listed sizes are written. Worked example with
            /// stocks 10 and 7 and QteTotal 9: the shares are 5.294 and 3.706, giving 5 and 3, a
            /// total of 8. The size with remainder .706 gets the extra unit, ending at 5 and 4.
            /// </summary>
            void SetStock(ContexteMetier ContexteMetier, List<QteReparti> list, int QteTotal, decimal P100)
            {
                int TotalStock = 0;
                foreach (QteReparti qr in list)
                {
                    qr.QteRef = (decimal)qr.QteEmetteur * P100;
                    // Math.Truncate rounds toward zero, so the sum of QteReel never goes over the
                    // sum of QteRef for non-negative weights.
                    qr.QteReel = (int)Math.Truncate(qr.QteRef);
                    qr.RestQteRef = qr.QteRef - qr.QteReel;
                    TotalStock += qr.QteReel;
                }

                // Rounding only ever adds units. When the truncated sum already reaches QteTotal,
                // as with 5.0 plus 3.5 against a target of 8, no size is changed.
                if (TotalStock < QteTotal)
                {
                    // Sorts by remainder, largest first. On equal remainders, the size with the
                    // larger cap comes first: two sizes at .5 with caps 9 and 4 are ordered 9 then
                    // 4.
                    list.Sort(delegate (QteReparti x, QteReparti y)
                    {
                        int cr = -1 * x.RestQteRef.CompareTo(y.RestQteRef);
                        if (cr == 0)
                        {
                            cr = -1 * x.QteEmetteurRestant.CompareTo(y.QteEmetteurRestant);
                        }
                        return cr;
                    });

                    // A single pass that gives each size at most one extra unit. When caps block,
                    // the total can stay below QteTotal.
                    foreach (QteReparti qr in list)
                    {
                        // A size whose cap is not above its current share is skipped, so the
                        // emitter's remaining stock for that size bounds the extra unit.
                        if (qr.QteEmetteurRestant > qr.QteReel)
                        {
                            qr.QteReel++;
                            TotalStock++;
                        }

                        // Checked after each size so the pass stops as soon as the target is met,
                        // leaving lower-ranked sizes at their truncated share.
                        if (TotalStock >= QteTotal)
                        {
                            break;
                        }
                    }
                }

                // Zeroing every size first clears sizes that have no entry in the list, such as
                // those with zero start stock.
                for (int Taille = 1; Taille <= _MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; Taille++)
                {
                    SetQuantite(ContexteMetier, Taille, 0);
                }
                // Writes in list order, which may be sorted rather than size order; each size
                // appears once, so the order does not change the result.
                foreach (QteReparti qr in list)
                {
                    SetQuantite(ContexteMetier, qr.Post, qr.QteReel);
                }
            }

            /// <summary>
            /// Only stores its arguments. Modifiable defaults to false, which turns every setter
            /// above into a no-op. SetStockPourcentage and SetStockQuantite read StockDebutEmetteur
            /// without a null check, so lines that use them need it supplied.
            /// </summary>
            internal MvtTransfert(MetierMvt MetierMvt, TypeLigneAffiche Type, long No_Magasin,
                         TClassTable CritMod, int Sens, object No_MagasinLien = null, bool Modifiable = false,
                          MvtTransfert StockDebutEmetteur = null, MvtTransfert StockFinEmetteur = null)
            {
                _MetierMvt = MetierMvt;
                this._Type = Type;
                this._No_Magasin = No_Magasin;
                this._No_MagasinLien = No_MagasinLien;
                this._CritMod = CritMod;
                this.Modifiable = Modifiable;
                this._Sens = Sens;
                _StockFinEmetteur = StockFinEmetteur;
                _StockDebutEmetteur = StockDebutEmetteur;
            }
        }

        /// <summary>
        /// List of transfer lines that drops, on Add, any line whose kind is not fully covered by
        /// the mask given at construction.
        /// </summary>
        class ListMvtTransfert : List<MvtTransfert>
        {
            readonly MvtTransfert.TypeLigneAffiche _TypeLigne;

            public ListMvtTransfert(MvtTransfert.TypeLigneAffiche TypeLigne)
            {
                _TypeLigne = TypeLigne;
            }

            /// <summary>
            /// A line is kept only when every bit of its TypeDeLigne is in the mask. With mask
            /// Cde|Liv, a Liv line is kept, while a Liv|Vte line is dropped. A TypeDeLigne of zero
            /// always passes. Because Add is hidden with new rather than overridden, calls made
            /// through a List&lt;MvtTransfert&gt; reference or through AddRange skip this filter.
            /// </summary>
            public new void Add(MvtTransfert MvtTransfert)
            {
                if ((_TypeLigne & MvtTransfert.TypeDeLigne) == MvtTransfert.TypeDeLigne)
                {
                    base.Add(MvtTransfert);
                }
            }
        }

        //      
        // Pour le trie des magasins
        //      
        class _SortSaisie : IComparer<long>
        {
            /// <summary>
            /// Supplies _ParamsValues and _DicNomMagasins for formatting the names of the ids being
            /// compared.
            /// </summary>
            MetierMvt _MetierMvt;

            public _SortSaisie(MetierMvt MetierMvt)
            {
                _MetierMvt = MetierMvt;
            }

            /// <summary>
            /// Orders store ids by formatted name. When both names start with a number followed by
            /// a space, those numbers are compared as integers, so "2 ..." sorts before "10 ...",
            /// which a string compare would reverse. An id missing from _DicNomMagasins makes the
            /// dictionary lookup throw.
            /// </summary>
            public int Compare(long x, long y)
            {
                string Nom0 = ProcedureFormatage.PMagasin(_MetierMvt._ParamsValues,
                                                                              null,
                                                                              _MetierMvt._DicNomMagasins[x].Nom);
                string Nom1 = ProcedureFormatage.PMagasin(_MetierMvt._ParamsValues,
                                                                             null,
                                                                             _MetierMvt._DicNomMagasins[y].Nom);
                string[] Point0 = Nom0.Split(' ');
                string[] Point1;
                // The second name is split only when the first one already starts with a number.
                if (FormatString.IsNumeric(Point0[0]))
                {
                    Point1 = Nom1.Split(' ');
                    if (FormatString.IsNumeric(Point1[0]))
                    {
                        // If Convert.ToInt32 fails, for example on a number too large for an int,
                        // the exception is swallowed and the string compare below decides instead.
                        try
                        {
                            return Convert.ToInt32(Point0[0]).CompareTo(Convert.ToInt32(Point1[0]));
                        }
                        catch
                        {
                        }
                    }
                }
                // Reached when either name lacks a leading number; string.CompareTo uses the
                // current culture's ordering.
                return Nom0.CompareTo(Nom1);
            }
        }

        #endregion

        /// <summary>
        /// Read-only view of one size, built from a label row (_libtaille) and an availability row
        /// (_DispoTaille). Most getters fall back to a default when a row or column value is null.
        /// </summary>
        public class MvtTaille : IMetierData
        {
            /// <summary>
            /// Label row whose columns "libelle", "no_libtaille" and "no_grille_taille" feed
            /// libTaille, NolibTaille and No_GrilleTaille. When it is null those properties return
            /// "" or 0.
            /// </summary>
            internal TClassTable _libtaille;
            /// <summary>
            /// Availability row read through its "dispo", "dispopack", "vractaille" and date
            /// columns.
            /// </summary>
            internal TClassTable _DispoTaille;

            readonly MetierMvt _MetierMvt;
            readonly int _Ordre;

            /// <summary>
            /// Size-level flag; ADispo also requires LocalComportement.ADispo to be set.
            /// </summary>
            internal bool _ADispo;

            public MagicNumber MagicLibTaille
            {
                get
                {
                    if (_libtaille != null)
                    {
                        return _libtaille.MagicNumber;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Takes whichever of DispoVrac and DispoPack has the larger underlying integer value,
            /// so the result depends on how TypeDispo numbers its members. When both rows are
            /// missing, it is Jamais.
            /// </summary>
            public MetierDisponibilite.TypeDispo Dispo
            {
                get
                {
                    return (MetierDisponibilite.TypeDispo)Math.Max((int)DispoVrac, (int)DispoPack);
                }
            }

            /// <summary>
            /// With no row or a null column value this returns true, unlike the availability
            /// getters, which fall back to Jamais.
            /// </summary>
            public bool VracTaille
            {
                get
                {
                    if (_DispoTaille == null || _DispoTaille["vractaille"] == null)
                    {
                        return true;
                    }

                    return (bool)_DispoTaille["vractaille"];
                }
            }

            /// <summary>
            /// This getter and the two date getters after it index _DispoTaille without the null
            /// check the other getters make, so they need the row set. A null cell gives a null
            /// DateTime?.
            /// </summary>
            public DateTime? DateDispoVrac
            {
                get
                {
                    return (DateTime?)_DispoTaille["date_dispo"];
                }
            }

            public DateTime? DateDispoPack
            {
                get
                {
                    return (DateTime?)_DispoTaille["date_dispopack"];
                }
            }

            public DateTime? DateMEP
            {
                get
                {
                    return (DateTime?)_DispoTaille["date_mep"];
                }
            }

            /// <summary>
            /// Returns Jamais when the row or its "dispo" value is null; otherwise it casts the
            /// stored value straight to TypeDispo.
            /// </summary>
            public MetierDisponibilite.TypeDispo DispoVrac
            {
                get
                {
                    if (_DispoTaille == null || _DispoTaille["dispo"] == null)
                    {
                        return MetierDisponibilite.TypeDispo.Jamais;
                    }

                    return (MetierDisponibilite.TypeDispo)_DispoTaille["dispo"];
                }
            }

            public MetierDisponibilite.TypeDispo DispoPack
            {
                get
                {
                    if (_DispoTaille == null || _DispoTaille["dispopack"] == null)
                    {
                        return MetierDisponibilite.TypeDispo.Jamais;
                    }

                    return (MetierDisponibilite.TypeDispo)_DispoTaille["dispopack"];
                }
            }

            /// <summary>
            /// True only when the global LocalComportement.ADispo setting and this size's own flag
            /// are both set.
            /// </summary>
            public bool ADispo
            {
                get
                {
                    return _MetierMvt._ParamsValues.LocalComportement.ADispo && _ADispo;
                }
            }

            /// <summary>
            /// Returns an empty string, not null, when there is no label row.
            /// </summary>
            public string libTaille
            {
                get
                {
                    if (_libtaille != null)
                    {
                        return (string)_libtaille["libelle"];
                    }
                    return "";
                }
            }

            /// <summary>
            /// Returns 0 when there is no label row; otherwise it unboxes the column as long, so
            /// the stored value must be a boxed long.
            /// </summary>
            public long NolibTaille
            {
                get
                {
                    if (_libtaille != null)
                    {
                        return (long)_libtaille["no_libtaille"];
                    }
                    return 0;
                }
            }

            public int Ordre
            {
                get
                {
                    return _Ordre;
                }
            }

            /// <summary>
            /// Same rule as NolibTaille: 0 without a label row, else the "no_grille_taille" column
            /// unboxed as long.
            /// </summary>
            public long No_GrilleTaille
            {
                get
                {
                    if (_libtaille != null)
                    {
                        return (long)_libtaille["no_grille_taille"];
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Availability rows are not passed here; _libtaille and _DispoTaille are internal
            /// fields assigned afterwards, so until then every getter returns its default.
            /// </summary>
            internal MvtTaille(MetierMvt MetierMvt, int Ordre, bool ADispo)
            {
                this._MetierMvt = MetierMvt;
                this._Ordre = Ordre;
                this._ADispo = ADispo;
            }
        }


        #region type d'enregistrement

        /// <summary>
        /// Type pour les réceptions
        /// </summary>
        public enum TypeRealMvt
        {
            /// <summary>
            /// Indéfinit
            /// </summary>
            Aucune = 0x0000,

            /// <summary>
            /// Toutes les réceptions fournisseurs
            /// </summary>
            [System.ComponentModel.Description("Réceptions fournisseurs")]
            ReceptionFournisseur = 0x0001,

            /// <summary>
            /// Tous les ajustements de stocks
            /// </summary>
            [System.ComponentModel.Description("Ajustements de stocks")]
            AjustementStock = 0x0002,

            /// <summary>
            /// Price-change movements. Its value, 0x0004, is a single bit like its neighbours in
            /// this part of the enum.
            /// </summary>
            [System.ComponentModel.Description("Changements de tarifications")]
            Tarification = 0x0004,

            /// <summary>
            /// Label-request movements, single bit 0x0008.
            /// </summary>
            [System.ComponentModel.Description("Demandes d'étiquettes")]
            Etiquette = 0x0008,

            /// <summary>
            /// Toutes les commandes fournisseurs
            /// </summary>
            [System.ComponentModel.Description("Commandes fournisseurs")]
            CommandeFournisseur = 0x0010,

            /// <summary>
            /// Toutes les ventes entre magasins + préparation transfert
            /// </summary>
            [System.ComponentModel.Description("Préparation de transfert ou Commandes internes")]
            CommandeInterne = 0x0020,

            /// <summary>
            /// Tous les transferts.
            /// </summary>
            [System.ComponentModel.Description("Transferts de marchandises")]
            EmissionStock = 0x0040,

            /// <summary>
            /// Tous les contrôles et réception des transfert.
            /// </summary>
            [System.ComponentModel.Description("Réceptions et contrôles de transfert")]
            ReceptionStock = 0x0080,

            /// <summary>
            /// Dans un transfert, le bon magasin qui reçoit la marchandise (les codes lus y sont rapprochés) : choisit les ReceptionStock.
            /// </summary>
            Transfert = 0x0180,

            /// <summary>
            /// Tous les devis clients.
            /// </summary>
            [System.ComponentModel.Description("Devis clients")]
            Devis = 0xA0,

            /// <summary>
            /// Commande clients
            /// </summary>
            [System.ComponentModel.Description("Commandes clients")]
            CommmandeClient = 0xB0,

            /// <summary>
            /// Ventes 
            /// </summary>
            [System.ComponentModel.Description("Rétrocession et ventes en gros")]
            VenteClient = 0xC0,

            /// <summary>
            /// Virtuel
            /// </summary>
            [System.ComponentModel.Description("Type virtuel")]
            Virtuel = 0xF0,


            /// <summary>
            /// Temporaire
            /// </summary>
            [System.ComponentModel.Description("Type temporaire")]
            TmpReception = 0xF1,
        }

        /// <summary>
        /// Type dans les réceptions
        /// </summary>
        public enum TypeUniversalMvt
        {
            /// <summary>
            /// Indéfinit
            /// </summary>
            Aucun = 0x0000,

            #region Réceptions fournisseurs

            /// <summary>
            /// LD Réception directe de saison, sans article
            /// </summary>
            [System.ComponentModel.Description("LD = Réception directe de saison")]
            LD = 0x1001,
            /// <summary>
            /// 1002 LC Réception sur commande de saison, sans article
            /// </summary>
            [System.ComponentModel.Description("LC = Réception sur commande de saison")]
            LC = 0x1002,
            /// <summary>
            /// 1003 LB Réception de saison par code barres
            /// </summary>
            [System.ComponentModel.Description("LB = Réception de saison par codes barres")]
            LB = 0x1003,
            /// <summary>
            /// 100B LBD Réception directe de saison par code barres
            /// </summary>
            [System.ComponentModel.Description("LBD = Réception directe de saison par cb")]
            LBD = 0x100B,
            /// <summary>
            /// 100C LBC Réception sur commande de saison par code barres
            /// </summary>
            [System.ComponentModel.Description("LBC = Réception sur commande de saison par cb")]
            LBC = 0x100C,
            /// <summary>
            /// 100D RLC Réception sur commandes de réassort
            /// </summary>
            [System.ComponentModel.Description("RLC = Réception sur commandes de réassort")]
            RLC = 0x100D,
            /// <summary>
            /// 103F ABU Ajustement de bon de réception par l'utilisateur
            /// </summary>
            [System.ComponentModel.Description("ABU = Ajustement de bon de réception par l'utilisateur")]
            ABU = 0x103F,

            /// <summary>
            /// 1040 RLD Réception directe de réassort
            /// </summary>
            [System.ComponentModel.Description("RLD = Réception directe de réassort")]
            RLD = 0x1040,
            /// <summary>
            /// 1042 RLB Réception de réassort par code barres
            /// </summary>
            [System.ComponentModel.Description("RLB = Réception de réassort par codes barres")]
            RLB = 0x1042,
            /// <summary>
            /// 1043 RBD Réception directe de réassort par code barres
            /// </summary>
            [System.ComponentModel.Description("RBD = Réception directe de réassort par cb")]
            RBD = 0x1043,
            /// <summary>
            /// 1044 RBC Réception sur commande de réassort par code barres
            /// </summary>
            [System.ComponentModel.Description("RBC = Réception sur commande de réassort par cb")]
            RBC = 0x1044,
            /// <summary>
            /// 107F ARU Ajustement de bon de réassort par l'utilisateur
            /// </summary>
            [System.ComponentModel.Description("ARU = Ajustement de bon de réassort par l'utilisateur")]
            ARU = 0x107F,
            /// <summary>
            /// 1080 AT Ajustement sur transferts
            /// </summary>
            [System.ComponentModel.Description("AT = Ajustement sur transferts")]
            AT = 0x1080,
            #endregion

            #region Ajustement stocks et autres

            /// <summary>
            /// 2082 AE Ajustement sur erreurs
            /// </summary>
            [System.ComponentModel.Description("AE = Ajustement sur erreurs")]
            AE = 0x2082,

            /// <summary>
            /// 2083 AI Ajustement sur inventaires
            /// </summary>
            [System.ComponentModel.Description("AI = Ajustement sur inventaires")]
            AI = 0x2083,

            /// <summary>
            /// 2084 AV Ajustement sur les ventes
            /// </summary>
            [System.ComponentModel.Description("AV = Ajustement sur les ventes")]
            AV = 0x2084,

            /// <summary>
            /// 2085 RF Retour fournisseur
            /// </summary>
            [System.ComponentModel.Description("RF = Retour fournisseur")]
            RF = 0x2085,

            /// <summary>
            /// 2086 RB Retour fournisseur par code barres
            /// </summary>
            [System.ComponentModel.Description("RB = Retour fournisseur par codes barres")]
            RB = 0x2086,

            /// <summary>
            /// 2087 ABE Ajustement par code barres
            /// </summary>
            [System.ComponentModel.Description("ABE = Ajustement par codes barres")]
            ABE = 0x2087,

            /// <summary>
            /// 2088 RS Reprise de stock
            /// </summary>
            [System.ComponentModel.Description("RS = Reprise de stock")]
            RS = 0x2088,

            /// <summary>
            /// 2089 AN Ajustement sur stocks negatifs
            /// </summary>
            [System.ComponentModel.Description("AN = Ajustement sur stocks négatifs")]
            AN = 0x2089,

            /// <summary>
            /// 208A LOT - Transfert des modèles dans les lots
            /// </summary>
            [System.ComponentModel.Description("LOT = Transfert des modèles dans les lots")]
            LOT = 0x208A,

            /// <summary>
            /// 208B ECL - Eclatement des lots vers leur modèle d'origine
            /// </summary>
            [System.ComponentModel.Description("ECL = Éclatement des lots vers leur modèle d'origine")]
            ECL = 0x208B,

            /// <summary>
            /// 208C RFD Retour fournisseur des défectueux
            /// </summary>
            [System.ComponentModel.Description("RFD = Retour fournisseur des défectueux")]
            RFD = 0x208C,

            /// <summary>
            /// 208D BDD Bon pour destruction de défectueux
            /// </summary>
            [System.ComponentModel.Description("BDD = Bon pour destruction de défectueux")]
            BDD = 0x208D,

            /// <summary>
            /// 20FF AAU Ajustement d'un  stocks déjà ajustés par l'utilisateur
            /// </summary>
            [System.ComponentModel.Description("AAU = Ajustement d'un ajustement par l'utilisateur")]
            AAU = 0x20FF,
            #endregion

            #region Tarificateur et demande spéciale d'étiquettes

            /// <summary>
            /// Changments de prix
            /// </summary>
            [System.ComponentModel.Description("CP = Changement de prix")]
            CP = 0x4100,

            /// <summary>
            /// Construction de modèles avec tarification
            /// </summary>
            [System.ComponentModel.Description("CT = Création de modèles avec tarification")]
            CT = 0x4101,

            /// <summary>
            /// Demande d'étiquettes de soldes
            /// </summary>
            [System.ComponentModel.Description("PS = Demande d'étiquettes de soldes")]
            PS = 0x8102,

            /// <summary>
            /// Demande d'étiquettes
            /// </summary>
            [System.ComponentModel.Description("ET = Demande d'étiquettes")]
            ET = 0x8103,

            #endregion

            #region Commande fournisseur

            #region Commande de saison

            /// <summary>
            /// 10000 SCD = Commande de saison
            /// </summary>
            [System.ComponentModel.Description("SCD = Commande de saison")]
            SCD = 0x10000,

            /// <summary>
            /// 10001 SCP = Commande de saison annulée partiellement
            /// </summary>
            [System.ComponentModel.Description("SCP = Commande de saison annulée partiellement")]
            SCP = 0x10001,

            /// <summary>
            /// 10002 SCA = Commande de saison annulée
            /// </summary>
            [System.ComponentModel.Description("SCA = Commande de saison annulée")]
            SCA = 0x10002,

            /// <summary>
            /// 10003 SCR = Commande de saison entièrement reçue
            /// </summary>
            [System.ComponentModel.Description("SCR = Commande entièrement reçue")]
            SCR = 0x10003,

            /// <summary>
            /// 10004 SRP = Commande de saison reçue et annulée
            /// </summary>
            [System.ComponentModel.Description("SRP = Commande reçue et annulée")]
            SRP = 0x10004,
            #endregion

            #region Commande de réassort

            /// <summary>
            /// 10100 RCD = Commande de réassort
            /// </summary>
            [System.ComponentModel.Description("RCD = Commande de réassort")]
            RCD = 0x10100,

            /// <summary>
            /// 10101 RCP = Commande de réassort annulée partiellement
            /// </summary>
            [System.ComponentModel.Description("RCP = Commande de réassort annulée partiellement")]
            RCP = 0x10101,

            /// <summary>
            /// 10102 RCA = Commande de réassort annulée
            /// </summary>
            [System.ComponentModel.Description("RCA = Commande de réassort annulée")]
            RCA = 0x10102,

            /// <summary>
            /// 10103 RCR = Commande de réassort entièrement reçue
            /// </summary>
            [System.ComponentModel.Description("RCR = Commande de réassort entièrement reçue")]
            RCR = 0x10103,

            /// <summary>
            /// 10104 RRP = Commande de réassort reçue et annulée
            /// </summary>
            [System.ComponentModel.Description("RRP = Commande de réassort reçue et annulée")]
            RRP = 0x10104,
            #endregion
            #endregion

            #region Commande interne
            /// <summary>
            /// 200000 CTR = Commande interne
            /// </summary>
            [System.ComponentModel.Description("CTR = Commande interne")]
            CommandInterne = 0x200000,
            /// <summary>
            /// 200001 PTR = Préparation de marchandises de stock
            /// </summary>
            [System.ComponentModel.Description("PTR = Préparation de marchandises de stock")]
            PrepaTra = 0x200001,
            /// <summary>
            /// 201000 VCT = Commande interne avec vente à un autre magasin
            /// </summary>
            [System.ComponentModel.Description("VCT = Commande interne avec vente à un autre magasin")]
            CommandInterneVte = 0x201000,
            /// <summary>
            /// 201001 VPT = Préparation de marchandises de stock à un autre magasin
            /// </summary>
            [System.ComponentModel.Description("VPT = Préparation de marchandises de stock à un autre magasin")]
            PrepaTraVte = 0x201001,
            #endregion

            #region Transfert sur stock
            /// <summary>
            /// 400000 ETR = Transferts de marchandises
            /// </summary>
            [System.ComponentModel.Description("ETR = Transferts de marchandises")]
            EmissionTra = 0x400000,

            /// <summary>
            /// 400002 TSMS = Transfert préparé par le prestataire logistique (fichiers Ralvemex)
            /// </summary>
            [System.ComponentModel.Description("TSMS = Transfert par le prestataire logistique")]
            TSMS = 0x400002,

            /// <summary>
            /// 401000, VTR = Ventes à un autre magasin
            /// </summary>
            [System.ComponentModel.Description("VTR = Ventes à un autre magasin")]
            EmissionVteTra = 0x401000,

            /// <summary>
            /// 401101, VCR = Ventes à un autre magasin sur une commande fournisseur
            /// </summary>
            [System.ComponentModel.Description("VCR = Ventes à un autre magasin sur une commande fournisseur")]
            EmissionVteCdeTra = 0x401101,
            /// <summary>
            ///  40FF01, ECA = Correction automatique
            /// </summary>
            [System.ComponentModel.Description("ECA = Correction automatique")]
            EmissionCorrectionAutoTra = 0x40FF01,
            /// <summary>
            ///  402000, ERT = Retour de stock après un VTR (génération d'un avoir)
            /// </summary>
            [System.ComponentModel.Description("ERT = Retour de stock après un VTR (génération d'un avoir)")]
            EmissionRet = 0x402000,
            /// <summary>
            ///  403000, TSM = Transfert entre une société et un magasin (facturable comme une émission)
            /// </summary>
            [System.ComponentModel.Description("TSM = Transfert entre société et magasin")]
            TransfertSocieteEtMagasin = 0x403000,
            /// <summary>
            /// 40FFFF, AN = Annulation de transfert
            /// </summary>
            [System.ComponentModel.Description("AN = Annulation de transfert")]
            AnnulationETra = 0x40FFFF,
            #endregion

            #region Réception sur transfert
            /// <summary>
            /// 800000 RTR = Réceptions de transferts
            /// </summary>
            [System.ComponentModel.Description("RTR = Réceptions de transferts")]
            ReceptionTra = 0x800000,

            /// <summary>
            /// 801000, ATR = Achat d'un autre magasin
            /// </summary>
            [System.ComponentModel.Description("ATR = Achat à un autre magasin")]
            ReceptionAchTra = 0x801000,

            /// <summary>
            /// 801101, ACR = Achat d'un autre magasin sur une commande fournisseur
            /// </summary>
            [System.ComponentModel.Description("ACR = Achat à un autre magasin sur une commande fournisseur")]
            ReceptionAchCdeTra = 0x801101,
            /// <summary>
            ///  80FF01, RCA = Correction automatique
            /// </summary>
            [System.ComponentModel.Description("RCA = Correction automatique")]
            ReceptionCorrectionAutoTra = 0x80FF01,
            /// <summary>
            ///  802000, RRT = Retour de stock après un VTR (génération d'un avoir)
            /// </summary>
            [System.ComponentModel.Description("RRT = Retour de stock après un VTR (génération d'un avoir)")]
            ReceptionRet = 0x802000,
            /// <summary>
            ///  80FFFF, AN = Annulation de transfert
            /// </summary>
            [System.ComponentModel.Description("AN = Annulation de transfert")]
            AnnulationRTra = 0x80FFFF,
            #endregion

            #region CDE CLIENT

            /// <summary>
            ///   Devis
            /// </summary>
            [System.ComponentModel.Description("DCG = Devis client")]
            Devis = 0xA01000,

            /// <summary>
            ///   Cde Client
            /// </summary>
            [System.ComponentModel.Description("CCG = Commande client")]
            CdeClient = 0xB01000,

            /// <summary>
            ///   Rétrocession
            /// </summary>
            [System.ComponentModel.Description("RCG = Rétrocession")]
            Retrocession = 0xC01000,

            /// <summary>
            ///    VTE
            /// </summary>
            [System.ComponentModel.Description("VEG = Vente en gros")]
            VteEnGros = 0xC00001,

            /// <summary>
            ///   Annulation de livraison
            /// </summary>
            [System.ComponentModel.Description("AN = Annulation de transfert")]
            AnnulationVteEnGros = 0xC0FFFF,
            #endregion

            #region Validation Transfert
            /// <summary>
            /// F00000, Validation Transfert
            /// </summary>
            [System.ComponentModel.Description("VA = Contrôle et validation des transferts")]
            ControleTra = 0xF00000,

            /// <summary>
            /// F00001, Validation commande interne
            /// </summary>
            [System.ComponentModel.Description("VCI = Contrôle et validation de commande interne")]
            ControleTraCI = 0xF00001,

            /// <summary>
            /// F00002, Validation Réception
            /// </summary>
            [System.ComponentModel.Description("VRE = Contrôle et validation de réception de stock sur transfert")]
            ControleTraRE = 0xF00002,

            /// <summary>
            /// F10000, Réception temporaire
            /// </summary>
            [System.ComponentModel.Description("TRT = réception temporaire n'affecte pas le stock")]
            TmpReception = 0xF10000
            #endregion
        }

        #endregion

        #region Clone
        /// <summary>
        /// Kind of copy made of a movement; the members are numbered 0 to 2.
        /// </summary>
        public enum CloneType
        {
            Annule = 0,
            CollectionMagasin= 1,
            Brouillon = 2
        }
        #endregion

        #region Politique

        /// <summary>
        /// TransfertDirect and TransfertDirectEmetteurControleRecepteur use the same values, 0x103
        /// and 0x101, as in PolitiqueDeTransfert, so casting through int between the two enums
        /// keeps the meaning. Aucune, 0, has no counterpart there.
        /// </summary>
        public enum PolitiqueDeSaisie
            {
            Aucune = 0,
            [System.ComponentModel.Description("Transfert direct")]
            TransfertDirect = 0x103,
            [System.ComponentModel.Description("Transfert direct sur le magasin émetteur, avec un contrôle sur le magasin récepteur")]
            TransfertDirectEmetteurControleRecepteur = 0x101,
        }

        /// <summary>
        /// A flags enum: Auto is the empty set, and FixePc, FixePv and FixePvDepot can be combined,
        /// for example FixePc|FixePv equals 0x3.
        /// </summary>
        [Flags()]
        public enum SaisiePrix
        {
            Auto = 0x0,
            FixePc = 0x1,
            FixePv = 0x2,
            FixePvDepot = 0x4,
        }

        /// <summary>
        /// Same two members and values as in PolitiqueDeSaisie, without the Aucune member.
        /// </summary>
        public enum PolitiqueDeTransfert
            {
            [System.ComponentModel.Description("Transfert direct")]
            TransfertDirect = 0x103,
            [System.ComponentModel.Description("Transfert direct sur le magasin émetteur, avec un contrôle sur le magasin récepteur")]
            TransfertDirectEmetteurControleRecepteur = 0x101,
        }

        /// <summary>
        /// Two-value choice: PvDepot forces the depot's sale price, as its description states.
        /// </summary>
        public enum PolitiquePrixBoutique
        {
            [System.ComponentModel.Description("Aucune")]
            Aucune = 0,
            [System.ComponentModel.Description("Force la valeur du prix de vente du dépôt")]
            PvDepot = 1,
        }

        /// <summary>
        /// The manual members are the automatic ones plus 0x100. In each case, the low byte equals
        /// the value of the policy named as its default: ManuelPamp 0x101 matches Pamp 1, ManuelPcf
        /// 0x102 matches Pcf 2, and ManuelPa 0x103 matches Pa 3. Tarification has no manual
        /// counterpart.
        /// </summary>
        public enum PolitiquePrixCession
        {
            Aucune = 0,
            [System.ComponentModel.Description("Pamp x Coefficient")]
            Pamp = 1,
            [System.ComponentModel.Description("PCF x Coefficient")]
            Pcf = 2,
            [System.ComponentModel.Description("Dernier PA x Coefficient")]
            Pa = 3,
            [System.ComponentModel.Description("Tarifications")]
            Tarification = 4,
            [System.ComponentModel.Description("Manuel (defaut Pamp x Coefficient)")]
            ManuelPamp = 0x101,
            [System.ComponentModel.Description("Manuel (defaut PCF x Coefficient)")]
            ManuelPcf = 0x102,
            [System.ComponentModel.Description("Manuel (defaut PA x Coefficient)")]
            ManuelPa = 0x103,
        }

        /// <summary>
        /// Donne les sens des transferts
        /// </summary>
        public enum SensMvt
        {
            /// <summary>
            /// - inconnu
            /// </summary>
            Aucun = 0x00,
            /// <summary>
            /// + uniquement le crédit
            /// </summary>
            Credit = 1,
            /// <summary>
            /// - uniquement le débit
            /// </summary>
            Debit = -1
        }

        #endregion

        #region Cde Interne/reassort

        /// <summary>
        /// Plain data holder with public fields and no logic for one ordered article line. Fields
        /// stay at zero or false until set.
        /// </summary>
        class CdeArt
        {
            public int QteCde;
            public long No_DetCde;
            public long No_LibTaille;
            public decimal PA_HC;
            public decimal PA;
            public decimal PV;
            public int Order;
            public long No_Magasin;

            public int qteLiv;
            public long no_ligcde;
            public long no_entcde;

            public bool PM;

            public long no_groupe_taxe;
            public long no_critmod;
        }

        /// <summary>
        /// Créé depuis la nouvelle saisie
        /// </summary>
        class TransfertInfo
        {
            /// <summary>
            /// Plain data holder with public fields and no logic, one quantity record per store and
            /// size, keyed by No_MagasinDemande, No_LibTaille and No_CritMod. Unset fields stay at
            /// zero.
            /// </summary>
            public int Qt_Cde;
            public int Qt_Liv;
            public long No_MagasinDemande;
            public int Ordre;
            public long No_LibTaille;

            public long No_CritMod;
        }
        #endregion
    }
}
