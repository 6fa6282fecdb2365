/*
 * Validates sales movements and manages which purchase orders are attached to the current
 * movement, along with the reception store and the purchase-price coefficient. The sale update
 * takes MutexRead and opens a transaction around the inner pass. That pass marks pending
 * client-sale movements, collects one set of instructions per dictionary key from their detail
 * lines, recalculates prices, saves the instructions in blocks and commits. The order-list methods
 * keep _DicCde in step with the mvtcde table, deleting rows so they can be restored later rather
 * than removing them. Each of them ends by re-deriving the supplier from the orders still
 * displayed.
 */
using System;
using System.Collections.Generic;
using System.Threading;


using RepCommon;

using LoadResources;

using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;


using RepGestionSQL;


using TemplateObjet;


namespace norteRo.Metier.Mouvement
{
    //-> Gestion des mouvements et Inventaire
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        #region MiseJourVente
        //-> Mise à jour des mouvements de ventes
        private void _MiseAJourVente(ContexteMetier ContexteMetier, bool conserverprix)
        {
            // The lock is held for the whole update, including progress setup and the transaction,
            // and is released in the finally block whatever happens.
            Monitor.Enter(MutexRead);
            try
            {
                var mvtmagasin = _MvtEnt.GetTables("mvtmagasin");

                //paramétrage de la barre de progression
                ContexteMetier.ProgressTraitment.Stats.ClearSteps();
                ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Pré-calcul du bon"), LoadPack.Translate("Préparation de la validation du bon"), true));
                ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"), LoadPack.Translate("Enregistre les données des bons dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));
                // Step 0 is sized to the number of store movements, which matches the
                // one-tick-per-movement loop in the inner pass.
                ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, mvtmagasin.Count);

                BeginTransation(ContexteMetier, true, true);

                try
                {
                    __MiseAJourVente(ContexteMetier, conserverprix);
                }
                catch (CancelException)
                {
                    // A user cancellation undoes the transaction and returns quietly, so the
                    // caller sees no exception; any other error is rolled back and rethrown.
                    RollBack();
                    return;
                }
                catch
                {
                    RollBack();
                    throw;
                }
            }
            finally
            {
                try
                {
                    // Any exception from releasing the lock is swallowed so that it cannot replace
                    // an exception already leaving the try block.
                    Monitor.Exit(MutexRead);
                }
                catch
                {
                }
            }
        }

        private void __MiseAJourVente(ContexteMetier ContexteMetier, bool conserverprix)
        {
            bool bModifAchats = false;
            var DicOperation = new Dictionary<long, Instructions>();
            var mvtmagasin = _MvtEnt.GetTables("mvtmagasin");
            var calculermargepresent = new List<TClassTable>();

            foreach (TClassTable mvt in mvtmagasin)
            {
                ContexteMetier.ProgressTraitment.CancelCheck();

                // Only movements not yet flagged for an update are handled, so running the pass a
                // second time does not process the same sale again.
                if ((OpMaj)mvt["maj"] == OpMaj.OpAucune)
                {
                    calculermargepresent.Add(mvt);
                    mvt["datevalidation"] = DateTime.Now.Date;
                    // The movement's real type sits in the upper bits of the sub-type value, so
                    // shifting right by 16 drops the lower 16 bits before comparing with
                    // TypeRealMvt.
                    switch ((TypeRealMvt)((int)GetMvtMagasinsSousType(mvt.MagicNumber) >> 16))
                    {
                        case TypeRealMvt.VenteClient:
                            // Setting maj to modification both marks the row for saving and keeps
                            // it out of any later pass.
                            mvt["maj"] = (int)OpMaj.OpModification;
                            _LectureMiseAJourVente(ContexteMetier, (long)mvt["no_mvtmagasin"], (long)mvt["no_magasin"], (TypeRealMvt)mvt["typeent"], DicOperation);
                            bModifAchats = true;
                            break;
                    }
                }
            }

            // Saving is blocked before the price recalculation, and the instructions gathered in
            // DicOperation are then written block by block.
            BlockSauvegarde();
            _ReCalCulDesPrix(ContexteMetier, GetMvtEntNoMvtEnt(), DicOperation, calculermargepresent, bModifAchats, conserverprix);

            foreach (var item in DicOperation)
            {
                ContexteMetier.ProgressTraitment.CancelCheck();
                // Each dictionary entry is saved with a block size of 30, and its key is passed as
                // the single string parameter.
                SauvegardeParBlock(30, item.Value, new string[] { item.Key.ToString() }, null, null, false);
            }

            try
            {
                Commit();
            }
            catch (CancelException)
            {
                // A cancellation during commit rolls back and ends without rethrowing, the same as
                // in the outer method.
                RollBack();
            }
            catch
            {
                RollBack();
                throw;
            }
        }

        private void _LectureMiseAJourVente(ContexteMetier ContexteMetier, long No_MvtMagasin, long No_Magasin, TypeRealMvt TypeRealMvt, Dictionary<long, Instructions> DicOperation)
        {
            // The detail lines of one store movement are reached through their line (mvtlig), and
            // each is joined to its article.
            var DirectReader = new SQLDirectReader(ContexteMetier.Pool, $@"SELECT d.no_mvtdet, d.qt_cde, a.no_libtaille, a.no_critmod FROM mvtdet AS d LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) LEFT JOIN article AS a On(a.no_article = d.no_article) WHERE l.no_mvtmagasin = {No_MvtMagasin}");

            DirectReader.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                while (SqlDataResult.DataReader.Read())
                {
                    // Checking for cancellation on every row lets a long read stop between lines.
                    Reader.CancelCheck();
                    //calcul du nbr de mvt traité
                    CalculDictionnaire(DicOperation, No_Magasin, 0);

                    //traitement de la ligne de mvt
                    int qt_cde = SqlDataResult.DataReader.GetInt32(1);
                    // The detail identifier is passed as a string with the ordered quantity from
                    // column 1, and both go into the shared instruction dictionary.
                    AddOperationMajVente(No_Magasin, qt_cde, DicOperation, SqlDataResult.DataReader.GetString(0), null);
                }
            };
            DirectReader.Execute(ContexteMetier.ProgressTraitment);
        }
        #endregion MiseJourVente

        /// <summary>
        /// Makes the attached orders exactly NoBons: new numbers get a fresh mvtcde row, known ones
        /// are restored, and every other known order is deleted. Deleted rows stay in _DicCde, so a
        /// later call can restore them. Convert.ToInt64 throws on a non-numeric string.
        /// </summary>
        protected void SetBonCde(ContexteMetier ContexteMetier, string[] NoBons)
        {
            var mvtcde = _MvtEnt.GetTables("mvtcde");
            HashSet<long> lLstValeur = new HashSet<long>();
            //réactivation  des tables si elles l'ont été précédemment
            foreach (string s in NoBons)
            {
                long lNoEntCde = Convert.ToInt64(s);
                if (!_DicCde.ContainsKey(lNoEntCde))
                {
                    //création d'une table
                    var tab = mvtcde.AddNewClassTable();
                    tab["no_entcde"] = lNoEntCde;
                    _DicCde.Add(lNoEntCde, tab);
                }
                else
                {
                    //on restaure si nécessaire
                    _DicCde[lNoEntCde].Restore();
                }

                //remplissage de la liste des bons de commande
                if (!lLstValeur.Contains(lNoEntCde))
                {
                    // The set keeps each order number once, so listing the same number twice does
                    // not delete it.
                    lLstValeur.Add(lNoEntCde);
                }
            }
            //suppression des tables de bon de cde non recu dans le tableau des valeurs
            foreach (var item in _DicCde.Keys)
            {
                if (!lLstValeur.Contains(item))
                {
                    _DicCde[item].Delete();
                }
            }
            RechecheDUnFournisseur(ContexteMetier);
        }
        /// <summary>
        /// Same as SetBonCde but additive: orders already attached and not listed in NoBons are
        /// left untouched.
        /// </summary>
        public void AddBonCde(ContexteMetier ContexteMetier, string[] NoBons)
        {
            var mvtcde = _MvtEnt.GetTables("mvtcde");
            HashSet<long> lLstValeur = new HashSet<long>();
            //réactivation  des tables si elles l'ont été précédemment
            foreach (string s in NoBons)
            {
                long lNoEntCde = Convert.ToInt64(s);
                if (!_DicCde.ContainsKey(lNoEntCde))
                {
                    //création d'une table
                    var tab = mvtcde.AddNewClassTable();
                    tab["no_entcde"] = lNoEntCde;
                    _DicCde.Add(lNoEntCde, tab);
                }
                else
                {
                    //on restaure si nécessaire
                    _DicCde[lNoEntCde].Restore();
                }

                //remplissage de la liste des bons de commande
                if (!lLstValeur.Contains(lNoEntCde))
                {
                    lLstValeur.Add(lNoEntCde);
                }
            }
            RechecheDUnFournisseur(ContexteMetier);
        }

        /// <summary>
        /// Finds the supplier for the displayed orders. If orders 10 and 11 both belong to supplier
        /// 5, one distinct row comes back and 5 is set. If they have two suppliers, or none is
        /// found, the supplier is cleared to null.
        /// </summary>
        private void RechecheDUnFournisseur(ContexteMetier ContexteMetier)
        {          
            List<long> list_no_fournisseur = new List<long>();
            ContexteMetier.SQLReader($@"SELECT distinct no_fournisseur FROM entcde WHERE no_entcde IN({StringSQL.GenerationIN(GetNoCdes())})", delegate (SQLReaderResult data)
            {
                list_no_fournisseur.Add(data.DataReader.GetInt64(0));
            });
            if (list_no_fournisseur.Count == 1)
            {
                SetMvtEntNoFournisseur(list_no_fournisseur[0]);
            }
            else
            {
                SetMvtEntNoFournisseur(null);
            }
        }

        /// <summary>
        /// Deletes only the listed orders that are already known; unknown numbers are ignored, and
        /// the supplier is recomputed afterwards.
        /// </summary>
        public void RemoveBonCde(ContexteMetier ContexteMetier, string[] NoBons)
        {
            var mvtcde = _MvtEnt.GetTables("mvtcde");
            HashSet<long> lLstValeur = new HashSet<long>();
            foreach (string s in NoBons)
            {
                long lNoEntCde = Convert.ToInt64(s);
                if (_DicCde.ContainsKey(lNoEntCde))
                {
                    _DicCde[lNoEntCde].Delete();
                }
            }
            RechecheDUnFournisseur(ContexteMetier);
        }

        public List<long> GetNoCdes()
        {
            List<long> lst = new List<long>();
            var mvtcde = _MvtEnt.GetTables("mvtcde");
            // The numbers are read from A_Afficher rather than from the whole table, and this list
            // drives the supplier lookup.
            foreach (var item in mvtcde.A_Afficher)
            {
                lst.Add((long)item["no_entcde"]);
            }

            return lst;
        }

        //Changemeent du magasin de la réception
        public void SetMagasinReception(long no_magasin)
        {
            // A store number of 0 is stored as null, meaning no reception store has been chosen.
            _no_magasinreception = no_magasin == 0 ? null : (long?)no_magasin;
        }

        public long? GetMagasinReception()
        {
            return _no_magasinreception;
        }

        public void SetMvtCdeCoefPa(decimal CoefPa)
        {
            _no_coefpaception = CoefPa;
        }

        public decimal GetMvtCdeCoefPa()
        {
            return _no_coefpaception;
        }
    }
}
