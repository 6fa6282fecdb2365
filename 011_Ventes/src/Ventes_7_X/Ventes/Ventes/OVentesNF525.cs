/*
 * Builds the NF525 sale window and wires every event that drives a sale. _Run first creates the
 * prepaid-card handler, then, inside the completion callback of SGBDM.Action, creates
 * StandardVentesNF525, hooks the search, debit-number, cashier, note, detail-line and payment-line
 * controls, and shows the window owned by the caller. The first debit is opened from the Shown
 * event. An edit to a detail line goes through ListDetvte_ValideEdit to a DetVte setter, then
 * AfficheDetail redraws the row and calls _ReCalculTotalDetvte, which calls CalculTotalDetail. The
 * handlers share _MetierDebit, _FenetreVente, _EditBoxQte, _PhaseDeVente and _ModifDetail, and the
 * card events return early while _MetierDebit is null.
 */
using System;
using System.Windows.Forms;
using ImpressionDirect.Afficheur;
using LienSGBDM;
using Listes;
using logger;
using piu_ChangePrices;
using torbeZo;
using norteRo;
using RepCommon;
using TemplateObjet.API;
using VegaControl;
using ralrifen_Ventes;

namespace Ventes
{
  public partial class OVentesNF525 : AvSaisie.Lieur.IOVentesNF525
  {
    #region run
    /// <summary>
    /// Liste, No_LigVte, Clone and Libelle are not used directly here. They are captured for the
    /// Shown handler, which passes them to InitNewDebit, and Liste is also regenerated when the
    /// parent window is reactivated.
    /// </summary>
    void _Run(Form Form, ListeAvecBouton Liste = null, long? No_LigVte = null, bool Clone = false, string Libelle = "")
    {
      // The card handler is created before the window exists. Its event handlers read _MetierDebit
      // and _FenetreVente only when they fire, so they must not fire before the window has been
      // built.
      _CartePrePayee = new CartePrePayeeFE(_MetierJourneeVente);
      _CartePrePayee.EvErreurDInsertion += (sender, e) =>
      {
        if (_MetierDebit == null) return;
        // When a card line fails to insert, it is removed. If the selection then points one past
        // the new last item, it steps back one. The reference is reselected only while an index is
        // still selected, and the keystroke Alt+A is sent at the end.
        e.Detvte.Remove();
        if (_FenetreVente.ListDetvte.Selected == _FenetreVente.ListDetvte.Items.Count)
          _FenetreVente.ListDetvte.Selected -= 1;
        if (_FenetreVente.ListDetvte.Selected >= 0)
          _FenetreVente.ListDetvte.SelectReference = _FenetreVente.ListDetvte.ChampDeReference;
        _FenetreVente.ListDetvte.ActiveFocus = false;
        AfficheDebit();
        SendKeys.Send("%a");
      };
      _CartePrePayee.EvValidation += (sender, e) =>
      {
        if (_MetierDebit == null) return;
        if (e.Detvte != null && e.Detvte.IsDonneeCarteInterne)
        {
          // When the card carries a member number and _MetierDebit.IsCarte() is false,
          // ChangeClient is called with that member. Otherwise the debit is only redisplayed.
          if (e.Detvte.DonneeCartePrePayer.MetierCPCarte.GetCPCarteNoMembre().HasValue && !_MetierDebit.IsCarte())
          {
            ChangeClient(e.Detvte.DonneeCartePrePayer.MetierCPCarte.GetCPCarteNoMembre());
          }
          else
          {
            AfficheDebit();
          }
        }
      };
      _CartePrePayee.EvValidationPassWord += (sender, e) =>
      {
        if (_MetierDebit == null) return;
        // A card already used as payment on this debit only raises MessageCPDoublons, and no
        // payment line is added.
        if (_MetierDebit.IsCPCarteExiste(e.CarteInterne.No_CP_Carte.Value))
        {
          MessageCPDoublons();
        }
        else
        {
          // modreg is declared outside both callbacks so that the completion callback can select
          // the payment line that the first callback returned.
          MetierDebit.ModReg modreg = null;
          SGBDM.Action(_FenetreVente.GetForm(), c =>
          {
            modreg = _MetierDebit.AddRegCPCarte(c, e.CarteInterne);
            if (e.CarteInterne.No_Membre.HasValue && !_MetierDebit.IsCarte())
            {
              ChangeClient(e.CarteInterne.No_Membre);
            }
          }, t =>
          {
            _FenetreVente.ControlRecherche.Focus();
            _FenetreVente.ListReglement.SelectReference = modreg;
            _FenetreVente.ListReglement.ActiveFocus = false;
            AfficheDebit();
          });
        }
      };

      // The first callback is empty. All window construction happens in the second callback.
      SGBDM.Action(Form,
        c =>
        {
        },
        p =>
        {
          var fenetre = new StandardVentesNF525();
          _FenetreVente = fenetre;


          _FenetreVente.SetOVentes(this);

          _FenetreVente.Titre = _MetierJourneeVente.GetTitre();

          // Registers the callback used to add a detail line to a debit. A null debit is ignored.
          // Otherwise the line is added inside a database action, and the debit and the customer
          // display total are then refreshed.
          _MetierJourneeVente.AddFiledeAddDetVte((o, data) =>
          {
            if (o == null) return;
            MetierDebit md = (MetierDebit)o;
            SGBDM.Action(_FenetreVente.GetForm(),
            c =>
            {
              md.AddDetail(c, data.Code, data.TAction, data.Qte, data.Pv);
            }, t =>
            {
              AfficheDebit();
              _AddAfficheurTotal();
            });
          });

          _FenetreVente.ControlRecherche.PressTabKey += new EventHandler<VTextBox.EventArgTab>(ControlRecherche_PressTabKey);

          // Each time the search box gets focus, the total text is refreshed, _ControleFT(false)
          // is called and _VerrouFT is cleared.
          _FenetreVente.ControlRecherche.Enter += delegate (object sender, EventArgs e)
                    {
                      _FenetreVente.TotalDebit = StringTotal();
                      _ControleFT(false);
                      _VerrouFT = false;
                    };
          _FenetreVente.ControlNDebit.PressTabKey += new EventHandler<VTextBox.EventArgTab>(ControlNDebit_PressTabKey);
          // F3 in the debit-number box opens the same debit search as the list button.
          _FenetreVente.ControlNDebit.KeyDown += delegate (object sender, KeyEventArgs e)
                    {
                      if (e.KeyCode == Keys.F3)
                      {
                        RechercherDebit();
                      }
                    };

          _FenetreVente.RechercheParListeDebit.Click += delegate (object sender, EventArgs e)
          {
            RechercherDebit();
          };

          // Once a new debit has been validated, the debit number can no longer be changed or
          // searched.
          _FenetreVente.ControlNDebit.Validated += delegate (object sender, EventArgs e)
          {
            if (_ControlNouveauDebit)
            {
              _FenetreVente.ControlNDebit.Enabled = false;
              _FenetreVente.RechercheParListeDebit.Enabled = false;
            }
          };
          _FenetreVente.ControlCaissier.Validated += delegate (object sender, EventArgs e)
          {
            // A non-empty cashier value is kept as the seller and starts the sale through
            // Convert.ToInt64. An empty value re-enables the field and keeps focus on it.
            if (_FenetreVente.ValeurCaissier != "")
            {
              _No_Vendeur = _FenetreVente.ValeurCaissier;
              _VendeurName = _FenetreVente.ControlCaissier.Text;
              DebutDeLaVente(Convert.ToInt64(_FenetreVente.ValeurCaissier));
            }
            else
            {
              _FenetreVente.ControlCaissier.Enabled = true;
              _FenetreVente.ControlCaissier.Focus();
            }
          };

          _FenetreVente.ControlCaissier.EvFinRecherche += delegate (object sender, EventArgs e)
          {
            // The cashier text is selected only when AutoVendeur is on and a search was pending.
            // The pending flag is cleared after every search either way.
            if (ParamVente.OptionVente.AutoVendeur && _PullsRecherche)
              _FenetreVente.ControlCaissier.SelectAll();
            _PullsRecherche = false;
          };
          _FenetreVente.ListDetvte.ApresGenerationList += (sender, e) =>
          {
            // TotalQte is reset whenever the detail list regenerates, and CalculTotalDetail
            // accumulates it again.
            TotalQte = 0;
          };
          _FenetreVente.ListDetvte.ApresConstructionListe += ListDetvte_ApresConstructionListe;
          _FenetreVente.ListDetvte.SelectEdit += new Listes.BListView.PEdit(ListDetvte_SelectEdit);
          _FenetreVente.ListDetvte.CanEditLine += new Listes.BListView.PEdit(ListDetvte_CanEditLine);
          _FenetreVente.ListDetvte.ValideEdit += new Listes.BListView.PEdit(ListDetvte_ValideEdit);
          _FenetreVente.ListDetvte.LostFocus += new EventHandler(ListDetvte_LostFocus);
          _FenetreVente.ListDetvte.EvColonneEdit += new BListView.PEdit(ListDetvte_EvColonneEdit);
          _FenetreVente.ListDetvte.SelectedIndexChanged += delegate (object sender, EventArgs e)
          {
            // Keeps the quantity editor's metric system and size in step with the selected line.
            // LecturePhoto runs even when no valid line is selected.
            if (_FenetreVente.ListDetvte.SelectValide())
            {
              var detvte = _FenetreVente.ListDetvte.ChampDeReference as MetierDebit.DetVte;
              _EditBoxQte.SystemeMetrique = detvte.SystemeMetrique;
              _EditBoxQte.Taille = detvte.TailleEnVente;
              _EditBoxQte.TailleConvert = detvte.TailleEnVente;
            }
            LecturePhoto();
          };
          VMenuItem Separateur = new VMenuItem("-");
          _SuppListDetvte = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du détail vente CTRL + S)"));
          _SuppClient1 = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du client du débit (CTRL + C)"));
          _ModificationOptionCarte = new VMenuItem(LoadResources.LoadPack.Translate("Modification de la carte pré-payée (CTRL + P)"));
          _ModificationDefectueux = new VMenuItem(LoadResources.LoadPack.Translate("Motif de l'article défectueux (CTRL + D)"));
          // Detail deletion is called directly. The other menu items go through ActionKey with
          // their shortcut keys, so the menu and the keyboard share one path.
          _SuppListDetvte.Click += delegate {
            SuppressionDetVte();
          };
          _SuppClient1.Click += delegate (object sender, EventArgs e)
           {
             ActionKey(Keys.Control | Keys.C);
           };
          _ModificationOptionCarte.Click += delegate (object sender, EventArgs e)
          {
            ActionKey(Keys.Control | Keys.P);
          };
          _ModificationDefectueux.Click += delegate (object sender, EventArgs e)
          {
            ActionKey(Keys.Control | Keys.D);
          };
          _FenetreVente.ListDetvte.MBrowse.MenuItems.AddRange(new VMenuItem[] { Separateur, _SuppListDetvte, _SuppClient1, _ModificationOptionCarte, _ModificationDefectueux });
          _FenetreVente.ListDetvte.MBrowse.Popup += new EventHandler(MBrowse_PopupListDetvte);
          // The field is assigned inside Add so it refers to the editor instance held by the list.
          // Colonne.TypeSaisie indexes ControlSaisies, so the order of these additions decides
          // which editor each column uses.
          _FenetreVente.ListDetvte.ControlSaisies.Add(_EditBoxQte = new EditBoxQte());

          _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxP100());
          _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxReg());
          _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxVendeur());

