/*
 * Business rules for a stock movement being edited: they read and write the header record
 * `_MvtEnt` and its child tables `mvtmagasin`, `mvtlig` and `mvtdet`. The getters work out the
 * policies (entry, cession price, shop price) and default sub-types that the header's real type or
 * universal sub-type allows, and fall back to the `_ParamsValues` store while a movement is being
 * created. The setters check values against those lists, then write header columns and copy them
 * down to each magasin record. Pricing changes (tarification, manual cost or sale price) go
 * through every detail under `MutexRead` and call `SetPrix`. The cached choices in
 * `_TarifcationEncours` and `_SaisiePrix` take precedence over what is stored on the header.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Replication = RepGestionBase.Replication;

using RepMetier;
using RepCommon;
using RepGestionBase;
using TemplateObjet;
using logger;
using LoadResources;

using IOLicence;


namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        #region GET
        /// <summary>
        /// Only internal orders and stock emission or reception get the two transfer policies.
        /// Quotes, client orders, client sales and every other real type get an empty list.
        /// </summary>
        public List<PolitiqueDeSaisie> GetPolitiqueDeSaisie()
        {
            List<PolitiqueDeSaisie> l = new List<PolitiqueDeSaisie>();

            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.CommandeInterne:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    l.Add(PolitiqueDeSaisie.TransfertDirect);
                    l.Add(PolitiqueDeSaisie.TransfertDirectEmetteurControleRecepteur);
                    break;

                case TypeRealMvt.Devis:
                    {
                    }
                    break;

                case TypeRealMvt.CommmandeClient:
                    {
                    }
                    break;

                case TypeRealMvt.VenteClient:
                    {
                    }
                    break;
            }
            return (l);
        }

        public PolitiqueDeSaisie GetPolitiqueDeSaisieDefaut()
        {
            // A default is computed only while the movement is being created and its
            // `politiquedesaisie` column is still null. In every other state the stored value is
            // returned at the end.
            if (IsCreation())
            {
                if (_MvtEnt["politiquedesaisie"] == null)
                {
                    switch (GetMvtEntTypeEntConfiguration())
                    {
                        case TypeRealMvt.CommandeInterne:
                        case TypeRealMvt.EmissionStock:
                        case TypeRealMvt.ReceptionStock:
                            {
                                try
                                {
                                    // The local behaviour setting is cast straight to the enum. If
                                    // reading or converting it throws, `TransfertDirect` is
                                    // returned instead.
                                    return (PolitiqueDeSaisie)_ParamsValues.LocalComportement.PolitiqueDeSaisie;
                                }
                                catch
                                {
                                    return (PolitiqueDeSaisie.TransfertDirect);
                                }
                            }
                    }
                    // Real types other than the three stock types have no entry policy during
                    // creation.
                    return (PolitiqueDeSaisie.Aucune);
                }
            }
            return GetMvtEntPolitiqueDeSaisie();
        }

        public List<PolitiquePrixCession> GetPolitiquePrixCession(ContexteMetier ContexteMetier)
        {
            List<PolitiquePrixCession> l = new List<PolitiquePrixCession>();
            // The upper 16 bits of a universal sub-type hold its real type, so shifting right by
            // 16 gives the branch key. For example, a sub-type of 0x00050210 selects real type 5.
            switch ((TypeRealMvt)((int)GetMvtEntSousTypeConfiguration() >> 16))
            {
                case TypeRealMvt.TmpReception:
                case TypeRealMvt.CommandeInterne:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                case TypeRealMvt.Virtuel:
                    {
                        l.Add(PolitiquePrixCession.ManuelPa);
                        l.Add(PolitiquePrixCession.ManuelPamp);
                        l.Add(PolitiquePrixCession.ManuelPcf);
                        l.Add(PolitiquePrixCession.Pa);
                        l.Add(PolitiquePrixCession.Pamp);
                        l.Add(PolitiquePrixCession.Pcf);
                        // `Tarification` is offered only when a licence object exists and contains
                        // the price-grid option. Without it, the six cost-based policies remain.
                        if (ContexteMetier.IOLicence != null && ContexteMetier.IOLicence.ContainsAll(IOLicenceOptions.piGestion_GrilleTarifaire))
                        {
                            l.Add(PolitiquePrixCession.Tarification);
                        }
                    }
                    break;

                case TypeRealMvt.VenteClient:
                    // For client sales the full sub-type decides. Quotes, client orders and
                    // wholesale offer only `Tarification`, so without the licence option their
                    // list is empty. Retrocession offers the six cost-based policies but never
                    // `Tarification`. Any other sales sub-type gets an empty list.
                    switch (GetMvtEntSousTypeConfiguration())
                    {
                        case TypeUniversalMvt.Devis:
                        case TypeUniversalMvt.CdeClient:
                        case TypeUniversalMvt.VteEnGros:
                            if (ContexteMetier.IOLicence != null && ContexteMetier.IOLicence.ContainsAll(IOLicenceOptions.piGestion_GrilleTarifaire))
                            {
                                l.Add(PolitiquePrixCession.Tarification);
                            }
                            break;

                        case TypeUniversalMvt.Retrocession:
                            {
                                l.Add(PolitiquePrixCession.ManuelPa);
                                l.Add(PolitiquePrixCession.ManuelPamp);
                                l.Add(PolitiquePrixCession.ManuelPcf);
                                l.Add(PolitiquePrixCession.Pa);
                                l.Add(PolitiquePrixCession.Pamp);
                                l.Add(PolitiquePrixCession.Pcf);
                            }
                            break;
                    }
                    break;

                default:
                    {
                        // Real types not listed above can only use `Pamp`.
                        l.Add(PolitiquePrixCession.Pamp);
                    }
                    break;
            }
            return (l);
        }

        public PolitiquePrixCession GetPolitiquePrixCessionDefaut()
        {
            // As with the entry policy, a default replaces the stored value only during creation
            // while `politiqueprixcession` is null. Otherwise the header value is returned.
            if (IsCreation())
            {
                if (_MvtEnt["politiqueprixcession"] == null)
                {
                    switch (GetMvtEntSousTypeConfiguration())
                    {
                        case TypeUniversalMvt.CommandInterneVte:
                        case TypeUniversalMvt.PrepaTraVte:
                        case TypeUniversalMvt.EmissionTra:
                        case TypeUniversalMvt.EmissionVteTra:
                        case TypeUniversalMvt.EmissionVteCdeTra:
                        case TypeUniversalMvt.EmissionRet:
                        case TypeUniversalMvt.ReceptionTra:
                        case TypeUniversalMvt.ReceptionAchTra:
                        case TypeUniversalMvt.ReceptionAchCdeTra:
                        case TypeUniversalMvt.ReceptionRet:
                            {
                                try
                                {
                                    // A zero setting is replaced by `Pamp`. The try block also
                                    // returns `Pamp` if reading the setting throws.
                                    if (_ParamsValues.LocalComportement.PolitiquePrixCession == 0)
                                    {
                                        return PolitiquePrixCession.Pamp;
                                    }
                                    else
                                    {
                                        return (PolitiquePrixCession)_ParamsValues.LocalComportement.PolitiquePrixCession;
                                    }
                                }
                                catch
                                {
                                    return PolitiquePrixCession.Pamp;
                                }
                            }

                        case TypeUniversalMvt.Devis:
                        case TypeUniversalMvt.CdeClient:
                        case TypeUniversalMvt.VteEnGros:
                            // Quotes, client orders and wholesale always default to
                            // `Tarification`, whatever the local setting or licence says.
                            return (PolitiquePrixCession.Tarification);

                        case TypeUniversalMvt.Retrocession:
                            // Retrocession reads the separate sales setting with the same
                            // zero-to-`Pamp` rule. This read sits outside any try block, so an
                            // exception from it propagates to the caller.
                            if (_ParamsValues.LocalComportement.PolitiquePrixCessionVte == 0)
                            {
                                return PolitiquePrixCession.Pamp;
                            }
                            else
                            {
                                return (PolitiquePrixCession)_ParamsValues.LocalComportement.PolitiquePrixCessionVte;
                            }
                    }
                    // Every other sub-type in creation gets the general setting cast as is,
                    // without the zero substitution or the exception fallback.
                    return (PolitiquePrixCession)_ParamsValues.LocalComportement.PolitiquePrixCession;
                }
            }
            return GetMvtEntPolitiquePrixCession();
        }

        public List<PolitiquePrixBoutique> GetPolitiquePrixBoutique()
        {
            List<PolitiquePrixBoutique> l = new List<PolitiquePrixBoutique>();
            // Same split as the entry policies: only the three stock types offer `Aucune` and
            // `PvDepot`, and every other real type gets an empty list.
            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.CommandeInterne:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    {
                        l.Add(PolitiquePrixBoutique.Aucune);
                        l.Add(PolitiquePrixBoutique.PvDepot);
                    }
                    break;

                case TypeRealMvt.Devis:
                    {
                    }
                    break;

                case TypeRealMvt.CommmandeClient:
                    {
                    }
                    break;

                case TypeRealMvt.VenteClient:
                    {
                    }
                    break;
            }
            return (l);
        }

        public PolitiquePrixBoutique GetPolitiquePrixBoutiqueDefaut()
        {
            if (IsCreation())
            {
                if (_MvtEnt["politiqueprixboutique"] == null)
                {
                    switch (GetMvtEntTypeEntConfiguration())
                    {
                        case TypeRealMvt.CommandeInterne:
                        case TypeRealMvt.EmissionStock:
                        case TypeRealMvt.ReceptionStock:
                            {
                                try
                                {
                                    // If reading the local shop-price setting throws, `PvDepot` is
                                    // the fallback. Non-stock types fall through to `Aucune`.
                                    return (PolitiquePrixBoutique)_ParamsValues.LocalComportement.PolitiquePrixBoutique;
                                }
                                catch
                                {
                                    return (PolitiquePrixBoutique.PvDepot);
                                }
                            }
                    }
                    return (PolitiquePrixBoutique.Aucune);
                }
            }
            return GetMvtEntPolitiquePrixBoutique();
        }

        /// <summary>
        /// The flag lives in the parameter store under a key built from the real type number. Stock
        /// emission and reception share the key suffixed with 64, so toggling it for either one
        /// changes both.
        /// </summary>
        public bool IsTypeDefaut()
        {
            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    {
                        return _ParamsValues.GetBool(string.Format("istypedefaut{0}", 64));
                    }
                default:
                    {
                        return _ParamsValues.GetBool(string.Format("istypedefaut{0}", (int)GetMvtEntTypeEntConfiguration()));
                    }
            }
        }

        /// <summary>
        /// Uses the same key choice as `IsTypeDefaut`, so a value written here is the one read back
        /// there.
        /// </summary>
        public void SetTypeDefaut(bool Type)
        {
            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    {
                        _ParamsValues.SetValue(string.Format("istypedefaut{0}", 64), Type);
                    }
                    break;

                default:
                    {
                        _ParamsValues.SetValue(string.Format("istypedefaut{0}", (int)GetMvtEntTypeEntConfiguration()), Type);
                    }
                    break;
            }
        }

        /// <summary>
        /// Enumerates every universal sub-type that belongs to the given real type and has bit 8
        /// clear.
        /// </summary>
        public static List<TypeUniversalMvt> GetTypeDefaut(TypeRealMvt TypeRealMvt)
        {
            List<TypeUniversalMvt> l = new List<TypeUniversalMvt>();

            // Reception is folded onto emission, so both list the same sub-types. This matches the
            // single shared parameter key used for the two types.
            if (TypeRealMvt == TypeRealMvt.ReceptionStock)
            {
                TypeRealMvt = TypeRealMvt.EmissionStock;
            }

            foreach (TypeUniversalMvt TypeUniversalMvt in Enum.GetValues(typeof(TypeUniversalMvt)))
            {
                // For example, 0x00050200 passes for real type 5 because its bit 8 is 0, while
                // 0x00050100 is excluded because bit 8 is set.
                if ((int)TypeUniversalMvt >> 16 == (int)TypeRealMvt &&
                    (((int)TypeUniversalMvt >> 8) & 0x1) != 0x1)
                {
                    l.Add(TypeUniversalMvt);
                }
            }
            return l;
        }

        public List<TypeUniversalMvt> GetTypeDefaut()
        {
            return GetTypeDefaut(GetMvtEntTypeEntConfiguration());
        }

        /// <summary>
        /// Returns the stored default sub-type only while the type-default flag is on. When the
        /// flag is off it returns `Aucun`, even if a value is still stored.
        /// </summary>
        public TypeUniversalMvt GetTypeDefautDefaut()
        {
            if (IsTypeDefaut() == true)
            {
                TypeUniversalMvt TypeUniversalMvt = TypeUniversalMvt.Aucun;

                switch (GetMvtEntTypeEntConfiguration())
                {
                    case TypeRealMvt.EmissionStock:
                    case TypeRealMvt.ReceptionStock:
                        {
                            // Emission and reception again share the key suffixed with 64. A
                            // missing entry is whatever `GetInt32` returns, cast to the enum.
                            TypeUniversalMvt =
                                (TypeUniversalMvt)_ParamsValues.GetInt32(string.Format("gettypedefautdefaut{0}", 64));
                        }
                        break;

                    default:
                        {
                            TypeUniversalMvt =
                                (TypeUniversalMvt)_ParamsValues.GetInt32(string.Format("gettypedefautdefaut{0}", (int)GetMvtEntTypeEntConfiguration()));
                        }
                        break;
                }

                return TypeUniversalMvt;
            }

            return TypeUniversalMvt.Aucun;
        }

        public void SetTypeDefautDefaut(TypeUniversalMvt TypeUniversalMvt)
        {
            // A value outside `GetTypeDefaut()` is ignored silently, so nothing is stored and
            // nothing is thrown. For reception of stock the allowed list is the emission
            // sub-types.
            if (GetTypeDefaut().Contains(TypeUniversalMvt) == true)
            {
                switch (GetMvtEntTypeEntConfiguration())
                {
                    case TypeRealMvt.EmissionStock:
                    case TypeRealMvt.ReceptionStock:
                        {
                            _ParamsValues.SetValue(string.Format("gettypedefautdefaut{0}", 64), (int)TypeUniversalMvt);
                        }
                        break;

                    default:
                        {
                            _ParamsValues.SetValue(string.Format("gettypedefautdefaut{0}", (int)GetMvtEntTypeEntConfiguration()), (int)TypeUniversalMvt);
                        }
                        break;
                }
            }
        }

        public SystemeMetrique GetModeleUnite()
        {
            // Without a current model the unit is the enum's zero value.
            if (_ModeleEnCours != null)
            {
                return (SystemeMetrique)_ModeleEnCours["unite"];
            }
            return 0;
        }

        public int GetModeleTailleEnVente()
        {
            // With no current model the sales pack size defaults to 1. The purchase pack size
            // below follows the same rule.
            if (_ModeleEnCours != null)
            {
                return (int)_ModeleEnCours["tailleenvente"];
            }
            return (1);
        }

        public int GetModeleTailleEnAchat()
        {
            if (_ModeleEnCours != null)
            {
                return (int)_ModeleEnCours["tailleenachat"];
            }
            return (1);
        }

        public bool GetCriterePM()
        {
            if (_ModeleEnCours != null)
            {
                // `Cout` stays true only while no criterion has `pm` set, so the method returns
                // true as soon as one criterion has it. For `pm` values false, true, false, `Cout`
                // becomes false and true is returned. With no criteria at all, false is returned.
                bool Cout = true;

                foreach (TClassTable Critere in (TClassTable)_ModeleEnCours.GetTables("critmod"))
                {
                    Cout &= !(bool)Critere["pm"];
                }
                return !Cout;
            }
            return false;
        }

        public bool GetAutoCoefficient()
        {
            // Unboxes the header column directly, with no default value.
            return (bool)_MvtEnt["autocoef"];
        }
        #endregion

        #region IS
        public bool IsPcManuel()
        {
            // Goes through `GetSaisiePrixEnCours`, so with no explicit choice and a `Tarification`
            // policy the cost price counts as manual.
            return (GetSaisiePrixEnCours() & SaisiePrix.FixePc) == SaisiePrix.FixePc;
        }

        public bool IsPvManuel()
        {
            return (GetSaisiePrixEnCours() & SaisiePrix.FixePv) == SaisiePrix.FixePv;
        }

        public bool IsRecCdeParTra(Replication.MagicNumber MagicMvtMagasin = null)
        {
            // The header sub-type is used unless a magasin key is passed. In that case that
            // magasin's own sub-type decides.
            TypeUniversalMvt TypeUniversalMvt = GetMvtEntSousTypeConfiguration();
            if (MagicMvtMagasin != null)
            {
                TypeUniversalMvt = GetMvtMagasinsSousType(MagicMvtMagasin);
            }
            switch (TypeUniversalMvt)
            {
                case TypeUniversalMvt.EmissionVteCdeTra:
                case TypeUniversalMvt.ReceptionAchCdeTra:
                case TypeUniversalMvt.TmpReception:
                    {
                        return true;
                    }
            }
            return false;
        }
        #endregion

        #region SET

        public RepCommon.Tarification GetMvtEntTarificationEnCours()
        {
            // A tarification chosen during editing overrides the one stored on the header until it
            // is set again.
            if (_TarifcationEncours == null)
            {
                return GetMvtEntTarification();

            }

            return (RepCommon.Tarification)_TarifcationEncours;
        }

        public SaisiePrix GetSaisiePrixEnCours()
        {
            // With no explicit choice yet, the price-entry mode is derived. A policy that includes
            // the `Tarification` flag fixes the cost price, and any other policy means `Auto`.
            if (_SaisiePrix == null)
            {
                if ((GetMvtEntPolitiquePrixCession() & PolitiquePrixCession.Tarification) == PolitiquePrixCession.Tarification)
                {
                    return SaisiePrix.FixePc;
                }
                return SaisiePrix.Auto;
            }

            return (SaisiePrix)_SaisiePrix;
        }

        public string GetMvtMagasinsTag(Replication.MagicNumber MagicMagasin)
        {
            // Looks up the magasin record by its magic number in the header's `mvtmagasin` table.
            return (string)(((TClassTable)_MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["tag"]);
        }

        public void SetNegatif(bool Negatif)
        {
            _Negatif = Negatif;
        }

        /// <summary>
        /// Changes the working tarification and reprices every detail. It does nothing unless the
        /// policy is exactly `Tarification` and the new value differs from the current one.
        /// </summary>
        public void SetMvtEntTarificationEnCours(RepCommon.Tarification Tarification)
        {
            if (GetMvtEntPolitiquePrixCession() != PolitiquePrixCession.Tarification ||
                GetMvtEntTarificationEnCours() == Tarification)
            {
                return;
            }

            switch (GetMvtEntSousTypeConfiguration())
            {
                case TypeUniversalMvt.CommandInterneVte:
                case TypeUniversalMvt.PrepaTraVte:
                case TypeUniversalMvt.EmissionVteTra:
                case TypeUniversalMvt.EmissionVteCdeTra:
                case TypeUniversalMvt.ReceptionAchTra:
                case TypeUniversalMvt.ReceptionAchCdeTra:
                    {
                        // Internal-order and transfer sub-types reject both -1 and `Aucun`,
                        // throwing a translated error with code 16777378.
                        if (Tarification == (RepCommon.Tarification)(-1) ||
                            Tarification == RepCommon.Tarification.Aucun)
                        {
                            throw new UEG_Exception(16777378, LoadPack.Translate("La tarification ne peut être de type A ou aucune"));
                        }
                    }
                    break;

                case TypeUniversalMvt.Devis:
                case TypeUniversalMvt.CdeClient:
                case TypeUniversalMvt.VteEnGros:
                    {
                        // Quotes, client orders and wholesale reject only -1, so `Aucun` is
                        // accepted for them.
                        if (Tarification == (RepCommon.Tarification)(-1))
                        {
                            throw new UEG_Exception(16777378, LoadPack.Translate("La tarification ne peut être de type A ou aucune"));
                        }
                    }
                    break;

                default:
                    {
                        // Any other sub-type silently replaces the requested value with -1.
                        Tarification = (RepCommon.Tarification)(-1);
                    }
                    break;
            }
            // The cached value is set before the lock, so `GetMvtEntTarificationEnCours` reports
            // it even when the repricing below is skipped for lack of a model.
            _TarifcationEncours = Tarification;
            // The walk over magasins, lines and details runs under `MutexRead`, the same lock the
            // manual-price setters take.
            lock (MutexRead)
            {
                if ((GetMvtEntPolitiquePrixCession() & PolitiquePrixCession.Tarification) == PolitiquePrixCession.Tarification &&
                    _ModeleEnCours != null)
                {
                    TClassTables Criteres = _ModeleEnCours.GetTables("critmod");
                    foreach (TClassTable MvtMagasins in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                    {
                        foreach (TClassTable MvtLigs in (TClassTable)MvtMagasins.GetTables("mvtlig"))
                        {
                            // The key handed to `SetPrix` is the `MagicNumber` of the model
                            // criterion whose number matches the line's `no_critmod`.
                            Replication.MagicNumber MagicMagasin = ((TClassTable)Criteres).GetNo((long)MvtLigs["no_critmod"]).MagicNumber;
                            foreach (TClassTable MvtDets in (TClassTable)MvtLigs.GetTables("mvtdet"))
                            {
                                // Each detail gets the new tarification written before `SetPrix`
                                // is called on it.
                                MvtDets["tarification"] = (int)Tarification;
                                SetPrix(MvtDets, MagicMagasin);
                            }
                        }
                    }
                }
            }
        }

        public void SetPcManuel(bool Manuel)
        {
            // Nothing is done when the requested state already matches, which also avoids a
            // needless repricing pass.
            if (IsPcManuel() == Manuel)
            {
                return;
            }
            lock (MutexRead)
            {
                // Under a `Tarification` policy or without a model, the method returns with
                // details and `_SaisiePrix` unchanged. `IsPcManuel` keeps reporting the previous
                // state.
                if ((GetMvtEntPolitiquePrixCession() & PolitiquePrixCession.Tarification) == PolitiquePrixCession.Tarification ||
                    _ModeleEnCours == null)
                {
                    return;
                }
                TClassTables Criteres = _ModeleEnCours.GetTables("critmod");
                foreach (TClassTable MvtMagasins in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                {
                    foreach (TClassTable MvtLigs in (TClassTable)MvtMagasins.GetTables("mvtlig"))
                    {
                        Replication.MagicNumber MagicMagasin = ((TClassTable)Criteres).GetNo((long)MvtLigs["no_critmod"]).MagicNumber;
                        foreach (TClassTable MvtDets in (TClassTable)MvtLigs.GetTables("mvtdet"))
                        {
                            // Bit 0x1 of `manuel` is cleared and then added back if needed, which
                            // equals a bitwise OR. For example, 3 becomes 2 when Manuel is false,
                            // and 2 becomes 3 when it is true.
                            MvtDets["manuel"] = (int)MvtDets["manuel"] & ~0x1;
                            MvtDets["manuel"] = (int)MvtDets["manuel"] + (Manuel ? 0x1 : 0);
                            // Prices are recomputed only when switching to manual. Switching back
                            // only clears the bit.
                            if (Manuel == true)
                            {
                                SetPrix(MvtDets, MagicMagasin);
                            }
                        }
                    }
                }
                if (_SaisiePrix == null)
                {
                    // When no choice was cached, the new value starts from zero, so only bit 0x1
                    // may be set and no sale-price bit is carried over.
                    _SaisiePrix = Manuel ? 0x1 : 0;
                    return;
                }

                // Otherwise bit 0x1 of the cached value is replaced the same way, and bit 0x2 is
                // preserved.
                _SaisiePrix = (int)_SaisiePrix & ~0x1;
                _SaisiePrix = (int)_SaisiePrix + (Manuel ? 0x1 : 0);
            }
        }

        /// <summary>
        /// Same pattern as `SetPcManuel` but on bit 0x2, and without the `Tarification` check: only
        /// a missing model stops it.
        /// </summary>
        public void SetPvManuel(bool Manuel)
        {
            if (IsPvManuel() == Manuel)
            {
                return;
            }
            lock (MutexRead)
            {
                if (_ModeleEnCours == null)
                {
                    return;
                }
                TClassTables Criteres = _ModeleEnCours.GetTables("critmod");
                foreach (TClassTable MvtMagasins in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                {
                    foreach (TClassTable MvtLigs in (TClassTable)MvtMagasins.GetTables("mvtlig"))
                    {
                        Replication.MagicNumber MagicMagasin = ((TClassTable)Criteres).GetNo((long)MvtLigs["no_critmod"]).MagicNumber;
                        foreach (TClassTable MvtDets in (TClassTable)MvtLigs.GetTables("mvtdet"))
                        {
                            // Clearing then adding 0x2 keeps bit 0x1 intact. For example, 1
                            // becomes 3 when manual is switched on.
                            MvtDets["manuel"] = (int)MvtDets["manuel"] & ~0x2;
                            MvtDets["manuel"] = (int)MvtDets["manuel"] + (Manuel ? 0x2 : 0);
                            if (Manuel == true)
                            {
                                SetPrix(MvtDets, MagicMagasin);
                            }
                        }
                    }
                }

                if (_SaisiePrix == null)
                {
                    // A null cache starts from zero, so only the sale-price bit is set here.
                    _SaisiePrix = Manuel ? 0x2 : 0;
                    return;
                }

                _SaisiePrix = (int)_SaisiePrix & ~0x2;
                _SaisiePrix = (int)_SaisiePrix + (Manuel ? 0x2 : 0);
            }
        }
        public void SetData(int Type, object Data)
        {
            // Forwards the type code and payload to any `EvChangedParametre` subscribers. With
            // none attached, nothing happens.
            EvChangedParametre?.Invoke(this, new EventArgData(Type, Data));
        }

        public void SetMvtEntPolitiqueDeSaisie(PolitiqueDeSaisie Politiquedesaisie)
        {
            // Only the three stock types store the chosen entry policy. Every other real type gets
            // 0.
            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.CommandeInterne:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    {
                        _MvtEnt["politiquedesaisie"] = (int)Politiquedesaisie;
                    }
                    break;

                default:
                    {
                        _MvtEnt["politiquedesaisie"] = 00;
                    }
                    break;
            }
        }

        /// <summary>
        /// Stores the cession-price policy after checking it against `GetPolitiquePrixCession` for
        /// the same licence context.
        /// </summary>
        public void SetMvtEntPolitiquePrixCession(PolitiquePrixCession PolitiquePrixCession, ContexteMetier ContexteMetier)
        {
            // A zero argument is treated as `Pamp` before any check.
            if (PolitiquePrixCession == 0)
            {
                PolitiquePrixCession = PolitiquePrixCession.Pamp;
            }
            // These sub-types are handled first and return at once, so the real-type switch below
            // never runs for them and `coef_pa` is not reset.
            switch (GetMvtEntSousTypeConfiguration())
            {
                case TypeUniversalMvt.ReceptionAchTra:
                case TypeUniversalMvt.ReceptionAchCdeTra:
                case TypeUniversalMvt.CommandInterneVte:
                case TypeUniversalMvt.PrepaTraVte:
                case TypeUniversalMvt.EmissionVteTra:
                case TypeUniversalMvt.EmissionVteCdeTra:
                    {
                        // A policy outside the allowed list is not rejected with an error. Column
                        // 0 is stored instead.
                        if (GetPolitiquePrixCession(ContexteMetier).Contains(PolitiquePrixCession) == true)
                        {
                            _MvtEnt["politiqueprixcession"] = (int)PolitiquePrixCession;
                        }
                        else
                        {
                            _MvtEnt["politiqueprixcession"] = 00;
                        }
                    }
                    return;

                case TypeUniversalMvt.EmissionRet:
                case TypeUniversalMvt.ReceptionRet:
                    {
                        // Return sub-types always store 1, whatever policy was passed.
                        _MvtEnt["politiqueprixcession"] = 1;
                    }
                    return;
            }

            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.CommandeInterne:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    {
                        // For stock types the same list check applies, and `coef_pa` is reset to 1
                        // afterwards, even when the policy was rejected.
                        if (GetPolitiquePrixCession(ContexteMetier).Contains(PolitiquePrixCession) == true)
                        {
                            _MvtEnt["politiqueprixcession"] = (int)PolitiquePrixCession;
                        }
                        else
                        {
                            _MvtEnt["politiqueprixcession"] = 00;
                        }
                        SetMvtEntCoefPa(1);
                    }
                    break;

                case TypeRealMvt.Devis:
                case TypeRealMvt.CommmandeClient:
                case TypeRealMvt.VenteClient:
                    {
                        if (GetPolitiquePrixCession(ContexteMetier).Contains(PolitiquePrixCession) == true)
                        {
                            _MvtEnt["politiqueprixcession"] = (int)PolitiquePrixCession;
                        }
                        else
                        {
                            _MvtEnt["politiqueprixcession"] = 00;
                        }
                    }
                    break;

                case TypeRealMvt.AjustementStock:
                    {
                        // Stock adjustment stores 1 and any unlisted real type stores 2, both
                        // ignoring the argument.
                        _MvtEnt["politiqueprixcession"] = 1;
                    }
                    break;

                default:
                    {
                        _MvtEnt["politiqueprixcession"] = 2;
                    }
                    break;
            }
        }

        public void SetMvtEntPolitiquePrixBoutique(PolitiquePrixBoutique PolitiquePrixBoutique)
        {
            _MvtEnt["politiqueprixboutique"] = (int)PolitiquePrixBoutique;
        }

        public void SetMvtEntLibelle(string Libelle)
        {
            _MvtEnt["libelle"] = Libelle;
        }

        public void SetMvtEntNoCollection(Int64 No_Collection)
        {
            // The collection can be changed only while the header is in creation. A zero id is
            // stored as null.
            if (IsCreationMvtEnt() == true)
            {
                if (No_Collection == 0)
                {
                    _MvtEnt["no_collection"] = null;
                    // The value is copied to each record enumerated from the header, keeping them
                    // aligned with the header column.
                    foreach (TClassTable MvtMagasin in _MvtEnt)
                    {
                        MvtMagasin["no_collection"] = null;
                    }
                }
                else
                {
                    _MvtEnt["no_collection"] = No_Collection;
                    foreach (TClassTable MvtMagasin in _MvtEnt)
                    {
                        MvtMagasin["no_collection"] = No_Collection;
                    }
                }
            }
        }

        public void SetMvtEntNoFournisseur(Int64? No_Fournisseur)
        {
            // Only during creation. Supplier and member are exclusive: a non-null supplier clears
            // the member and each magasin's `no_magasinlien`. A null supplier clears only the
            // supplier column.
            if (IsCreationMvtEnt() == true)
            {
                _MvtEnt["no_fournisseur"] = No_Fournisseur;
                if (No_Fournisseur != null)
                {
                    _MvtEnt["no_membre"] = null;
                    foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                    {
                        MvtMagasin["no_magasinlien"] = null;
                    }
                }
            }
        }

        public void SetMvtEntNoMembre(Int64? No_Membre)
        {
            if (IsCreationMvtEnt() == true)
            {
                // Zero is treated as no member. A non-null member clears the supplier and each
                // magasin link, as in `SetMvtEntNoFournisseur`.
                if (No_Membre == 0)
                {
                    No_Membre = null;
                }
                _MvtEnt["no_membre"] = No_Membre;
                if (No_Membre != null)
                {
                    _MvtEnt["no_fournisseur"] = null;
                    foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                    {
                        MvtMagasin["no_magasinlien"] = null;
                    }
                }
            }
            else if (
                No_Membre != null &&
                _MvtEnt["no_membre"] != null &&
                IsMaj() == false)
            {
                // Outside creation, an existing member can only be swapped for another non-null
                // one, and only while `IsMaj` returns false.
                _MvtEnt["no_membre"] = No_Membre;
            }
        }

        public void SetMvtEntNoMagasin(Int64? No_Magasin)
        {
            if (IsCreationMvtEnt() == true)
            {
                if (No_Magasin == 0)
                {
                    No_Magasin = null;
                }
                // Every magasin is unchecked first. Then only the one found in `_DicNomMagasins`
                // is checked, so a zero or unknown id leaves none selected.
                SetAllMagasins(false);
                if (No_Magasin != null)
                {
                    if (_DicNomMagasins.ContainsKey(No_Magasin.Value))
                    {
                        SetMagasinCheck(_DicNomMagasins[No_Magasin.Value], true);
                    }
                }
            }
        }

        public void SetMvtEntDateValeur(DateTime DateValeur)
        {
            // The time part is dropped, and the same date is copied to every magasin record.
            _DateValeur = DateValeur.Date;
            foreach (TClassTable MvtMagasins in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                MvtMagasins["datevaleur"] = _DateValeur;
            }
            // `ReloadMonnaies` is called after the magasin dates have been written.
            ReloadMonnaies();
        }

        public void SetMvtEntCoefPa(decimal CoefPa)
        {
            // `SetCoefMvtMagasin` is called right after the header column is written.
            // `SetAutoCoefficient` does the same.
            _MvtEnt["coef_pa"] = CoefPa;
            SetCoefMvtMagasin();
        }

        public void SetMvtEntFrais(decimal Frais)
        {
            _MvtEnt["frais"] = Frais;
        }

        public void SetMvtEntTextInfo(string TextInfo)
        {
            _MvtEnt["textinfo"] = TextInfo;
        }

        public void SetMvtEntTarification(RepCommon.Tarification Tarification)
        {
            _MvtEnt["tarification"] = (int)Tarification;
        }

        /// <summary>
        /// Despite the name, this overload writes the real type into the given magasin's `typeent`
        /// column.
        /// </summary>
        public void SetMvtEntTarification(Replication.MagicNumber MagicMagasin, TypeRealMvt TypeRealMvt)
        {
            ((TClassTable)_MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["typeent"] = (int)TypeRealMvt;
        }

        public void SetAutoCoefficient(bool AutoCoefficient)
        {
            _MvtEnt["autocoef"] = AutoCoefficient;
            SetCoefMvtMagasin();
        }

        public void SetMvtMagasinsSousType(Replication.MagicNumber MagicMagasin, TypeUniversalMvt TypeUniversalMvt)
        {
            TClassTables MvtMagasins = _MvtEnt.GetTables("mvtmagasin");
            // The low 16 bits come from the argument, and the high bits are replaced by the
            // magasin's `typeent`. For example, 0x00030210 with `typeent` 5 becomes 0x00050210.
            TypeUniversalMvt = (TypeUniversalMvt & (TypeUniversalMvt)0xFFFF) + ((int)((TClassTable)MvtMagasins)[MagicMagasin]["typeent"] << 16);

            // `coef_pa` is reset to 1 unless bits 8 to 15 equal 0x10 or 0xFF. For example,
            // 0x00050210 masks to 0x0200, so it is reset.
            if ((TypeUniversalMvt & (TypeUniversalMvt)0xFF00) != (TypeUniversalMvt)0x1000 &&
                (TypeUniversalMvt & (TypeUniversalMvt)0xFF00) != (TypeUniversalMvt)0xFF00)
            {
                SetMvtEntCoefPa(1);
            }

            ((TClassTable)MvtMagasins)[MagicMagasin]["soustype"] = (int)TypeUniversalMvt;
        }

        public void SetMvtMagasinsTag(Replication.MagicNumber MagicMagasin, string Tag)
        {
            ((TClassTable)_MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["tag"] = Tag;
        }
        #endregion
    }
}
