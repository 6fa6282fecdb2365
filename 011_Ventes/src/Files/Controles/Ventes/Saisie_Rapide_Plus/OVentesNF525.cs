/*
 * Lets the seller pick one or more customer orders from a search list and adds their remaining
 * quantities to the current sale, and settles a pre-debit sale with a pre-debit payment.
 * BeforeCommandeClient shows the list, then runs a progress job in two delegates that share the
 * captured ccs and dic. The work delegate loads the picked orders, keeps the orders and order
 * groups, and reads one code per model/size pair into dic. The completion delegate switches the
 * customer, asks about expired orders and adds one article per detail that still has quantity
 * left. UseCommandeClient adds and marks a payment, then leaves its selection in the payment list
 * to the ExecuteAfter handlers.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using AvForm;
using AvSaisie.Lieur;
using DesignProgress;
using DesignProgress.Units;
using LienSGBDM;
using Listes;
using norteRo;
using sydaZo.GestionCdes;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;
using Parametre;
using System;
using System.Linq;
using LoadResources;

namespace Ventes
{
    /// <summary>
    /// Classe exécutant une commande venant du distanciel.
    /// Aide le vendeur à retrouver les commandes via le distanciel sans avoir à appeler d'autres fenetres en fonction de la Vte en cours.
    /// </summary> 
    public partial class OVentesNF525 : IOVentesNF525
    {
        public void BeforeCommandeClient(OVentesNF525 sender)
        {
            // base.ExecuteAfterCode is set to false before the list is shown, so it stays false
            // even when the user cancels.
            base.ExecuteAfterCode = false;
            BrowseRefCdeClient browseRefCdeClient = new BrowseRefCdeClient();
            browseRefCdeClient.ModeRecherche = true;
            browseRefCdeClient.FocusRowIfReferenceSet = true;
            if (browseRefCdeClient.ShowList(new Type[1]
            {
        typeof(OVentesNF525)
            }) == DialogResult.OK)
            {
                Listes.BrowseEventDataArgs e = browseRefCdeClient.LastBrowseClickEvent;
                // Nothing more happens unless the list closed with OK and the last click carried
                // selection fields; those fields are cast to object[] and each value becomes an
                // order number string.
                if (!e.ChampsDeSelection.IsNullOrEmpty())
                {
                    // ccs and dic are declared outside both delegates because the work delegate
                    // fills them and the completion delegate reads them.
                    CommandeClient[] ccs = null;
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    object source = this;
                    new GenericProgress("Affecte les commandes", delegate (Traitment Source, ProgressStats Stats)
                    {
                        List<string> list2 = new List<string>();
                        object[] array = (object[])e.ChampsDeSelection;
                        foreach (object value in array)
                        {
                            list2.Add(Convert.ToString(value));
                        }
                        ccs = CommandeClient.CreateFromNoCdesClient((ProgressTraitment)Source, SGBDM.ListeConnexions, CurrentUser.Params, list2.ToArray());
                        List<CommandeClient> list3 = new List<CommandeClient>();
                        List<string> list4 = new List<string>();
                        List<string> list5 = new List<string>();
                        CommandeClient[] array2 = ccs;
                        foreach (CommandeClient commandeClient in array2)
                        {
                            // Only plain orders and order groups are kept; ccs is then replaced by
                            // this filtered array.
                            if (commandeClient.CdeClient == TypeCdeClient.Commande || commandeClient.CdeClient == TypeCdeClient.GroupeDeCommande)
                            {
                                list3.Add(commandeClient);
                                foreach (LigneCommandeClient item in commandeClient)
                                {
                                    // list4 takes the model number of every line, but list5 takes
                                    // only the sizes of details with Qte_restante above zero. Both
                                    // lists can hold duplicates.
                                    list4.Add(item.Produit.NoCritmod);
                                    foreach (DetailLigneCommandeClient item2 in item)
                                    {
                                        if (item2.Qte_restante > 0)
                                        {
                                            list5.Add(item2.Taille.NoLibTaille);
                                        }
                                    }
                                }
                            }
                        }
                        ccs = list3.ToArray();
                        // If no order was kept, or no line or remaining size was found, ccs
                        // becomes null and the completion delegate does nothing.
                        if (ccs.Length == 0 || list4.IsNullOrEmpty() || list5.IsNullOrEmpty())
                        {
                            ccs = null;
                        }
                        else
                        {
                            StringBuilder stringBuilder = new StringBuilder();
                            // One row per model/size pair, with the smallest code linked through
                            // critcode. The two IN lists are built separately, so the result can
                            // include pairs that no order uses; those keys are simply never looked
                            // up.
                            stringBuilder.Append("SELECT DISTINCT MIN(c.code), cc.no_libtaille, cc.no_critmod ");
                            stringBuilder.Append("FROM code AS c ");
                            stringBuilder.Append("LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) ");
                            stringBuilder.Append("WHERE ");
                            stringBuilder.AppendFormat("cc.no_critmod IN({0}) AND ", StringSQL.GenerationIN(list4));
                            stringBuilder.AppendFormat("cc.no_libtaille IN({0}) ", StringSQL.GenerationIN(list5));
                            stringBuilder.Append("GROUP BY cc.no_critmod, cc.no_libtaille ");
                            SQLDirectReader sQLDirectReader = new SQLDirectReader(SGBDM.ListeConnexions, stringBuilder.ToString());
                            sQLDirectReader.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                        {
                            while (SqlDataResult.DataReader.Read())
                            {
                                ((ProgressTraitment)Reader).CancelCheck();
                                // Column 2 is no_critmod and column 1 is no_libtaille. For
                                // example, model 1203 and size 4 give the key "1203-4", the same
                                // format that is built when the articles are added. The first code
                                // read for a key wins.
                                string item3 = $"{SqlDataResult.DataReader.GetString(2)}-{SqlDataResult.DataReader.GetString(1)}";
                                if (!dic.ContainsKey(item3))
                                {
                                    dic.Add(item3, SqlDataResult.DataReader.GetString(0).Trim());
                                }
                            }
                        };
                            ((ProgressTraitment)sQLDirectReader).Execute(source);
                        }
                    }, delegate (Traitment Source, Exception Error, ref bool ExceptionHandled)
                    {
                        // This runs only when the work ended without error and left a non-null
                        // ccs.
                        if (Error == null && ccs != null)
                        {
                            // The customer comes from the first order only. The sale switches to
                            // that member unless the debit already has one or the member number is
                            // empty.
                            CommandeClient commandeClient = ccs[0];
                            string noMembre = commandeClient.Client.NoMembre;
                            if (!sender._MetierDebit.IsMembre() && noMembre != string.Empty)
                            {
                                sender.ChangeClient((long?)Convert.ToInt64(noMembre));
                            }
                            sender._FenetreVente.ControlRecherche.Focus();
                            int num = 0;
                            CommandeClient[] array = ccs;
                            foreach (CommandeClient commandeClient2 in array)
                            {
                                var date_Annulation = commandeClient2.Date_Annulation;
                                // An order is accepted when it has no cancel date, or its cancel
                                // date is not before the sale date, or the user answers anything
                                // but No. No is the default button.
                                if (!(date_Annulation != DateTime.MinValue) || !(date_Annulation < sender._MetierJourneeVente.GetEntVteDateVte()) || MessageBox.Show((IWin32Window)sender._FenetreVente.GetForm(), LoadPack.StringFormat("La {0} : {1} n'est plus valide.\nVoulez-vous quand même l'accepter?", new object[2]
                            {
                        EnumDescription.ReturnDescription(commandeClient2.CdeClient).ToLower(),
                        commandeClient2.CodeCdeFormated
                            }), LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.No)
                                {
                                    // The order number is registered on the debit before its lines
                                    // are added.
                                    sender._MetierDebit.AddCdeClis(Convert.ToInt64(commandeClient2.NoCde));
                                    foreach (LigneCommandeClient ligneCommandeClient in commandeClient2)
                                    {
                                        foreach (DetailLigneCommandeClient detailLigneCommandeClient in ligneCommandeClient)
                                        {
                                            if (detailLigneCommandeClient.Qte_restante > 0)
                                            {
                                                num++;
                                                string key = $"{ligneCommandeClient.Produit.NoCritmod}-{detailLigneCommandeClient.Taille.NoLibTaille}";
                                                // Adds one article per detail with quantity left, at
                                                // its Pvuttc and remaining quantity. It uses the
                                                // code from dic, or an empty string when the query
                                                // returned no row for that pair.
                                                sender.AddArticle(Convert.ToInt64(ligneCommandeClient.Produit.NoCritmod), Convert.ToInt64(detailLigneCommandeClient.Taille.NoLibTaille), dic.ContainsKey(key) ? dic[key] : "", QueVeuxTu.TAction.Commande, detailLigneCommandeClient.Qte_restante, detailLigneCommandeClient.Pvuttc, 1, TypeQuarantaine.NonPrecise);
                                            }
                                        }
                                    }
                                }
                            }
                            // num counts the added articles. AfficheDebit is called here only when
                            // no article was added.
                            if (num == 0)
                            {
                                sender.AfficheDebit();
                            }
                        }
                    }, 100, PleaseWaitType.IfTakeTime, LoadPack.Translate("Fusionnee les commandes en cours")).Execute();
                }
            }
        }

        /// <summary>
        /// Acts only on a pre-debit whose TaDatePayement is now or later; otherwise nothing
        /// changes.
        /// </summary>
        public void UseCommandeClient(OVentesNF525 sender)
        {
            if (sender._MetierDebit.IsPreDebit()) {
                if(sender._MetierDebit.TaDatePayement >= DateTime.Now) {
                    // Adds a Pta payment and marks it paid with the pre-debit marker. It then
                    // takes the first Pta payment for the later selection and marks Pta paid
                    // again.
                    sender._MetierDebit.AddPayement(_PayementTypes.Pta);
                    sender._MetierDebit.SetPaid(_PayementTypes.Pta, "###PREDEBIT###");

                    ralrifen_Ventes.MetierDebit.ModReg modreg = sender._MetierDebit.GetAllPayements(_PayementTypes.Pta)[0];
                    sender._MetierDebit.SetPaid(_PayementTypes.Pta, "###PREDEBIT###");
                    // Selecting that payment in ListReglement, with focus turned off, is left to
                    // the ExecuteAfter handlers instead of being done now.
                    sender.ExecuteAfter += delegate {
                        ((ListeAvecBouton)sender._FenetreVente.ListReglement).SelectReference = modreg;
                        ((ListeAvecBouton)sender._FenetreVente.ListReglement).ActiveFocus = false;
                    };

                    // The debit is redisplayed, then the total display is updated.
                    sender.AfficheDebit();
                    sender._AddAfficheurTotal();
                }
            }
        }

    }
}