          _FenetreVente.ListDetvte.ControlSaisies.Add(new AvTextBox.AvRControlComboBoxEnum(typeof(StatutVte)));
          _FenetreVente.ListDetvte.ControlSaisies.Add(new AvTextBox.AvRControlComboBoxEnum(typeof(CarteDefaut)));


          // Every editor reports LostFocus to ListDetvte_LostFocus, which acts only once focus has
          // left the whole list.
          for (int x = 0; x < _FenetreVente.ListDetvte.ControlSaisies.Count; x++)
            _FenetreVente.ListDetvte.ControlSaisies[x].LostFocus += new EventHandler(ListDetvte_LostFocus);

          _FenetreVente.ListDetvte.SmallImageList = _ImageList;
          _FenetreVente.ListDetvte.StyleCase.Add(_bErr);
          _FenetreVente.ListDetvte.StyleCase.Add(_bOk);

          _FenetreVente.ListReglement.SelectEdit += new Listes.BListView.PEdit(ListReglement_SelectEdit);
          _FenetreVente.ListReglement.ValideEdit += new Listes.BListView.PEdit(ListReglement_ValideEdit);
          _FenetreVente.ListReglement.CanEditLine += new Listes.BListView.PEdit(ListReglement_CanEditLine);
          _FenetreVente.ListReglement.ControleLigneParLigne += ListReglement_ControleLigneParLigne;

