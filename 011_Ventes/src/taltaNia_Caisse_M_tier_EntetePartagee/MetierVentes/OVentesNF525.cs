/*
 * Drives the checkout screen's actions on the current sale. These actions cancel, hold or reload a
 * sale, delete payment and item lines, prefill the end-of-transaction code, act on the results of
 * a product search, and check prepaid cards. The sale methods share _MetierDebit (the open sale),
 * _FenetreVente (the window and its lists) and _MetierJourneeVente (the trading day). Actions that
 * need a user right go through VBVerrouNext.Autorisation, which is given one delegate to run when
 * the right is granted and one to run when it is refused. The nested CartePrePayeeFE class reports
 * its outcomes through events, because its dialogs answer later through ApresParentReactive, so
 * callers must subscribe before calling Identif or ControlDuMotDePasse.
 */
using System;
using AvControl;
using AvForm;
using AvSaisie;
using AvSaisie.Lieur;
using AvTextBox;
using Browse;
using CustomReports;
using DesignProgress;
using Ventes.GestionVente;
using GestionVteBis;
using IOLicence;
using LectureCodeBarres;
using Listes;
using LoadResources;
using logger;
using LienSGBDM;
using piu_ChangePrices;
using norteRo;
using ralrifen_Ventes;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using RepMetier.MsgLog;
using Templates;
using TemplateObjet.API;
using VReport;
using static LienSGBDM.Impressions.VReporter;
using Clients;
using FicheStock;
using System.Timers;
using EditionsSpec;
using TemplateRecord;
using System.Windows.Forms;

namespace Ventes
{
	public partial class OVentesNF525: IOVentesNF525
	{
		/// <summary>
		/// Keeps only the first two characters of the translated label, so the untranslated text
		/// gives "AB".
		/// </summary>
		public static readonly string Abandon = "AB Abandon de la saisie en cours".Translate().Substring(0,2);

