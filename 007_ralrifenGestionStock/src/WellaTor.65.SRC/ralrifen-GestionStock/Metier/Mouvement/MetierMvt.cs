/*
 * Cancels and clones stock movements held by MetierMvt, where a header (_MvtEnt) owns mvtmagasin
 * rows, each with mvtlig lines and mvtdet details. CloneAnnule walks the current header's rows and
 * reads their details through SQL to queue per-store quantity corrections. It then marks every row
 * as cancelled and gathers the rows that qualify for a cloned counter-document. CloneMvt reloads
 * each given row's movement into a separate MetierMvt, rewrites stores, collection, price
 * coefficient and subtype, and links each new row to its source through mvtmagasinlien; it then
 * copies, negates or clears detail quantities and prices model by model inside one transaction,
 * queuing PAMP updates when cancelling. Per-store Instructions are gathered in dictionaries and
 * only sent with SauvegardeParBlock after the loops, while the two instance dictionaries index
 * rows by their store fields and must follow every store change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using RepMetier;
using TemplateObjet.ParamsControl;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.API;
using logger;
using RepCommon.Constantes;


namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        #region variables

        /// <summary>
        /// Per-instance index of mvtmagasin rows grouped under an Int64 key; CloneMvt keeps it in
        /// step on the clone through _RemouveExist and _AddExist around a store change, and empties
        /// it after CloneNew.
        /// </summary>
        private Dictionary<Int64, List<TClassTable>> _DicMagasinExist = new Dictionary<long, List<TClassTable>>();
        /// <summary>
        /// Maps the key built by _CleMag from a row's no_magasin, sens and no_magasinlien to that
        /// row's MagicNumber; when CloneMvt moves a row to other stores it removes the old key and
        /// adds the new one.
        /// </summary>
        private Dictionary<string, MagicNumber> _DicMvtMagasin = new Dictionary<string, MagicNumber>();
        #endregion
        #region Clone / annule

        /// <summary>
        /// Clonage => type annule / brouillon / collection
        /// </summary>
        private void CloneAnnule(ContexteMetier ContexteMetier, List<TClassTable> ListMvtMagasins, List<Int64> ListeCritmod, CloneType CloneType)
        {
            // One Instructions block per store number (no_magasin or no_magasinlien), filled by
            // _LectureMvtMagasinAnnulation and sent store by store only once every row has been
            // read.
            Dictionary<Int64, Instructions> DicOperation = new Dictionary<Int64, Instructions>();

            // Each row is handled by its pending operation: Delete and Insert rows queue
            // corrections as Delete, Update rows as Update, and Read rows only when GetAnnuleBon
            // rejects the movement type.
            foreach (TClassTable Mvtmagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                // Lets the user stop between rows, before any queued instruction has been passed
                // to SauvegardeParBlock.
                ContexteMetier.ProgressTraitment.CancelCheck();
                switch ((OpMaj)Mvtmagasin["maj"])
                {
                    case OpMaj.Delete:
                        // A deleted row still gets its remaining quantities corrected; passing
                        // Delete (anything but Read) also queues the link-store counter reversals.
                        _LectureMvtMagasinAnnulation(ContexteMetier, (Int64)Mvtmagasin["no_mvtmagasin"], (Int64)Mvtmagasin["no_magasin"], Mvtmagasin["no_magasinlien"], DicOperation, OpMaj.Delete);
                        break;
                    case OpMaj.Update:
                        // Update rows are corrected and, for movement types accepted by
                        // GetAnnuleBon, also kept in ListMvtMagasins for a cloning pass.
                        _LectureMvtMagasinAnnulation(ContexteMetier, (Int64)Mvtmagasin["no_mvtmagasin"], (Int64)Mvtmagasin["no_magasin"], Mvtmagasin["no_magasinlien"], DicOperation, OpMaj.Update);
                        // GetAnnuleBon is evaluated per row although it depends only on the
                        // header's configured type, so every row of one header takes the same
                        // branch.
                        if (GetAnnuleBon()) // cas d'un vrai bon de réception
                        {
                            ListMvtMagasins.Add(Mvtmagasin);
                        }
                        break;
                    case OpMaj.Insert:
                        // An inserted row is handled like a deletion, so the same link-store
                        // counters are reversed as for a Delete row.
                        _LectureMvtMagasinAnnulation(ContexteMetier, (Int64)Mvtmagasin["no_mvtmagasin"], (Int64)Mvtmagasin["no_magasin"], Mvtmagasin["no_magasinlien"], DicOperation, OpMaj.Delete);
                        break;
                    case OpMaj.Read:
                        // For accepted types a Read row only goes to the clone list with no
                        // correction read; otherwise it is read with OpMaj.Read, which adds to
                        // qtrarep in its own store for an emission and skips link counters for a
                        // reception.
                        if (GetAnnuleBon()) // cas d'un vrai bon de réception
                        {
                            ListMvtMagasins.Add(Mvtmagasin);
                        }
                        else
                        {
                            _LectureMvtMagasinAnnulation(ContexteMetier, (Int64)Mvtmagasin["no_mvtmagasin"], (Int64)Mvtmagasin["no_magasin"], Mvtmagasin["no_magasinlien"], DicOperation, (OpMaj)Mvtmagasin["maj"]);
                        }
                        break;
                }
                // Every row, whatever its previous operation, ends flagged as cancelled and
                // pending Update, so an Insert row becomes an update as well.
                Mvtmagasin["annulation"] = true;
                Mvtmagasin["maj"] = OpMaj.Update;
            }
            // BlockSauvegarde runs before the queued per-store blocks, which are sent only after
            // the whole row loop has finished.
            BlockSauvegarde();
            foreach (KeyValuePair<Int64, Instructions> DicO in DicOperation)
            {
                // Cancellation is checked between store blocks, so an interruption can leave
                // earlier stores' blocks already passed to SauvegardeParBlock and later ones not.
                ContexteMetier.ProgressTraitment.CancelCheck();
                // The dictionary key, one store number, is passed as the single-element store list
                // of this block.
                SauvegardeParBlock(30, DicO.Value, new string[] { DicO.Key.ToString() }, null, null, false);
            }
        }

        /// <summary>
        /// permet de savoir si l'annulation est possible pour ce type d'annulation
        /// </summary>
        private Boolean GetAnnuleBon()
        {
            Boolean _blRetour = false;
            // Returns true for seven configured header types (supplier receipt, stock adjustment,
            // supplier order, stock emission, stock reception, customer order, customer sale) and
            // false for every other value.
            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.ReceptionFournisseur:
                case TypeRealMvt.AjustementStock:
                case TypeRealMvt.CommandeFournisseur:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                case TypeRealMvt.CommmandeClient:
                case TypeRealMvt.VenteClient:
                    _blRetour = true;
                    break;
                default:
                    _blRetour = false;
                    break;
            }
            return _blRetour;

        }
        /// <summary>
        /// Clonage => type brouillon / collection
        /// </summary>
        private void CloneMvt(ContexteMetier ContexteMetier, List<TClassTable> ListMvtMagasins, List<Int64> ListeCritmod, CloneType CloneType,
            Int64 No_Collection = 0L, Int64 No_MagasinDemande = 0L, Int64 No_MagasinLienDemande = 0L, TypeUniversalMvt TypeUniversalMvt = TypeUniversalMvt.Aucun, Decimal Coef_Pa = -1)
        {
            //Si on veut faire un Annule, il y aura 2 passes
            if (CloneType == CloneType.Annule && !GetAnnuleBon())
                return;


            //on exclus les entities qui ont généré des tables copie des 2 schémas
            HashSet<Int64> HashMvtMagasinCloned = new HashSet<Int64>();



            // Keyed by "store-link" or "store" of the source row, for example "3-7" or "3"; it
            // holds the mvtmagasinlien inserts tying each new row to its source and is sent only
            // after all source rows.
            Dictionary<String, Instructions> DicOperation = new Dictionary<String, Instructions>();


            //Pour chaque table mvtmagasin
            foreach (TClassTable tmvtmagasinOriginal in ListMvtMagasins)
            {
                // A requested store or link of 0 means keep the loaded value; likewise
                // No_Collection 0, TypeUniversalMvt.Aucun and Coef_Pa -1 leave collection, subtype
                // and coefficient as loaded.
                Int64 No_Magasin = No_MagasinDemande, No_MagasinLien = No_MagasinLienDemande;

                //si l'émission et la recpetion sont dans le même workflow, on à fait que le clone sur l'émission
                if ((TypeRealMvt)tmvtmagasinOriginal["typeent"] != TypeRealMvt.EmissionStock)
                {

                    // Emission rows are not cloned on their own: they come along when another
                    // row's movement is reloaded, and HashMvtMagasinCloned then skips any source
                    // row already cloned that way.
                    Int64 No_MvtMagasinOrigine = (Int64)tmvtmagasinOriginal["no_mvtmagasin"];
                    Int64 No_MagasinOrigine = (Int64)tmvtmagasinOriginal["no_magasin"];
                    // Starts equal to the source store; once a new store is applied to a
                    // non-emission row it holds that store and feeds the transfer lookup on the
                    // new document.
                    Int64 No_MagasinLienOrigine = (Int64)tmvtmagasinOriginal["no_magasin"];
                    // The source link store, possibly null; it fills a missing requested link, is
                    // replaced by the new link on non-emission rows and forms the second half of
                    // the DicOperation key.
                    Object No_AutreSchemaOrigine = tmvtmagasinOriginal["no_magasinlien"];

                    //on écrase les valeurs du magasin pour la réception
                    //car en fait c'est l'inverse
                    if ((TypeRealMvt)tmvtmagasinOriginal["typeent"] == TypeRealMvt.ReceptionStock)
                    {
                        // Requested stores are given from the emission side, so for a reception
                        // they are swapped: asking for store 5 linked to 8 gives No_Magasin 8 and
                        // No_MagasinLien 5.
                        Int64 oldvalue = No_Magasin;
                        No_Magasin = No_MagasinLien;
                        No_MagasinLien = oldvalue;
                    }

                    //On initialiose toujours les datas
                    if(!HashMvtMagasinCloned.Contains(No_MvtMagasinOrigine))
                    {

                        // Remembers the reloaded row's operation before it is forced to Read; for
                        // a collection it decides at transaction close whether SetValideMvt runs,
                        // and with several rows the last row's value wins.
                        OpMaj opMajRemonterIncrementStocImport = OpMaj.Read;
                        // Reloads the whole movement of this source row into a separate MetierMvt
                        // object, which receives all the edits below.
                        MetierMvt metierMvtClone = LoadFromMetierMvtMagasinSeulement(ContexteMetier, No_MvtMagasinOrigine.ToString());
                        //On Cherche le magicnumber de l'émission dans le cas de la réception
                        Int64 No_MvtMagasinEmissionOrigine = 0;
                        // First pass over the reloaded rows: records the emission row's number
                        // (the last one if several) and, except when cancelling, applies the
                        // requested price coefficient and subtype.
                        foreach (TClassTable tMvtMagasinClone in (TClassTable)metierMvtClone._MvtEnt.GetTables("mvtmagasin"))
                        {
                            if ((TypeRealMvt)tMvtMagasinClone["typeent"] == TypeRealMvt.EmissionStock)
                            {
                                No_MvtMagasinEmissionOrigine = (Int64)tMvtMagasinClone["no_mvtmagasin"];
                            }

                            // -1 is the default meaning no coefficient was requested; a
                            // cancellation keeps the loaded coefficient.
                            if (Coef_Pa != -1 && CloneType != CloneType.Annule)
                            {
                                metierMvtClone.SetMvtEntCoefPa(Coef_Pa);
                            }

                            if (TypeUniversalMvt != TypeUniversalMvt.Aucun && CloneType != CloneType.Annule)
                            {
                                metierMvtClone.SetMvtMagasinsSousType(tMvtMagasinClone.MagicNumber, TypeUniversalMvt); // Cela écrase la valeur de tous les soustype
                            }
                        }
                        //On lance les différents cas de clone
                        foreach (TClassTable tmvtmagasinClone in (TClassTable)metierMvtClone._MvtEnt.GetTables("mvtmagasin"))
                        {
                            // Second pass: a cancellation only marks the row for update, while a
                            // draft or collection clone starts from Read and may be moved to other
                            // stores.
                            switch (CloneType)
                            {
                                case CloneType.Annule:
                                    tmvtmagasinClone["maj"] = OpMaj.Update;
                                    break;
                                case CloneType.CollectionMagasin:
                                case CloneType.Brouillon:
                                    opMajRemonterIncrementStocImport = (OpMaj)tmvtmagasinClone["maj"];

                                    tmvtmagasinClone["maj"] = OpMaj.Read;

                                    //COLLECTION on écrase le magasin qui collecte partout
                                    if (No_Collection != 0)
                                    {
                                        //on charge la collection dans toutes les tables (entête) pour la prochaine sauvegarde standard
                                        tmvtmagasinClone["no_collection"] = No_Collection;
                                        metierMvtClone._MvtEnt["no_collection"] = No_Collection;
                                    }
                                    // Stores are only rewritten when at least one was requested; a
                                    // missing half is filled from the source row, the link from
                                    // no_magasinlien when it exists, the store from
                                    // No_MagasinLienOrigine.
                                    if (No_Magasin != 0 || No_MagasinLien != 0)
                                    {
                                        if (No_MagasinLien == 0 && No_AutreSchemaOrigine != null)
                                        {
                                            No_MagasinLien = (Int64)No_AutreSchemaOrigine;
                                        }

                                        if (No_Magasin == 0)
                                        {
                                            No_Magasin = No_MagasinLienOrigine;
                                        }
                                        //on supprime l'existant
                                        Int32 sens = (Int32)tmvtmagasinClone["sens"];

                                        // The old key must be built from the row's current store
                                        // fields before they change, otherwise the stale entry
                                        // would remain in _DicMvtMagasin and _DicMagasinExist.
                                        String strCle = _CleMag((Int64)tmvtmagasinClone["no_magasin"], sens, tmvtmagasinClone["no_magasinlien"]);

                                        if (metierMvtClone._DicMvtMagasin.ContainsKey(strCle))
                                            metierMvtClone._DicMvtMagasin.Remove(strCle);

                                        metierMvtClone._RemouveExist(tmvtmagasinClone);

                                        //on ajoute les nouvelles infos
                                        if (No_Magasin != 0)
                                        {
                                            // Emission rows hold their stores the other way round:
                                            // the requested store goes to no_magasinlien and the
                                            // requested link to no_magasin, while receptions and
                                            // every other kind take them directly.
                                            if ((TypeRealMvt)tmvtmagasinClone["typeent"] == TypeRealMvt.EmissionStock)
                                            {
                                                //EMission -> pour l'émission c'est du côté du lien
                                                tmvtmagasinClone["no_magasinlien"] = No_Magasin;
                                            }
                                            else if ((TypeRealMvt)tmvtmagasinClone["typeent"] == TypeRealMvt.ReceptionStock)
                                            {
                                                //Réception -> pour la réception, c'est du côté du magasin
                                                tmvtmagasinClone["no_magasin"] = No_Magasin;
                                                // Keeps the new store for the transfer lookup made
                                                // later on the new document for this source row.
                                                No_MagasinLienOrigine = No_Magasin;
                                            }
                                            else
                                            {
                                                //tout le reste pareil
                                                tmvtmagasinClone["no_magasin"] = No_Magasin;
                                                No_MagasinLienOrigine = No_Magasin;
                                            }
                                        }
                                        if (No_MagasinLien != 0)
                                        {
                                            if ((TypeRealMvt)tmvtmagasinClone["typeent"] == TypeRealMvt.EmissionStock)
                                            {
                                                //EMission -> pour l'émission c'est du côté du magasin
                                                tmvtmagasinClone["no_magasin"] = No_MagasinLien;
                                            }
                                            else if ((TypeRealMvt)tmvtmagasinClone["typeent"] == TypeRealMvt.ReceptionStock)
                                            {
                                                //Réception -> pour la réception, c'est du côté du lien
                                                tmvtmagasinClone["no_magasinlien"] = No_MagasinLien;
                                                // The new link replaces No_AutreSchemaOrigine, so
                                                // both the new transfer lookup and the DicOperation
                                                // key use it.
                                                No_AutreSchemaOrigine = No_MagasinLien;
                                            }
                                            else
                                            {
                                                //tout le reste pareil
                                                tmvtmagasinClone["no_magasinlien"] = No_MagasinLien;
                                                No_AutreSchemaOrigine = No_MagasinLien;
                                            }
                                        }

                                        //On REAJOUTE l'existant                                            
                                        strCle = _CleMag((Int64)tmvtmagasinClone["no_magasin"], sens, tmvtmagasinClone["no_magasinlien"]);
                                        // Re-registered under the key of the new stores;
                                        // Dictionary.Add throws an ArgumentException if another
                                        // row of the clone already holds that key.
                                        metierMvtClone._DicMvtMagasin.Add(strCle, tmvtmagasinClone.MagicNumber);
                                        metierMvtClone._AddExist(tmvtmagasinClone);

                                    }
                                    break;
                            }
                            // Recorded before CloneNew, so it is the source row number that later
                            // source rows are checked against.
                            HashMvtMagasinCloned.Add((Int64)tmvtmagasinClone["no_mvtmagasin"]);
                            // The new document is never flagged as cancelled, even when its source
                            // is.
                            tmvtmagasinClone["annulation"] = false;
                        }
                        // CloneNew runs only after all store edits; the header save is then forced
                        // and both indexes are emptied.
                        metierMvtClone.CloneNew();

                        metierMvtClone._ForceSauveEntete = true;
                        metierMvtClone._DicMagasinExist.Clear();
                        metierMvtClone._DicMvtMagasin.Clear();
                        //On lance les différents cas de clone
                        foreach (TClassTable tmvtmagasinClone in (TClassTable)metierMvtClone._MvtEnt.GetTables("mvtmagasin"))
                        {
                            // The key combines the unchanged source store with the link as it
                            // stands after any reassignment, e.g. "3-7", or just "3" without a
                            // link.
                            String strMagasin = "";
                            if (No_AutreSchemaOrigine != null)
                            {
                                strMagasin = string.Format("{0}-{1}", No_MagasinOrigine, No_AutreSchemaOrigine);
                            }
                            else
                            {
                                strMagasin = string.Format("{0}", No_MagasinOrigine);
                            }

                            if (!DicOperation.ContainsKey(strMagasin))
                            {
                                DicOperation.Add(strMagasin, new Instructions());
                            }
                            //dès que l'on traite une emission, on remonte l'émission dans la réception
                            // dans un nouveau bon, il y a tous les mvtnotcom mais pas le mvtmagasinlien
                            if ((TypeRealMvt)tmvtmagasinClone["typeent"] == TypeRealMvt.EmissionStock && No_MvtMagasinEmissionOrigine != 0)
                            {
                                // When the reloaded movement contains an emission, an emission row
                                // is linked to that original emission; every other row is linked
                                // to the source row being processed, and no_mvtmagasinvers refers
                                // to the new row through its MagicNumber.
                                DicOperation[strMagasin].Add(new InstInsertLienMagic("mvtmagasinlien",
                                                                                        new Field[] {   new MagicField("no_mvtmagasinvers", "", tmvtmagasinClone.MagicNumber),
                                                                                                            new Field("no_mvtmagasinref", No_MvtMagasinEmissionOrigine)}, false));
                            }
                            else
                            {


                                DicOperation[strMagasin].Add(new InstInsertLienMagic("mvtmagasinlien",
                                                                                        new Field[] {   new MagicField("no_mvtmagasinvers", "", tmvtmagasinClone.MagicNumber),
                                                                                                            new Field("no_mvtmagasinref", No_MvtMagasinOrigine)}, false));
                            }

                            // CalculDicMagasinEnt is run on each row after both indexes were
                            // emptied above.
                            metierMvtClone.CalculDicMagasinEnt(tmvtmagasinClone);
                        }

                        // The clone's transaction is opened here and ends only through the Commit
                        // or RollBack in the block below.
                        CMetier.ContextTransaction contextTransaction = metierMvtClone.BeginTransation(ContexteMetier, true, true);


                        // A collection clone defers validation to the close event of the
                        // inter-context transaction.
                        if (CloneType == CloneType.CollectionMagasin)
                        {
                            //On en fait l'appel à la fin du traitement
                            contextTransaction.InterContexteTransaction.EvCloture += new EventHandler<RepGestionBase.ContexteMetier.ContextEventCommitArgs>((sender, e) =>
                            {
                                // Validation is requested only if the reloaded row was not a plain
                                // Read before it was forced to Read.
                                if (opMajRemonterIncrementStocImport != OpMaj.Read)
                                {
                                    metierMvtClone.SetValideMvt(ContexteMetier, true);
                                }
                            });
                        }


                        if (CloneType == CloneType.Annule)
                        {
                            //On annule le clone, cela évite de forcer les transferts. En revanche il faut sauvegarder soustype pour le restore
                            foreach (TClassTable tmvtmagasinClone in (TClassTable)metierMvtClone._MvtEnt.GetTables("mvtmagasin"))
                            {
                                // The original subtype is kept in soustypeclone; the draft and
                                // collection price branches read soustypeclone first whenever it
                                // is set.
                                tmvtmagasinClone["soustypeclone"] = tmvtmagasinClone["soustype"];
                                tmvtmagasinClone["soustype"] = (((Int32)tmvtmagasinClone["soustype"]) | 65535);
                            }
                        }
                        try
                        {
                            // BlockSauvegarde on the clone is called once before the model loop
                            // and again after each model.
                            metierMvtClone.BlockSauvegarde();
                            //Pour chaque critmod
                            foreach (Int64 No_CritMod in ListeCritmod)
                            {

                                // Each model is loaded in both objects, because GetAllDetail reads
                                // the instance's _ModeleEnCours and the transfer lookups run on
                                // both instances.
                                LoadCritMod(ContexteMetier, No_CritMod);
                                metierMvtClone.LoadCritMod(ContexteMetier, No_CritMod);

                                if (CloneType != CloneType.Brouillon)
                                {
                                    // Except for drafts, the clone's price entry mode is set to
                                    // FixePc | FixePv.
                                    metierMvtClone._SaisiePrix = SaisiePrix.FixePc | SaisiePrix.FixePv;
                                }

                                //on récupère le transfert
                                MvtTransfert mvtTransfertOriginal, mvtTransfertNew;
                                // A reception's original transfer is looked up with store and link
                                // reversed, matching the swap of requested stores; the new lookup
                                // casts No_AutreSchemaOrigine and so requires a non-null link.
                                if ((TypeRealMvt)tmvtmagasinOriginal["typeent"] == TypeRealMvt.ReceptionStock)
                                {
                                    mvtTransfertOriginal = GetTransfert((Int64)tmvtmagasinOriginal["no_magasinlien"], No_MagasinOrigine, No_CritMod, MvtTransfert.TypeLigneAffiche.Demande);
                                    mvtTransfertNew = metierMvtClone.GetTransfert((Int64)No_AutreSchemaOrigine, No_MagasinLienOrigine, No_CritMod, MvtTransfert.TypeLigneAffiche.Demande);
                                }
                                else
                                {
                                    // For every other kind a missing link is passed as 0.
                                    mvtTransfertOriginal = GetTransfert(No_MagasinOrigine, tmvtmagasinOriginal["no_magasinlien"] == null ? 0 : (Int64)tmvtmagasinOriginal["no_magasinlien"], No_CritMod, MvtTransfert.TypeLigneAffiche.Demande);
                                    mvtTransfertNew = metierMvtClone.GetTransfert(No_MagasinLienOrigine, No_AutreSchemaOrigine == null ? 0 : (Int64)No_AutreSchemaOrigine, No_CritMod, MvtTransfert.TypeLigneAffiche.Demande);
                                }

                                //on set les quantités
                                for (int No_LibTaille = 1; No_LibTaille <= _ParamsValues.LocalComportement.NombreMaxTaille; No_LibTaille++)
                                {

                                    // Sizes run from 1 to NombreMaxTaille inclusive; only sizes
                                    // whose demanded quantity exists on the original are copied,
                                    // so empty sizes stay unset on the new transfer.
                                    Boolean blQteExist = false;
                                    Int32 iQuantite = mvtTransfertOriginal.GetQuantite(No_LibTaille, MvtTransfert.TypeLigneAffiche.Demande, ref blQteExist);
                                    if (blQteExist)
                                    {
                                        mvtTransfertNew.SetQuantite(ContexteMetier, No_LibTaille, iQuantite);
                                    }
                                }

                                //on veut que la ligne en cours soit modifiable, cela permet d'appeler les différents contrôles
                                Dictionary<long, TClassTable> dicDetailOriginal = GetAllDetail();
                                // Both dictionaries are keyed by no_article, so original and new
                                // details are paired by article and articles present on only one
                                // side are left alone.
                                Dictionary<long, TClassTable> dicDetailNew = metierMvtClone.GetAllDetail();

                                foreach (KeyValuePair<long, TClassTable> detailOriginal in dicDetailOriginal)
                                {
                                    if (dicDetailNew.ContainsKey(detailOriginal.Key))
                                    {

                                        switch (CloneType)
                                        {

                                            #region Clone Annule
                                            case CloneType.Annule:

                                                // Every read/write field whose name does not contain
                                                // "no_" anywhere is copied from the original, so
                                                // identifiers such as no_article keep the clone's
                                                // values.
                                                foreach (string Field in detailOriginal.Value.Comportement.GetListChampRW())
                                                {
                                                    if (Field.IndexOf("no_") < 0)
                                                    {
                                                        //on fait une copie pour le nouveau
                                                        dicDetailNew[detailOriginal.Key][Field] = detailOriginal.Value[Field];
                                                    }
                                                }
                                                // The cancelling line reverses the moved quantity:
                                                // with qt_mvt 5 the copy gets qt_mvt, qt_cde and
                                                // qt_mvtcde of -5, qt_a 0, and its manuel field set
                                                // to Prixf | Pvf.
                                                Int32 iSens = -(Int32)dicDetailNew[detailOriginal.Key]["qt_mvt"];
                                                //on annule
                                                dicDetailNew[detailOriginal.Key]["manuel"] = (int)ManuelFlag.Prixf | (int)ManuelFlag.Pvf;
                                                dicDetailNew[detailOriginal.Key]["qt_mvtcde"] = iSens;
                                                dicDetailNew[detailOriginal.Key]["qt_a"] = 0;
                                                dicDetailNew[detailOriginal.Key]["qt_cde"] = iSens;
                                                dicDetailNew[detailOriginal.Key]["qt_mvt"] = iSens;
                                                break;

                                            #endregion
                                            #region Clone inverse
                                            // A draft keeps qt_cde but clears qt_mvt, qt_a and
                                            // qt_mvtcde; a manually flagged price is carried over
                                            // only where the subtype calls for it.
                                            case CloneType.Brouillon:
                                                //Si manuel alors, on prends l'opposé
                                                if (((Int32)dicDetailNew[detailOriginal.Key]["manuel"] & (Int32)ManuelFlag.Prixf) == (Int32)ManuelFlag.Prixf)
                                                {

                                                    // The subtype is read from the detail's
                                                    // Parent.Parent row, preferring soustypeclone, which
                                                    // holds the subtype saved before a cancellation.
                                                    TypeUniversalMvt spType = (TypeUniversalMvt)dicDetailNew[detailOriginal.Key].Parent.Parent["soustype"];
                                                    if (dicDetailNew[detailOriginal.Key].Parent.Parent["soustypeclone"] != null)
                                                        spType = (TypeUniversalMvt)dicDetailNew[detailOriginal.Key].Parent.Parent["soustypeclone"];

                                                    // Reception subtypes copy the purchase price paht,
                                                    // emission subtypes the sale price pvht; for any
                                                    // other subtype the Prixf flag is cleared on the new
                                                    // line instead.
                                                    switch (spType)
                                                    {
                                                        case TypeUniversalMvt.ReceptionAchTra:
                                                        case TypeUniversalMvt.ReceptionAchCdeTra:
                                                            dicDetailNew[detailOriginal.Key]["paht"] = detailOriginal.Value["paht"];
                                                            break;
                                                        case TypeUniversalMvt.EmissionVteTra:
                                                        case TypeUniversalMvt.EmissionVteCdeTra:
                                                            dicDetailNew[detailOriginal.Key]["pvht"] = detailOriginal.Value["pvht"];
                                                            break;
                                                        default:
                                                            dicDetailNew[detailOriginal.Key]["manuel"] = (int)dicDetailNew[detailOriginal.Key]["manuel"] & ~(int)ManuelFlag.Prixf;
                                                            break;

                                                    }
                                                }
                                                // pvttc is copied from the original only when the
                                                // Pvf flag is set on the new line.
                                                if (((Int32)dicDetailNew[detailOriginal.Key]["manuel"] & (Int32)ManuelFlag.Pvf) == (Int32)ManuelFlag.Pvf)
                                                {
                                                    dicDetailNew[detailOriginal.Key]["pvttc"] = detailOriginal.Value["pvttc"];
                                                }

                                                dicDetailNew[detailOriginal.Key]["qt_mvt"] = 0;
                                                dicDetailNew[detailOriginal.Key]["qt_a"] = 0;
                                                dicDetailNew[detailOriginal.Key]["qt_mvtcde"] = 0;

                                                break;
                                            #endregion
                                            #region Clone Collection
                                            // Same price and quantity handling as a draft; a
                                            // collection differs only by the stores, collection
                                            // number and close-event validation set earlier.
                                            case CloneType.CollectionMagasin:

                                                //Si manuel alors, on prends l'opposé
                                                if (((Int32)dicDetailNew[detailOriginal.Key]["manuel"] & (Int32)ManuelFlag.Prixf) == (Int32)ManuelFlag.Prixf)
                                                {

                                                    TypeUniversalMvt spType = (TypeUniversalMvt)dicDetailNew[detailOriginal.Key].Parent.Parent["soustype"];
                                                    if (dicDetailNew[detailOriginal.Key].Parent.Parent["soustypeclone"] != null)
                                                        spType = (TypeUniversalMvt)dicDetailNew[detailOriginal.Key].Parent.Parent["soustypeclone"];

                                                    switch (spType)
                                                    {
                                                        case TypeUniversalMvt.ReceptionAchTra:
                                                        case TypeUniversalMvt.ReceptionAchCdeTra:
                                                            dicDetailNew[detailOriginal.Key]["paht"] = detailOriginal.Value["paht"];
                                                            break;
                                                        case TypeUniversalMvt.EmissionVteTra:
                                                        case TypeUniversalMvt.EmissionVteCdeTra:
                                                            dicDetailNew[detailOriginal.Key]["pvht"] = detailOriginal.Value["pvht"];
                                                            break;
                                                        default:
                                                            dicDetailNew[detailOriginal.Key]["manuel"] = (int)dicDetailNew[detailOriginal.Key]["manuel"] & ~(int)ManuelFlag.Prixf;
                                                            break;

                                                    }
                                                }
                                                if (((Int32)dicDetailNew[detailOriginal.Key]["manuel"] & (Int32)ManuelFlag.Pvf) == (Int32)ManuelFlag.Pvf)
                                                {
                                                    dicDetailNew[detailOriginal.Key]["pvttc"] = detailOriginal.Value["pvttc"];
                                                }

                                                dicDetailNew[detailOriginal.Key]["qt_mvt"] = 0;
                                                dicDetailNew[detailOriginal.Key]["qt_a"] = 0;
                                                dicDetailNew[detailOriginal.Key]["qt_mvtcde"] = 0;
                                                break;
                                            #endregion
                                        }


                                    }
                                }


                                // Cancelling also queues PAMP instructions, computed from the
                                // negated quantities now on the clone's details.
                                if (CloneType == CloneType.Annule)
                                {
                                    //On calcul les nouvelles stocks et pam
                                    TClassTable tExistCritMod = null;
                                    // Finds this critmod among the loaded model's tables and calls
                                    // GetTables("article") on it; its pm flag chooses between
                                    // per-size and whole-model instructions.
                                    foreach (TClassTable tModele in (TClassTable)_ModeleEnCours.GetTables("critmod"))
                                    {
                                        if ((Int64)tModele["no_critmod"] == No_CritMod)
                                        {
                                            tModele.GetTables("article");
                                            tExistCritMod = tModele;
                                            break;
                                        }
                                    }
                                    // Accumulators for the whole-model case, reset for every
                                    // model.
                                    Decimal PaHT = 0;
                                    Int32 Qte = 0;
                                    Int64 No_AutreMagasin = 0;
                                    // Keyed by store number, it holds this model's PAMP
                                    // instructions only.
                                    Dictionary<String, Instructions> DicPamp = new Dictionary<String, Instructions>();
                                    foreach (KeyValuePair<Int64, TClassTable> aDetail in dicDetailOriginal)
                                    {
                                        if (dicDetailNew.ContainsKey(aDetail.Key))
                                        {
                                            Int32 itQte = (Int32)dicDetailNew[aDetail.Key]["qt_mvt"];
                                            // Only lines with a non-zero negated quantity on
                                            // reception rows contribute.
                                            if (itQte != 0)
                                            {
                                                TClassTable tMvtMagasin = dicDetailNew[aDetail.Key].Parent.Parent;
                                                switch ((TypeRealMvt)tMvtMagasin["typeent"])
                                                {
                                                    case TypeRealMvt.ReceptionStock:
                                                        // With pm set, one InstMajPAMP per size is queued
                                                        // for the row's store, using the original paht and
                                                        // the negative quantity, e.g. -3 at 10.00.
                                                        if ((Boolean)tExistCritMod["pm"])
                                                        {
                                                            if (!DicPamp.ContainsKey(((Int64)tMvtMagasin["no_magasin"]).ToString()))
                                                            {
                                                                DicPamp.Add(((Int64)tMvtMagasin["no_magasin"]).ToString(), new Instructions());
                                                            }
                                                            DicPamp[((Int64)tMvtMagasin["no_magasin"]).ToString()].Add(new InstMajPAMP(((Int64)tExistCritMod["no_critmod"]).ToString(), ((Int64)tMvtMagasin["no_magasin"]).ToString(), tExistCritMod.GetTables("article").GetNo(aDetail.Key)["no_libtaille"].ToString(), (Decimal)dicDetailOriginal[aDetail.Key]["paht"], itQte));
                                                        }
                                                        else
                                                        {
                                                            // Without pm, quantities are summed across sizes
                                                            // while PaHT and the store keep the last line's
                                                            // values: lines of -3 and -2 at 10.00 give one
                                                            // instruction of -5 at 10.00.
                                                            Qte += itQte;
                                                            PaHT = (Decimal)dicDetailOriginal[aDetail.Key]["paht"];
                                                            No_AutreMagasin = (Int64)tMvtMagasin["no_magasin"];
                                                        }
                                                        break;
                                                }

                                            }


                                        }
                                    }
                                    //On vient de parcourir tous les articles, et il y a un calcul PAMP à lancer
                                    if (!(Boolean)tExistCritMod["pm"] && No_AutreMagasin != 0)
                                    {
                                        //On solde le pam
                                        if (!DicPamp.ContainsKey(No_AutreMagasin.ToString()))
                                        {
                                            DicPamp.Add(No_AutreMagasin.ToString(), new Instructions());
                                        }
                                        // Issued once per model and only when at least one
                                        // reception line contributed; No_AutreMagasin still 0
                                        // means none did.
                                        DicPamp[No_AutreMagasin.ToString()].Add(new InstMajPAMP(((Int64)tExistCritMod["no_critmod"]).ToString(), No_AutreMagasin.ToString(), PaHT, Qte));
                                    }
                                    //le pam se solde sur le stock qui compte encore le bon annulé : avant l'écriture des lignes du clone (le stock les suit)
                                    foreach (KeyValuePair<String, Instructions> DicP in DicPamp)
                                    {
                                        // Each store's block is sent with the store number taken
                                        // from its key.
                                        SauvegardeParBlock(30, DicP.Value, new string[] { DicP.Key }, null, null, false);
                                    }
                                }
                                // Saves the clone again after this model's quantities and prices
                                // are set.
                                metierMvtClone.BlockSauvegarde();
                            }
                            // A single Commit after every model has been processed.
                            metierMvtClone.Commit();



                        }
                        catch (CancelException)
                        {
                            // A user cancel only rolls back this clone; the loop then continues
                            // with the next source row.
                            metierMvtClone.RollBack();
                        }
                        catch
                        {
                            // Any other failure rolls back the clone and propagates, so the link
                            // inserts queued in DicOperation are never sent.
                            metierMvtClone.RollBack();
                            throw;
                        }





                    }




















                }
            }

            // The mvtmagasinlien inserts are sent only after the loop over every source row, one
            // block per key.
            foreach (KeyValuePair<String, Instructions> DicO in DicOperation)
            {
                ContexteMetier.ProgressTraitment.CancelCheck();
                // Splitting "3-7" on '-' passes stores 3 and 7; a key without a link passes only
                // its store.
                SauvegardeParBlock(30, DicO.Value, DicO.Key.ToString().Split('-'), null, null, false);
            }
        }






        /// <summary>
        /// Permet de retourner l'ensemble des details de l'entête courant
        /// </summary>
        private Dictionary<Int64, TClassTable> GetAllDetail()
        {
            // Collects every detail that has an article across all mvtmagasin rows and lines of
            // the current header, keyed by no_article; details without an article are skipped, and
            // Dictionary.Add throws if two details share an article.
            Dictionary<Int64, TClassTable> dicDetailOriginal = new Dictionary<long, TClassTable>();
            TClassTables tclasstablesCritMod = _ModeleEnCours.GetTables("critmod");
            //Pour chaque table mvtmagasin
            foreach (TClassTable tmvtmagasinOriginal in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                //Pour chaque mvtlig
                foreach (TClassTable tmvtligOriginal in (TClassTable)tmvtmagasinOriginal.GetTables("mvtlig"))
                {
                    // Each line's no_critmod is looked up in the loaded model's critmod tables.
                    long No_Modele = ((TClassTable)tclasstablesCritMod).GetNo((Int64)tmvtligOriginal["no_critmod"]).MagicNumber.Magic;

                    foreach (TClassTable tmvtdetOriginal in (TClassTable)tmvtligOriginal.GetTables("mvtdet"))
                    {
                        if (tmvtdetOriginal["no_article"] != null)
                        {
                            dicDetailOriginal.Add((long)tmvtdetOriginal["no_article"], tmvtdetOriginal);
                        }
                    }
                }
            }
            return dicDetailOriginal;
        }
        #endregion
        #region IMetier requêtes de préparation

        /// <summary>
        /// Cas Annulation
        /// </summary>
        private void _LectureMvtMagasinAnnulation(ContexteMetier ContexteMetier, Int64 No_MvtMagasin, Int64 No_Magasin, Object No_MagasinLien, Dictionary<Int64, Instructions> DicOperation, OpMaj OpMaj)
        {
            // Reads every detail of one mvtmagasin with its size and model from article and queues
            // corrections into the caller's DicOperation; nothing is written to the database here.
            StringBuilder Request = new StringBuilder();

            // Column order matters to the reader below: 0 no_mvtdet, 1 qt_cde, 2 no_libtaille, 3
            // no_critmod, 4 qt_mvtcde, 5 t_typeent, 6 qt_a.
            Request.AppendFormat("SELECT d.no_mvtdet, d.qt_cde, a.no_libtaille, a.no_critmod, d.qt_mvtcde, d.t_typeent, d.qt_a");
            Request.AppendFormat(" FROM mvtdet AS d LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig)");
            Request.AppendFormat(" LEFT JOIN article AS a On(a.no_article = d.no_article)");
            Request.AppendFormat(" WHERE l.no_mvtmagasin = {0}", No_MvtMagasin);

            SQLDirectReader SqlReader = new SQLDirectReader(ContexteMetier.Pool, Request.ToString());


            //
            // *************MAJ***********
            //
            SqlReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler((Reader, SqlDataResult) =>
            {

                // CancelCheck is called on every row while the handler walks the result.
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    Int32 iQteCde = SqlDataResult.DataReader.GetInt32(1);
                    Int32 iQteMvt = SqlDataResult.DataReader.GetInt32(4);
                    Int32 QteA = SqlDataResult.DataReader.GetInt32(6);
                    // Only the remainder counts: qt_cde 10, qt_mvtcde 6 and qt_a 1 leave 3, added
                    // to qt_a so the detail ends at 10 = 6 + 4; a row with remainder 0 is skipped.
                    if (iQteCde - iQteMvt - QteA != 0)
                    {
                        if (!DicOperation.ContainsKey(No_Magasin))
                        {
                            DicOperation.Add(No_Magasin, new Instructions());
                        }

                        // The qt_a update targets the detail by its no_mvtdet and goes into this
                        // store's block.
                        DicOperation[No_Magasin].Add(new InsUpdateMagic("mvtdet",
                                                                        new Field[] {   new UField("qt_a",
                                                                                                    iQteCde - iQteMvt - QteA,
                                                                                                    "+","") },
                                                                        SqlDataResult.DataReader.GetString(0)));


                        // Linked counters are adjusted only for rows with a link store, and the
                        // detail's t_typeent decides which counter.
                        if (No_MagasinLien != null)
                        {

                            // For a reception, unless reading, qcip of the matching article (link
                            // store, size, model) is lowered by the remainder, e.g. by 3.
                            if (SqlDataResult.DataReader.GetInt32(5) == (int)TypeRealMvt.ReceptionStock)
                            {
                                if (OpMaj != OpMaj.Read)
                                {
                                    if (!DicOperation.ContainsKey((long)No_MagasinLien))
                                    {
                                        DicOperation.Add((long)No_MagasinLien, new Instructions());
                                    }

                                    InsUpdateConditionMagic requete = new InsUpdateConditionMagic("article", new Field[] { new UField("qcip", -(iQteCde - iQteMvt - QteA), "+", "") }, "no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
                                                                                                    new Field[] { new Field("no_magasin", (Int64)No_MagasinLien),
                                                                                                    new Field("no_libtaille", SqlDataResult.DataReader.GetString(2)),
                                                                                                    new Field("no_critmod", SqlDataResult.DataReader.GetString(3)) });
                                    requete.Erreur = false;
                                    requete.MAJUpdate = false;

                                    DicOperation[(long)No_MagasinLien].Add(requete);
                                }
                            }
                            else if (SqlDataResult.DataReader.GetInt32(5) == (int)TypeRealMvt.EmissionStock)
                            {
                                // The link store's block is created for an emission even in Read
                                // mode, since the Read branch below also queues into it.
                                if (!DicOperation.ContainsKey((long)No_MagasinLien))
                                {
                                    DicOperation.Add((long)No_MagasinLien, new Instructions());
                                }


                                if (OpMaj != OpMaj.Read)
                                {

                                    // Unless reading, qtraem of the article in the link store is
                                    // lowered by the remainder.
                                    InsUpdateConditionMagic requete = new InsUpdateConditionMagic("article", new Field[] { new UField("qtraem", -(iQteCde - iQteMvt - QteA), "+", "") }, "no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
                                                                                                    new Field[] { new Field("no_magasin", (Int64)No_MagasinLien),
                                                                                                    new Field("no_libtaille", SqlDataResult.DataReader.GetString(2)),
                                                                                                    new Field("no_critmod", SqlDataResult.DataReader.GetString(3)) });
                                    requete.Erreur = false;
                                    requete.MAJUpdate = false;

                                    DicOperation[(long)No_MagasinLien].Add(requete);
                                }
                                else if (OpMaj == OpMaj.Read)
                                {
                                    //Lecture
                                    InsUpdateConditionMagic requete = new InsUpdateConditionMagic("article", new Field[] { new UField("qtrarep", (iQteCde - iQteMvt - QteA), "+", "") }, "no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
                                                                                                    new Field[] { new Field("no_magasin", No_Magasin),
                                                                                                    new Field("no_libtaille", SqlDataResult.DataReader.GetString(2)),
                                                                                                    new Field("no_critmod", SqlDataResult.DataReader.GetString(3)) });
                                    requete.Erreur = false;
                                    requete.MAJUpdate = false;
                                    DicOperation[(long)No_MagasinLien].Add(requete);
                                }

                            }

                        }
                    }
                }
            });
            // Execution asynchrone en le contexte courant
            SqlReader.Execute(ContexteMetier.ProgressTraitment);
        }

        /// <summary>
        /// Cas clonage
        /// </summary>
        private void _LectureMvtMagasinClone(ContexteMetier ContexteMetier, Int64 No_MvtMagasin, Int64 No_Magasin, Dictionary<Int64, Instructions> DicOperation)
        {
            // Reads the same details as the cancellation query but without t_typeent, so qt_a
            // moves to index 5.
            StringBuilder Request = new StringBuilder();

            Request.AppendFormat("SELECT d.no_mvtdet, d.qt_cde, a.no_libtaille, a.no_critmod, d.qt_mvtcde, d.qt_a");
            Request.AppendFormat(" FROM mvtdet AS d LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig)");
            Request.AppendFormat(" LEFT JOIN article AS a On(a.no_article = d.no_article)");
            Request.AppendFormat(" WHERE l.no_mvtmagasin = {0}", No_MvtMagasin);

            SQLDirectReader SqlReader = new SQLDirectReader(ContexteMetier.Pool, Request.ToString());


            //
            // *************MAJ***********
            //
            SqlReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler((Reader, SqlDataResult) =>
            {

                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    Int32 iQteCde = SqlDataResult.DataReader.GetInt32(1);
                    Int32 iQteMvt = SqlDataResult.DataReader.GetInt32(4);
                    Int32 QteA = SqlDataResult.DataReader.GetInt32(5);


                    if (!DicOperation.ContainsKey(No_Magasin))
                    {
                        DicOperation.Add(No_Magasin, new Instructions());
                    }

                    // Every detail, even a settled one, gets qt_a increased by qt_mvtcde - qt_a
                    // and qt_mvtcde increased by its own value: with qt_mvtcde 4 and qt_a 1, qt_a
                    // gains 3 and qt_mvtcde gains 4.
                    DicOperation[No_Magasin].Add(new InsUpdateMagic("mvtdet", new Field[] { new UField("qt_a", iQteMvt - QteA, "+", ""), new UField("qt_mvtcde", iQteMvt, "+") }, SqlDataResult.DataReader.GetString(0)));

                }
            });
            // Execution asynchrone en le contexte courant
            SqlReader.Execute(ContexteMetier.ProgressTraitment);
        }

        #endregion
        #region Gestion plp plateforme

        /// <summary>
        /// Runs the ref overload for each identifier with one shared ULog, so all outcomes end in a
        /// single ULogInfo; with an empty list the log is still null when passed to GetUlogInfo.
        /// </summary>
        public static ULogInfo MiseTransfertBarre(ContexteMetier ContexteMetier, List<String> No_EntTraBars, Boolean Reliquat, List<Int64> NoMvtMagasins)
        {
            ULog logObjetMaj = null;
            foreach (String No_EntTraBar in No_EntTraBars)
            {
                MiseTransfertBarre(ContexteMetier, No_EntTraBar, Reliquat, ref logObjetMaj, NoMvtMagasins);
            }
            return SUlogInfo.GetUlogInfo(logObjetMaj);

        }
        /// <summary>
        /// Single-identifier form: the same call with a fresh null log that the ref overload
        /// receives by reference.
        /// </summary>
        public static ULogInfo MiseTransfertBarre(ContexteMetier ContexteMetier, string No_EntTraBar, Boolean Reliquat, List<Int64> NoMvtMagasins)
        {
            ULog logObjetMaj = null;
            MiseTransfertBarre(ContexteMetier, No_EntTraBar, Reliquat, ref logObjetMaj, NoMvtMagasins);
            return SUlogInfo.GetUlogInfo(logObjetMaj);
        }


        #endregion
    }
}