          _FenetreVente.ListReglement.ApresConstructionListe += ListReglement_ApresConstructionListe;

          // Editors for the payment list. They are indexed by TypeSaisie in the same way as the
          // detail-list editors.
          _FenetreVente.ListReglement.ControlSaisies.Add(new EditBoxReg());
          _FenetreVente.ListReglement.ControlSaisies.Add(new EditBoxDonneeReg());
          Separateur = new VMenuItem("-");
          _SuppListReglement = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du mode de règlement sélectionné (CTRL + N)"));
          _SuppClient2 = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du client du débit (CTRL + C)"));
          _SuppListReglement.Click += delegate (object sender, EventArgs e)
          {
            SuppressionReglement();
          };
          _SuppClient2.Click += delegate (object sender, EventArgs e)
          {
            ActionKey(Keys.Control | Keys.C);
          };
          _FenetreVente.ListReglement.MBrowse.MenuItems.AddRange(new VMenuItem[] { Separateur, _SuppListReglement, _SuppClient2 });
          _FenetreVente.ListReglement.MBrowse.Popup += delegate (object sender, EventArgs e)
          {
            // Payment deletion needs a valid selection during the Vente phase. Client removal also
            // requires a debit for which IsCarte() is true.
            if (_FenetreVente.ListReglement.SelectValide() && _PhaseDeVente == PhaseDeVente.Vente)
              _SuppListReglement.Enabled = true;
            else
              _SuppListReglement.Enabled = false;
            if (_MetierDebit == null || !_MetierDebit.IsCarte() || _PhaseDeVente != PhaseDeVente.Vente)
              _SuppClient2.Enabled = false;
            else
              _SuppClient2.Enabled = true;
          };