		/// <summary>
		/// Annule le saisie en cours avec confirmation
		/// </summary>
		/// <param name="Sortie">false: nouvelle saisie, true: fermeture de la fenêtre</param>
		private bool AnnulationDebit(bool Sortie)
		{
			// With no open sale there is nothing to cancel, and true tells the caller it may go
			// on.
			if (_MetierDebit == null)
				return true;
			// An empty sale is dropped without asking. On exit the window is left to the caller to
			// close, so nothing is reset in that case.
			if (_MetierDebit.IsVide())
			{
				if (!Sortie)
				{
					InitNewDebit();
				}
				return true;
			}
			// Button2 is the default, so pressing Enter answers No. Whatever the answer, the
			// method then returns false, because closing or resetting happens later in the granted
			// delegate, not in the caller.
			if (MessageBox.Show(_FenetreVente.GetForm(), "Voulez-vous réellement annuler la saisie?".Translate(), "Attention".Translate(),
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				// This is only a warning. The card terminal payments are not reversed here, and
				// the cancellation goes on.
				if (_MetierDebit.IsVerrouTPE())
				{
					MessageBox.Show(_FenetreVente.GetForm(), "Vous avez des modes de règlement qui ont été validé par un TPE. Vous devez les annuler manuellement sur l'appareil.".Translate(), "Attention".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				// The granted delegate writes an NF525 audit entry with the sale info, then either
				// closes the window or starts a new sale. The refused delegate puts the phase back
				// to Vente.
				VBVerrouNext.Autorisation(new ContexteFrontEnd(new Traitment()), CSTRights.Vente_DebitEnAttenteMesDebits_Ajout, CSTRights.Vente_DebitEnAttenteTousDebits_Ajout, _FenetreVente.GetForm(), _MetierJourneeVente.GetUMsgLogEntVte(), delegate
				{
					ULog.ThreadLog.NF525.AuditFonctionEditeur(FonctionEditeurAuditNF525.LoginProblem, _MetierDebit.InfoVente().ToString());
					if (Sortie)
					{
						// Clearing the sale first makes any later call here return true at the
						// first check instead of asking again while the window closes.
						_MetierDebit = null;
						// Pending customer-display lines for this sale are dropped, so they are
						// not shown after the sale has gone.
						if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
						{
							ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
						}
						_FenetreVente.GetForm().Close();
					}
					else
					{
						InitNewDebit();
					}
				},
				delegate
				{
					_PhaseDeVente = PhaseDeVente.Vente;
				});
			}
			return false;
		}


		/// <summary>
		/// Removes the selected payment line under a lock on the list, so the list cannot change
		/// while the selection is read and moved.
		/// </summary>
		public void SuppressionReglement()
		{
			lock (_FenetreVente.ListReglement)
			{
				if (_FenetreVente.ListReglement.SelectValide() == true)
				{
					// Any edit in progress on the line is abandoned before the line is removed.
					_FenetreVente.ListReglement.AnnuleSaisie();
					_FenetreVente.ListReglement.CaseEditActivate = false;
					MetierDebit.ModReg ModReg = _FenetreVente.ListReglement.ChampDeReference as MetierDebit.ModReg;
					ModReg.Remove();
					// The line is already removed from the sale, so this only warns that the
					// terminal still holds the payment.
					if (ModReg.IsVerrouTPE)
					{
						System.Windows.Forms.MessageBox.Show(_FenetreVente.GetForm(), "Ce mode de règlement à été validé par le TPE. Vous devez l'annuler manuellement sur l'appareil.".Translate(), "Attention".Translate(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					}
					// If the removed line was the last one, the selection now points one past the
					// end. For example, with three lines and index 2 removed, Count becomes 2 and
					// the selection steps back to 1. If the list is now empty, the selection
					// becomes -1 and the next test skips it.
					if (_FenetreVente.ListReglement.Selected == _FenetreVente.ListReglement.Items.Count)
						_FenetreVente.ListReglement.Selected--;

					if (_FenetreVente.ListReglement.Selected >= 0)
						_FenetreVente.ListReglement.SelectReference = _FenetreVente.ListReglement.ChampDeReference;

					_FenetreVente.ControlRecherche.Focus();
					_FenetreVente.ListReglement.ActiveFocus = false;

					// Unlike item deletion, no totals are recalculated here, only the screen and
					// the customer display are refreshed.
					AfficheDebit();
					_AddAfficheurTotal();
				}
			}
		}

		/// <summary>
		/// Same steps as payment deletion, but for an item line. Removing an item changes the
		/// amount due, so both the item and payment totals are recomputed before the customer
		/// display is updated.
		/// </summary>
		public void SuppressionDetVte()
		{
			lock (_FenetreVente.ListDetvte)
			{
				if (_FenetreVente.ListDetvte.SelectValide() == true)
				{
					_FenetreVente.ListDetvte.AnnuleSaisie();
					_FenetreVente.ListDetvte.CaseEditActivate = false;
					(_FenetreVente.ListDetvte.ChampDeReference as MetierDebit.DetVte).Remove();

					if (_FenetreVente.ListDetvte.Selected == _FenetreVente.ListDetvte.Items.Count)
						_FenetreVente.ListDetvte.Selected--;

					if (_FenetreVente.ListDetvte.Selected >= 0)
						_FenetreVente.ListDetvte.SelectReference = _FenetreVente.ListDetvte.ChampDeReference;

					_FenetreVente.ControlRecherche.Focus();
					_FenetreVente.ListDetvte.ActiveFocus = false;

					AfficheDebit();
					_ReCalculTotalDetvte();
					_ReCalculTotalReg(true);
					_AddAfficheurTotal();

				}
			}
		}


		/// <summary>
		/// Holding a sale needs one of two rights. The refused delegate is empty, so a refusal
		/// leaves the sale untouched.
		/// </summary>
		public void DebitEnAttente()
		{
			VBVerrouNext.Autorisation(new ContexteFrontEnd(new Traitment()),
				CSTRights.Vente_DebitEnAttenteMesDebits_Sortie, CSTRights.Vente_DebitEnAttenteTousDebits_Sortie,
				_FenetreVente.GetForm(), _MetierJourneeVente.GetUMsgLogEntVte(),
				delegate
				{
					_DebitEnAttente();
				},
				delegate
				{
				}
			);
		}

		/// <summary>
		/// Pauses the open sale, if there is one, and always starts a fresh sale afterwards.
		/// </summary>
		private void _DebitEnAttente()
		{
			if (_MetierDebit != null)
			{
				_MetierDebit.Pause();
			}
			InitNewDebit();
		}

		/// <summary>
		/// Opens the list of held sales without blocking. The choice is handled when the list hands
		/// control back to the sale window.
		/// </summary>
		public void RechercherDebit()
		{
			// Focus is moved to the sale number field before the list opens, and pending keyboard
			// messages are processed, so stray keystrokes do not land in the list.
			_FenetreVente.GetForm().FocusControl = _FenetreVente.ControlNDebit;
			System.Windows.Forms.SendKeys.Flush();
			ListeDebitAttenteNF525 ListeDebitAttente = new ListeDebitAttenteNF525(_MetierJourneeVente, true);
			ListeDebitAttente.ApresParentReactive += new System.EventHandler(delegate(object sender, System.EventArgs e)
																				{
																					// The list returns either a row number to load from
																					// the database or a sale object already in memory.
																					// If it returns neither, the list was closed without
																					// a choice and nothing happens.
																					if (ListeDebitAttente.No_LigVte.HasValue || ListeDebitAttente.MetierDebit != null)
																					{
																						MetierDebit metierdebit = ListeDebitAttente.MetierDebit;

																						// The first delegate runs with a database context
																						// and loads the sale by row number when one was
																						// given. The second runs afterwards and installs the
																						// result.
																						SGBDM.Action(_FenetreVente.GetForm(),
																						delegate(ContexteFrontEnd c)
																						{
																							// Charger le débit selectionné depuis la base
																							if (ListeDebitAttente.No_LigVte.HasValue == true)
																							{
																								metierdebit = _MetierJourneeVente.LoadDebit(c, ListeDebitAttente.No_LigVte.Value);
																							}
																						},
																						delegate(Traitment t)
																						{
																							if (sender is Control)
																							{
																								((Control)sender).Focus();
																							}
																							// The chosen sale replaces the open one before the
																							// branch below decides how to resume it.
																							_MetierDebit = metierdebit;
																							// An in-memory sale is resumed through
																							// _RepriseDebit. A sale loaded by row number is
																							// displayed directly, its queued display lines are
																							// dropped, and the sale number field is set to
																							// _MaxNDebit.
																							if (ListeDebitAttente.MetierDebit != null)
																							{
																								_RepriseDebit(ListeDebitAttente.MetierDebit);
																							}
																							else
																							{
																								if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
																								{
																									ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
																								}
																								AfficheDebit();
																								_FenetreVente.ValeurNDebit = _MaxNDebit;
																								_FenetreVente.ControlNDebit.Focus();
																							}
																						}
																						);
																					}
																				}
																			 );
			ListeDebitAttente.ShowOwned(_FenetreVente.GetForm());
		}

		/// <summary>
		/// Prefills the search field with the end-of-transaction code when the sale balances. This
		/// needs the lock to be off, the field to be blank and either focus in the field or Force.
		/// </summary>
		private void _ControleFT(bool Force)
		{
			if(_MetierDebit == null)
				return;
			if (_VerrouFT == false && _FenetreVente.ValeurRecherche.Trim().Length == 0 && _MetierDebit.IsEquilibrer() == true && (_FenetreVente.ControlRecherche.Focused == true || Force == true))
			{
				_FenetreVente.ValeurRecherche = FinTransaction;
				_FenetreVente.ControlRecherche.Focus();
				_FenetreVente.ControlRecherche.SelectAll();
				// With AutoFT on, a non-zero payment total and a sale that is not a correction, a
				// Tab key is sent so the user does not have to leave the field.
				if (ParamVente.OptionVente.AutoFT == true && _MetierDebit.GetTotalReg() != 0 && _MetierDebit.IsCorrection() == false)
				{
					System.Windows.Forms.SendKeys.SendWait("{Tab}");
				}
			}
		}

		/// <summary>
		/// This handler and the two that follow all forward the chosen card to _NouvelleCarte.
		/// </summary>
		void SETest(object sender, GestionVente.AmbiguiteCarteNF525.EventArgsCarte e)
		{
			_NouvelleCarte(e.Parametre);
		}

		void SimpleSE(object sender, GestionVente.AmbiguiteCarteNF525.EventArgsCarte e)
		{
			_NouvelleCarte(e.Parametre);
		}

		void SimpleSE2(object sender, GestionVente.AmbiguiteCarteNF525.EventArgsCarte e)
		{
			_NouvelleCarte(e.Parametre);
		}

		/// <summary>
		/// Handles the end of a product search. Nothing is done here when the search failed.
		/// Several results open a chooser, one result is added at once, and no result reports an
		/// error on the search control.
		/// </summary>
		void SE_EvProgressTerminer(Traitment Source, Exception Error, ref bool ExceptionHandled)
		{
			if (Error == null)
			{
                QueVeuxTuTA	 QueVeux = (QueVeuxTuTA)Source.ContextReturnData;
				if (QueVeux.Informations.Count > 1)
				{
					Ambiguite Au = new Ambiguite(QueVeux.Informations);
					Au.EventSelect += delegate(object sender, EventArgsSelect e)
					{
						Add(e.Parametre, QueVeux.P100);
					};
					// The progress window is closed before the chooser opens. The search text is
					// cleared while the user picks.
					Source.CloseProgressWindow();
					Au.ShowOwned(_FenetreVente.GetForm());
					_FenetreVente.ValeurRecherche = "";
				}
				else if (QueVeux.Informations.Count == 1)
				{
					Add(QueVeux.Informations[0], QueVeux.P100);
				}
				else
				{
					// This branch is taken when any of the three action flags is set or no action
					// was recorded.
					if ((QueVeux.Action & (QueVeuxTu.TAction.EmetteurExiste | QueVeuxTu.TAction.RechercheCode | QueVeuxTu.TAction.ReferenceAlpha)) != 0 || QueVeux.Action == QueVeuxTu.TAction.Aucune)
					{
						// With VerifeAlpha off, a non-numeric entry is an error showing the entry
						// in upper case. With it on, a non-numeric entry goes to
						// _CodeBarresInexistant. In every branch, a numeric entry that fails the
						// EAN-13 check reports the key recomputed from all but its last digit: for
						// a 13-digit entry, that is the key from its first 12 digits.
						if (!Parametre.CurrentUser.Params.LocalComportement.ParamCodeBarres.VerifeAlpha)
						{
							if (QueVeux.ChampRecherche.IsNumeric())
							{
								if (Ean13.VerificationKey(QueVeux.ChampRecherche) == false)
								{
									new VCtrlHotSpot(QueVeux._Control,
										new UEG_Error(150994960, new object[]
										{
											(Ean13.CalCulKey(QueVeux.ChampRecherche.Substring(0, QueVeux.ChampRecherche.Length - 1)))
										}));
								}
								else
								{
									_CodeBarresInexistant(QueVeux);
								}
							}
							else
							{
								new VCtrlHotSpot(QueVeux._Control,
									new UEG_Error(150994963, new object[]
									{
										QueVeux.ChampRecherche.ToUpper()
									}));
							}
						}
						else
						{
							if (QueVeux.ChampRecherche.IsNumeric())
							{
								if (Ean13.VerificationKey(QueVeux.ChampRecherche) == false)
								{
									new VCtrlHotSpot(QueVeux._Control,
										new UEG_Error(150994960, new object[]
										{
											(Ean13.CalCulKey(QueVeux.ChampRecherche.Substring(0, QueVeux.ChampRecherche.Length - 1)))
										}));
								}
								else
								{
									_CodeBarresInexistant(QueVeux);
								}
							}
							else
							{
								_CodeBarresInexistant(QueVeux);
							}
						}
					}
					else
					{
						// For other actions, even a numeric entry with a valid key is reported as
						// an error rather than passed to _CodeBarresInexistant.
						if (QueVeux.ChampRecherche.IsNumeric())
						{
							if (Ean13.VerificationKey(QueVeux.ChampRecherche) == false)
							{
								new VCtrlHotSpot(QueVeux._Control,
									new UEG_Error(150994960, new object[]
									{
										(Ean13.CalCulKey(QueVeux.ChampRecherche.Substring(0, QueVeux.ChampRecherche.Length - 1)))
									}));
							}
							else
							{
								new VCtrlHotSpot(QueVeux._Control,
									new UEG_Error(150994963, new object[]
									{
										QueVeux.ChampRecherche.ToUpper()
									}));
							}
						}
						else
						{
							new VCtrlHotSpot(QueVeux._Control,
								new UEG_Error(150994963, new object[]
								{
									QueVeux.ChampRecherche.ToUpper()
								}));
						}
					}
					// The search field is re-enabled and focused only in this no-result path.
					_FenetreVente.ControlRecherche.Enabled = true;
					_FenetreVente.ControlRecherche.Focus();
				}
			}
		}

		/// <summary>
		/// Returns true when the exception was handled here. Only the one error id gets a message,
		/// and every other error is left to the caller.
		/// </summary>
		private bool SE_RecuException(Exception e)
		{
			UEG_Exception UEG_Exception = e as UEG_Exception;
			if (UEG_Exception != null && UEG_Exception.UError.IdErr == 16777378)
			{
				MessageBox.Show(_FenetreVente.GetForm(), "Impossible de générer une facture pour une vente sans article !".Translate(), "Erreur".Translate());
				return true;
			}
			return false;
		}

		/// <summary>
		/// Classe permettant de gérer les événements quand le client achete avec une carte prépayé interne
		/// </summary>
		public class CartePrePayeeFE
		{
			/// <summary>
			/// Evenement déclenché en cas d'erreur d'insertion
			/// </summary>
			public event EventHandler<EventArgsDetVte> EvErreurDInsertion;
			/// <summary>
			/// Evenement déclenché en cas de validation du mot de passe
			/// </summary>
			public event EventHandler<EventArgsCarte> EvValidationPassWord;
			/// <summary>
			/// Evenement déclenché sur la validation de l'article
			/// </summary>
			public event EventHandler<EventArgsSaisie> EvValidation;

			/// <summary>
			/// The trading day supplies the sale date passed to the extra-info dialog.
			/// </summary>
			private MetierJourneeVente _MetierJourneeVente;
			/// <summary>
			/// Constructeur
			/// </summary>
			public CartePrePayeeFE(MetierJourneeVente MetierJourneeVente)
			{
				_MetierJourneeVente = MetierJourneeVente;
			}

			/// <summary>
			/// Identifie le type de cartepréyé vendu.
			/// </summary>
			public int Identif(MetierDebit.DetVte Detvte, Form Form, string Code, decimal Montant)
			{
				// The card check result decides the flow. A 0 means the card cannot be sold in
				// this store and a message is shown. A 1 means the card is prepared and validated.
				// A -1 or any other value does nothing. The code is returned so the caller can act
				// on it too.
				int Ret = Detvte.IsCPCarte();
				switch (Ret)
				{
					case 0:
						MessageBox.Show(Form, "Cette carte ne peut pas être vendue dans ce magasin!".Translate(),
						"Erreur de saisie".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Error);
						break;
					case 1:
						// The amount and code are set on the card before the optional info dialog,
						// so the dialog works on the filled-in card.
						MetierCPCarte Carte = Detvte.GetCPCarte();
						Carte.SetCPCarteValeur(Montant);
						Carte.SetCodeCode(Code);
						// Demander des info à l'utilisateurs.
						if (Carte.MetierCPParam.IsDonnerUtilisateur == true)
						{
							System.Windows.Forms.SendKeys.Flush();
							VForm AddInfo = new GestionVteBis.Cartepaiement.AddInfoCarteNF525(Carte, this._MetierJourneeVente.GetEntVteDateVte());
							// OK on the dialog raises EvValidation, and any other result raises
							// EvErreurDInsertion. Without a dialog, EvValidation is raised at
							// once.
							AddInfo.ApresParentReactive +=
								delegate(object sender, EventArgs e)
								{
									if (((GestionVteBis.Cartepaiement.AddInfoCarteNF525)sender).DialogResult == DialogResult.OK)
									{
										if (EvValidation != null)
										{
											EvValidation(this, new EventArgsSaisie(Detvte));
										}
									}
									else
									{
										if (EvErreurDInsertion != null)
										{
											EvErreurDInsertion(this, new EventArgsDetVte(Detvte));
										}
									}
								};
							AddInfo.ShowOwned(Form);
						}
						else
							if (EvValidation != null)
							{
								EvValidation(this, new EventArgsSaisie(Detvte));
							}
						break;
					case -1:
						break;//Carte non validé.
					default:
						break;
				}
				return Ret;
			}

			/// <summary>
			/// Contrôle le mots de passe et les conditions de validité de la carte avant d'insérer le détail avec ses infos.
			/// </summary>
			public void ControlDuMotDePasse(Form Form,
				QueVeuxTu.RetourCarteInterne CarteInterne, MetierJourneeVente MetierJourneeVente)
			{
				//test pour savoir si la numéro du magasin est présent in la liste numéro du magasins des cartes.
				string Magasin = MetierJourneeVente.GetEntVteNoMagasin().ToString();
				DateTime DateDuJours = MetierJourneeVente.GetEntVteDateVte();
				// Ok starts true and turns false only when the current store is in the card's
				// store list, so true here means rejection. An empty list always rejects the card.
				bool Ok = true;
				foreach (var item in CarteInterne.No_Magasins)
				{
					if (Magasin == item)
					{
						Ok = false;
						break;
					}
				}
				if (Ok == true)
				{
					MessageBox.Show(Form, LoadPack.StringFormat("La carte pré-payée n'est pas valable dans ce magasin", new object[0]),
						"Carte pré-payée ignorée".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
					// Date non valide ?
				else if (DateDuJours < CarteInterne.Date_Depart)
				{
					MessageBox.Show(Form, LoadPack.StringFormat("La carte pré-payée ne sera active qu'à partir du {0:d}", new object[] {
						CarteInterne.Date_Depart }),
						"Carte pré-payée ignorée".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else if (DateDuJours > CarteInterne.Date_Validite && CarteInterne.Date_Validite != DateTime.MinValue)
				{
					MessageBox.Show(Form, LoadPack.StringFormat("La carte pré-payée n'est plus active depuis le {0:d}", new object[] {
						CarteInterne.Date_Validite }),
						"Carte pré-payée ignorée".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else if (CarteInterne.Valeur <= 0)
				{
					MessageBox.Show(Form, "La carte pré-payée est vide".Translate(),
						"Carte pré-payée ignorée".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else if (CarteInterne.Verrou == true)
				{
					MessageBox.Show(Form, "La carte ne peut plus être utilisée".Translate(),
						"Carte pré-payée ignorée".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else if (CarteInterne.PW != "")
				{
					System.Windows.Forms.SendKeys.Flush();
					VForm MotDePasse = new GestionVteBis.Cartepaiement.EntrePass(CarteInterne.PW);
					MotDePasse.ApresParentReactive +=
						delegate(object sender, EventArgs e)
						{
							// Only OK raises EvValidationPassWord. Cancelling the dialog raises no
							// event at all.
							if (((VForm)sender).DialogResult == DialogResult.OK)
							{
								if (EvValidationPassWord != null)
									EvValidationPassWord(this, new EventArgsCarte(CarteInterne));
							}
						};
					MotDePasse.ShowOwned(Form);
				}
				else
				{
					if (EvValidationPassWord != null)
						EvValidationPassWord(this, new EventArgsCarte(CarteInterne));
				}
			}


			/// <summary>
			/// Evenement de validation de l'article, il permet de finaliser lajout
			/// </summary>
			public void OnEvValidation(MetierDebit.DetVte Detvte)
			{
				// Lets a caller raise EvValidation for a line without going through Identif.
				if (EvValidation != null)
					EvValidation(this, new EventArgsSaisie(Detvte));
			}

			#region Definition d'argument d'événement
			/// <summary>
			/// Arguments de l'événement EvErreurDInsertion
			/// </summary>
			public class EventArgsDetVte : EventArgs
			{
				/// <summary>
				/// Carries the item line that could not be inserted.
				/// </summary>
				public readonly MetierDebit.DetVte Detvte;

				/// <summary>
				/// Constructeur
				/// </summary>
				public EventArgsDetVte(MetierDebit.DetVte DetVte)
				{
					Detvte = DetVte;
				}
			}
			/// <summary>
			/// Arguments de l'événement EvValidation
			/// </summary>
			public class EventArgsSaisie : EventArgs
			{
				/// <summary>
				/// Carries the item line that was validated.
				/// </summary>
				public readonly MetierDebit.DetVte Detvte;

				/// <summary>
				/// Constructeur
				/// </summary>
				public EventArgsSaisie(MetierDebit.DetVte Detvte)
				{
					this.Detvte = Detvte;
				}
			}
			/// <summary>
			/// Arguments de l'événement EvValidationPassWord
			/// </summary>
			public class EventArgsCarte : EventArgs
			{
				/// <summary>
				/// Carries the internal card data returned by the search, once the password has
				/// passed.
				/// </summary>
				public QueVeuxTu.RetourCarteInterne CarteInterne;

				public EventArgsCarte(QueVeuxTu.RetourCarteInterne CarteInterne)
				{
					this.CarteInterne = CarteInterne;
				}
			}
			#endregion
		}
	}
}