          _FenetreVente.GetForm().ControlFermeture += delegate (object sender, FormClosingEventArgs e)
          {
            // During any phase other than Initialisation, closing tries AnnulationDebit(true)
            // unless another handler has already cancelled the close. Success moves the phase to
            // EnAttente, and failure keeps the window open.
            if (_PhaseDeVente != PhaseDeVente.Initialisation)
            {
              if (!e.Cancel)
              {
                if (AnnulationDebit(true)) _PhaseDeVente = PhaseDeVente.EnAttente; else e.Cancel = true;
              }
            }
          };
          _FenetreVente.GetForm().FormClosed += delegate (object sender, FormClosedEventArgs arg)
          {
            try
            {
              // Cleanup after closing turns off the display's sale mode, closes a running touch
              // keyboard process, and unsubscribes from the ParamVente keyboard event. Any
              // exception is logged as a warning and does not propagate.
              GestionAfficheur.AfficheurEnCours.ModeVente = false;
              if (_ProcessClaviers != null && !_ProcessClaviers.HasExited)
                _ProcessClaviers.CloseMainWindow();
              ParamVente.ChangementDeClavier -= ParamVente_ChangementDeClavier;
            }
            catch (Exception e)
            {
              ULog.AppLog.Warning(new UEG_Exception(e));
            }
          };
          _FenetreVente.EventProcessCmdKey += delegate (object sender, EventArgProcessCmdKey eventArgs)
                    {

                      // ActionKey's return value tells the window whether the key was handled.
                      eventArgs.Traiter = ActionKey(eventArgs.Keys);

                    };

          _FenetreVente.ControlNote.DataChanged += new EventHandler(delegate (object sender, EventArgs e)
                    {
                      // Note edits are copied to the debit as they change, but only while a debit
                      // exists.
                      if (_MetierDebit != null)
                        _MetierDebit.SetLigVteLibelle(_FenetreVente.Note);
                    });
          _FenetreVente.ControlNote.PressTabKey += (sender, e) =>
            {
              _FenetreVente.ControlRecherche.Focus();
            };

          // The touch keyboard is opened at startup only when the option is set. Later keyboard
          // changes arrive through ParamVente_ChangementDeClavier.
          if (ParamVente.OptionVente.OpenClavier) OpenClavierTactile();
          ParamVente.ChangementDeClavier += ParamVente_ChangementDeClavier;
          // The keyboard setting is applied and the first debit is initialised only after the
          // window is visible.
          fenetre.Shown += delegate (object sender, EventArgs e)
          {
            ParamVente_ChangementDeClavier(fenetre, EventArgs.Empty);
            InitNewDebit(null, No_LigVte, Clone, Libelle, Liste);
          };

          fenetre.ApresParentReactive += delegate (object sender, EventArgs e)
           {
             // When the window is reactivated, the calling list is regenerated if one was given.
             // Otherwise the owner window is closed.
             if (Liste != null)
             {
               Liste.GeneListe();
             }
             else if (fenetre.Owner != null)
             {
               fenetre.Owner.Close();
             }
           };

          //Gestion de l'affichage de la fenêtre de vente comme étant la fentre actuelle 
          fenetre.ShowOwned(Form);
        });
    }

    /// <summary>
    /// When a detail edit is pending with promotions on and focus has left the list, the edit is
    /// cancelled. The list is then regenerated synchronously under a lock on the list, so the
    /// recalculated promotions are shown, and the pending flag is cleared.
    /// </summary>
    void ListDetvte_LostFocus(object sender, EventArgs e)
    {
      if (_ModifDetail && ParamVente.OptionVente.Promotion && !_FenetreVente.ListDetvte.ContainsFocus)
      {
        _FenetreVente.ListDetvte.AnnuleSaisie();
        lock (_FenetreVente.ListDetvte)
        {
          _FenetreVente.ListDetvte.GeneListeNonThread();
          _ModifDetail = false;
        }
      }
    }


    /// <summary>
    /// Decides whether a detail cell can be edited. The Defectueux column is always editable. Other
    /// columns are locked on lines with an automatic article discount, and nothing is editable
    /// without a valid selection. A null line leaves e.Valide unchanged.
    /// </summary>
    void ListDetvte_EvColonneEdit(object sender, EventArgsEdit e)
    {
      var browse = _FenetreVente.ListDetvte;
      if (browse.SelectValide())
      {
        MetierDebit.DetVte detvte = browse.GetChampDeReference(e.Ligne) as MetierDebit.DetVte;
        if (detvte != null)
        {
          //Par besoin métier, on autorise la modification du défectueux dans tous les cas
          if (browse.Columns[e.Colonne] == _FenetreVente.ListDetvte.Defectueux)
          {
            e.Valide = true;
            return;
          }
          if (detvte.RemiseAutoArticle != 0)
            e.Valide = false;
          else
            e.Valide = true;
        }
      }
      else
        e.Valide = false;

    }

    /// <summary>
    /// Does nothing without a debit. Otherwise it recomputes the detail totals, reloads the payment
    /// total, regenerates the payment list without taking focus, and refreshes the HTML
    /// information.
    /// </summary>
    void _ReCalculTotalDetvte()
    {
      if (_MetierDebit == null) return;
      CalculTotalDetail();
      TotalReg = _MetierDebit.GetTotalReg(null);
      _FenetreVente.ListReglement.ActiveFocus = false;
      _FenetreVente.ListReglement.GeneListeNonThread();
      InformationHtml();
    }

    /// <summary>
    /// Sums every line of the detail list into the footer row and into TotalDetVte and TotalQte. It
    /// reads the list rather than _MetierDebit, so it reflects only what the list currently holds.
    /// </summary>
    public void CalculTotalDetail()
    {
      TotalDetVte = 0;
      TotalQte = 0;
      decimal pvt = 0, pvht = 0, pvtt = 0, pvsm = 0;

      {
        foreach (var c in _FenetreVente.ListDetvte.Liste)
        {
          TotalDetVte += c.PVT;
          TotalQte += c.QT_Vte;

          pvt += c.PVT;
          pvht += c.PVHS;
          pvtt += c.PVTTTC_Reel;
          pvsm += c.PVSD;
        }
        _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVT.Index].Decimal = pvt;
        _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVTHS.Index].Decimal = pvht;
        _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVTT.Index].Decimal = pvtt;
        _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVTSM.Index].Decimal = pvsm;

        // The quantity footer cell holds both the numeric total and its text.
        _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.Qte.Index].donnee = new object[] { TotalQte, TotalQte.ToString() };

        _FenetreVente.TotalDebit = StringTotal();
        // The remaining discount ratio is 1 − pvt / pvht, so pvht 100 and pvt 80 give 0.2. A zero
        // pvht stores 0 and avoids dividing by zero.
        if (pvht != 0)
          _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.RemSolde.Index].donnee = 1 - (pvt / pvht);
        else
          _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.RemSolde.Index].donnee = 0m;
      }
    }

    /// <summary>
    /// Lines created from an internal card cannot be edited. For other lines, e.Valide is left as
    /// it was.
    /// </summary>
    void ListDetvte_CanEditLine(object sender, EventArgsEdit e)
    {
      var browse = _FenetreVente.ListDetvte;
      if (browse.SelectValide() && (browse.GetChampDeReference(e.Ligne) as MetierDebit.DetVte).IsDonneeCarteInterne)
      {
        e.Valide = false;
      }
    }

    /// <summary>
    /// Before an edit starts, the quantity editor is set up for the line. For the discount column
    /// with promotions on, a line with an automatic discount shows its article discount percentage
    /// instead of the cell value.
    /// </summary>
    void ListDetvte_SelectEdit(object sender, EventArgsEdit e)
    {
      var browse = _FenetreVente.ListDetvte;
      var col = browse.Columns[e.Colonne];
      if (browse.SelectValide())
      {
        var detvte = browse.GetChampDeReference(e.Ligne) as MetierDebit.DetVte;
        _EditBoxQte.SystemeMetrique = detvte.SystemeMetrique;
        _EditBoxQte.Taille = detvte.TailleEnVente;
        if (col == _FenetreVente.ListDetvte.RemSolde && ParamVente.OptionVente.Promotion && detvte.RemiseAutoArticle != 0)
        {
          e.ControlSaisie.Donnee = detvte.PourcentageDeRemiseArticle;
        }
      }
    }

    /// <summary>
    /// Applies a validated cell edit to the selected DetVte. The seller column is saved through a
    /// database action. The Qte, RemSolde, PVU, PVT, Statut and Defectueux columns go through the
    /// editor's validation, and other columns are ignored.
    /// </summary>
    void ListDetvte_ValideEdit(object sender, EventArgsEdit e)
    {
      BDetailVente Liste = null;
      BColumnHeader Colonne = null;
      Liste = _FenetreVente.ListDetvte;
      Colonne = Liste.Columns[e.Colonne];
      if (_FenetreVente.ListDetvte.SelectValide())
      {
        var detvte = Liste.GetChampDeReference(e.Ligne) as MetierDebit.DetVte;
        _EditBoxQte.SystemeMetrique = detvte.SystemeMetrique;
        _EditBoxQte.Taille = detvte.TailleEnVente;
        if (Colonne == _FenetreVente.ListDetvte.Vendeur)
        {
          // The seller editor's value is an object array, and its element at index 3 is read as
          // the seller number.
          var no_vendeur = Convert.ToInt64(((object[])Liste.ControlSaisies[Colonne.TypeSaisie].Donnee)[3]);
          SGBDM.Action(_FenetreVente.GetForm(), c =>
            {
              detvte.SetVendeur(c, no_vendeur);
            }
          );
        }
        else if (Colonne == _FenetreVente.ListDetvte.Qte || Colonne == _FenetreVente.ListDetvte.RemSolde || Colonne == _FenetreVente.ListDetvte.PVU || Colonne == _FenetreVente.ListDetvte.PVT || Colonne == _FenetreVente.ListDetvte.Statut || Colonne == _FenetreVente.ListDetvte.Defectueux)
        {
          if (Liste.ControlSaisies[Colonne.TypeSaisie].OnValidating())
          {
            object o = Liste.ControlSaisies[Colonne.TypeSaisie].Donnee;
            // Typing the Abandon value, either directly or as the second element of an array
            // value, resets the editor, deletes the line and rejects the edit.
            if (o.ToString().ToUpper() == Abandon || o is object[] && ((object[])o).Length > 1 && ((object[])o)[1].ToString().ToUpper() == Abandon)
            {
              (Liste.ControlSaisies[Colonne.TypeSaisie] as iDefaut).Defaut();

              SuppressionDetVte();
              e.Valide = false;
            }
            else
            {
              // Non-numeric values are accepted only for Statut, Defectueux and Qte, whose editors
              // return arrays.
              if (FormatString.IsNumeric(o.ToString()) || Colonne == _FenetreVente.ListDetvte.Statut || Colonne == _FenetreVente.ListDetvte.Defectueux || Colonne == _FenetreVente.ListDetvte.Qte)
              {
                var ValEvaluate = detvte.P100Solde;

                if (Colonne == _FenetreVente.ListDetvte.Qte)
                {
                  // The quantity is taken from the first array element. The method returns right
                  // after AfficheDetail, so the shared refresh below does not run a second time.
                  var qte = Convert.ToInt32(((object[])o)[0]);
                  detvte.QT_Vte = qte;
                  AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.Qte);
                  return;
                }
                else if (Colonne == _FenetreVente.ListDetvte.RemSolde)
                {
                  ValEvaluate = Convert.ToDecimal(o);
                  detvte.SetSolde(ValEvaluate, StatutVte.Permanent);
                }
                else if (Colonne == _FenetreVente.ListDetvte.PVU)
                {
                  // The unit price is taken as an absolute value. It can change only when the
                  // current price is zero or IsVteRFS is true. Otherwise the editor is reset to
                  // the current price and nothing changes.
                  decimal pv = Math.Abs(Convert.ToDecimal(o));
                  if (pv != detvte.PV)
                  {
                    if (detvte.PV == 0 || detvte.IsVteRFS)
                    {
                      detvte.PV = pv;
                      AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVU);
                    }
                    else
                    {
                      Liste.ControlSaisies[Colonne.TypeSaisie].Donnee = detvte.PV;
                      _FenetreVente.ListDetvte.Invalidate();
                    }

                  }
                }
                else if (Colonne == _FenetreVente.ListDetvte.PVT)
                {
                  decimal pv = Convert.ToDecimal(o);
                  // The line total is accepted when the price is zero, the sale is RFS, or its
                  // absolute value does not exceed |PV × quantity|. For example, with PV 10 and
                  // quantity 3, −25 is accepted, while 35 resets the editor to 30.
                  if (detvte.PV == 0 || detvte.IsVteRFS || Math.Abs(pv) <= Math.Abs(detvte.PV * detvte.QT_Vte))
                  {
                    detvte.PVT = pv;
                    AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVT);
                  }
                  else
                  {
                    Liste.ControlSaisies[Colonne.TypeSaisie].Donnee = detvte.PV * detvte.QT_Vte;
                    _FenetreVente.ListDetvte.Invalidate();
                  }
                }
                else if (Colonne == _FenetreVente.ListDetvte.Statut)
                {
                  detvte.Statut = (StatutVte)((object[])o)[0];
                }
                else if (Colonne == _FenetreVente.ListDetvte.Defectueux)
                {
                  // Only CarteDefaut.Oui marks the line as defective. If the line then needs a
                  // defect reason, the cell edit is cancelled and AppelDefectueux asks for it.
                  detvte.Defectueux = (CarteDefaut)((object[])o)[0] == CarteDefaut.Oui;
                  if (detvte.IsMessageDefectueux)
                  {
                    _FenetreVente.ListDetvte.AnnuleSaisie();
                    AppelDefectueux(detvte, _FenetreVente.GetForm());
                  }
                }
                // This shared refresh also runs after an accepted PVU or PVT change, so
                // AfficheDetail runs twice for those columns.
                AfficheDetail(Liste, e.Ligne, Colonne);

              }
            }
          }
          else
          {
            // An editor value that fails its own validation rejects the edit.
            e.Valide = false;
          }
        }
      }
    }

    /// <summary>
    /// Redraws one detail row after its DetVte changed, marks a detail edit as pending, and
    /// recomputes all totals.
    /// </summary>
    void AfficheDetail(BDetailVente liste, int Ligne, BColumnHeader colonne)
    {
      // The row is rebuilt from the line, and the recomputed cell value is copied back into the
      // editor so the editor and the row agree.
      liste.OnAppelLigneParLigne(liste.Liste, (MetierDebit.DetVte)liste.GetChampDeReference(Ligne), liste.Items[Ligne]);
      liste.ControlSaisies[colonne.TypeSaisie].Donnee = liste.Items[Ligne].data[colonne.Index].donnee;
      _ModifDetail = true;
      _ReCalculTotalDetvte();
      // Tabbing out of PVT or Defectueux on the last row ends detail editing. The list is
      // regenerated without taking focus, and focus returns to the search box for the next
      // article.
      if (Ligne == liste.Items.Count - 1 && liste.TabPress)
      {
        if (colonne == _FenetreVente.ListDetvte.PVT || colonne == _FenetreVente.ListDetvte.Defectueux)
        {
          _FocusGeneDetail = true;
          liste.AutoFocus = false;
          liste.ActiveFocus = false;
          liste.GeneListeNonThread();
          _FenetreVente.ControlRecherche.Focus();
        }
      }
      // On any row, tabbing out of PVT or Defectueux sends the line and the new total to the
      // customer display.
      if (liste.TabPress)
      {
        if (colonne == _FenetreVente.ListDetvte.PVT || colonne == _FenetreVente.ListDetvte.Defectueux)
        {
          _AddAfficheur((MetierDebit.DetVte)liste.GetChampDeReference(Ligne));
          _AddAfficheurTotal();
        }
      }
    }

    #endregion
  }
}
