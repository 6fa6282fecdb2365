/*
 * Shows sales in three linked list views. A selection in browse1 rewrites the filters of browse2
 * and browse3 and regenerates both. After each of those lists is generated, a modreg query fills
 * up to six payment cells per row; reader_DatasTraitment groups the query rows by sale line into a
 * dictionary that it hands back through ContextReturnData. Button handlers act on the selected
 * line of whichever of browse2 or browse3 is visible: viewing it, printing its ticket, editing its
 * message, or modifying or cancelling it after a rights check and a message dialog. _ChampNo and
 * _VCtrlHotSpot carry state between handlers, and a timer refreshes the stock-error button.
 */
using AvControl;
using AvForm;
using DesignProgress;
using FicheStock;
using IOLicence;
using ImpressionDirect;
using Listes;
using LoadResources;
using logger;
using LienSGBDM;
using Parametre;
using ralrifen_Ventes;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using RepMetier.MsgLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using TemplateObjet;
using ParamsControl = TemplateObjet.ParamsControl;
using Ventes.GestionVente;
using VegaControl;

namespace Ventes
{
  public partial class ListeVentesNF525 : VForm
  {
    /// <summary>
    /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
    /// becomes O''Neil. Convert.ToString turns null into an empty string.
    /// </summary>
    private static string EchappeSQL(object valeur)
    {
      return Convert.ToString(valeur).Replace("'", "''");
    }

    /// <summary>
    /// vBDebit is enabled only when browse1 has items and a valid selection. Even then, all four
    /// action buttons are disabled when the current rights lack right 65. The filters of the two
    /// detail lists are rebuilt and both lists are regenerated on every call, whether the selection
    /// is valid or not.
    /// </summary>
    private void browse1_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (this.browse1.Items.Count == 0 || !this.browse1.SelectValide())
      {
        this.vBDebit.Enabled = false;
      }
      else
      {
        this.vBDebit.Enabled = true;
        if (!SGBDM.Replicateur.CurrentRights.ContainsAll(new CSTRights[1]
        {
          (CSTRights) 65
        }))
        {
          this.vBDebit.Enabled = false;
          this.vAnnuleModif.Enabled = false;
          this.vAnnuler.Enabled = false;
          this.vLibelle.Enabled = false;
        }
      }
      if (this.browse1.SelectValide())
      {
        // browse2 is filtered on the quoted sale header number. browse3 uses the chainesuivie
        // format string with the escaped reference substituted at {0}.
        this.browse2.SqlAddWhere = string.Format("l.no_entvte = '{0}'", (object) ListeVentesNF525.EchappeSQL(this.browse1.ChampDeReference));
        this.browse3.SqlAddWhere = string.Format(this.chainesuivie, (object) ListeVentesNF525.EchappeSQL(this.browse1.ChampDeReference));
      }
      else
      {
        // With no valid selection, browse2 is filtered on no_entvte '0' and browse3 gets the
        // condition false, which selects no rows.
        this.browse2.SqlAddWhere = string.Format("l.no_entvte = '{0}'", (object) 0);
        this.browse3.SqlAddWhere = "false";
      }
      this.browse2.GeneListe();
      this.browse3.GeneListe();
    }

    private void browse2_DoubleClick(object sender, EventArgs e)
    {
      this.vVoir.PerformClick();
    }

    /// <summary>
    /// Runs on the items browse2 has just produced and loads the payments of the sale held in
    /// _ChampNo. The WHERE clause keeps only rows with quarantaine 0. It drops rows whose flag has
    /// bit 4096 set, and rows whose flag masked with 133693440 equals 5767168 when the sale date is
    /// on or after the activation date and the RbRemise condition holds. Ordering by line and then
    /// by rg descending keeps each line's payments together, largest rg first.
    /// </summary>
    private void browse2_AppelTraitement(Traitment Source, ProgressStats Stats, ref BListViewItem IndexDeSelection, BListViewItemCollection Items)
    {
      SQLDirectReader sqlDirectReader = new SQLDirectReader((ISqlConnectionsPool) SGBDM.ListeConnexions, string.Format("SELECT mo.rg, r.type_reg, mo.no_ligvte FROM modreg AS mo LEFT JOIN reglement AS r ON(mo.no_reglement = r.no_reglement) LEFT JOIN ligvte AS l ON(mo.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) WHERE l.no_entvte = '{0}' AND (r.flag & {1} != {1} AND NOT(r.flag & {2} = {3} AND e.date_vte >= '{4}' AND {5})) AND mo.quarantaine = 0 ORDER BY mo.no_ligvte, mo.rg DESC ", (object) ListeVentesNF525.EchappeSQL(this._ChampNo), (object) 4096, (object) 133693440, (object) 5767168, (object) StringSQL.FormatSQLDate(CurrentUser.Params.Comportement.DateDActivation), (object) CurrentUser.Params.Comportement.RbRemise));
      sqlDirectReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(this.reader_DatasTraitment);
      ((ProgressTraitment) sqlDirectReader).Execute((ProgressTraitment) Source, new object[0]);
      // Dictionary built by reader_DatasTraitment, keyed by no_ligvte as text; lines without
      // payments have no entry.
      Dictionary<string, ListeVentesNF525._Ligne> returnData = (Dictionary<string, ListeVentesNF525._Ligne>) ((ProgressTraitment) sqlDirectReader).ContextReturnData;
      foreach (BListViewItem listViewItem in (ArrayList) Items)
      {
        // The line key is read from the data slot just past the last column, at index
        // Columns.Count.
        string key = Convert.ToString(listViewItem.data[((CollectionBase) this.browse2.Columns).Count].donnee);
        if (returnData.ContainsKey(key))
        {
          // At most six payments are written, in query order, into the cells listed in _IndexReg.
          // Each cell becomes [type, rg, third element of the cell's existing Donnees], the shape
          // TransformReg reads. A line with eight payments shows only its first six.
          for (int index = 0; index < returnData[key].Regs.Count && index < 6; ++index)
            listViewItem.data[this._IndexReg[index]].donnee = (object) new object[3]{ (object) returnData[key].Regs[index].Type, (object) returnData[key].Regs[index].Rg, ((object[]) listViewItem.data[this._IndexReg[index]].Donnees)[2] };
        }
      }
    }

    /// <summary>
    /// Same filling as for browse2, but the filter comes from chainesuivie. The browse1 reference
    /// is used directly, falling back to "0" when it is null or empty, and the payment cells sit
    /// two positions after those given by _IndexReg.
    /// </summary>
    private void browse3_AppelTraitement(Traitment Source, ProgressStats Stats, ref BListViewItem IndexDeSelection, BListViewItemCollection Items)
    {
      string str = "0";
      if (this.browse1.ChampDeReference != null && this.browse1.ChampDeReference.ToString() != "")
        str = this.browse1.ChampDeReference.ToString();
      SQLDirectReader sqlDirectReader = new SQLDirectReader((ISqlConnectionsPool) SGBDM.ListeConnexions, string.Format("SELECT mo.rg, r.type_reg, mo.no_ligvte FROM modreg AS mo LEFT JOIN reglement AS r ON(mo.no_reglement = r.no_reglement) LEFT JOIN ligvte AS l ON(mo.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) WHERE {0} AND (r.flag & {1} != {1} AND NOT(r.flag & {2} = {3} AND e.date_vte >= '{4}' AND {5})) AND mo.quarantaine = 0 ORDER BY mo.no_ligvte, mo.rg DESC ", (object) string.Format(this.chainesuivie, (object) ListeVentesNF525.EchappeSQL(str)), (object) 4096, (object) 133693440, (object) 5767168, (object) StringSQL.FormatSQLDate(CurrentUser.Params.Comportement.DateDActivation), (object) CurrentUser.Params.Comportement.RbRemise));
      sqlDirectReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(this.reader_DatasTraitment);
      ((ProgressTraitment) sqlDirectReader).Execute((ProgressTraitment) Source, new object[0]);
      Dictionary<string, ListeVentesNF525._Ligne> returnData = (Dictionary<string, ListeVentesNF525._Ligne>) ((ProgressTraitment) sqlDirectReader).ContextReturnData;
      foreach (BListViewItem listViewItem in (ArrayList) Items)
      {
        // Only items whose first payment cell already holds a value are filled; items with null
        // there are left as they are.
        if (listViewItem.data[this._IndexReg[0] + 2].donnee != null)
        {
          string key = Convert.ToString(listViewItem.data[((CollectionBase) this.browse3.Columns).Count].donnee);
          if (returnData.ContainsKey(key))
          {
            for (int index = 0; index < returnData[key].Regs.Count && index < 6; ++index)
              listViewItem.data[this._IndexReg[index] + 2].donnee = (object) new object[3]{ (object) returnData[key].Regs[index].Type, (object) returnData[key].Regs[index].Rg, ((object[]) listViewItem.data[this._IndexReg[index] + 2].Donnees)[2] };
          }
        }
      }
    }

    /// <summary>
    /// Reads each row as rg (decimal, column 0), type (string, column 1) and line number (string,
    /// column 2). CancelCheck is called on every row so the progress operation can stop between
    /// rows. The dictionary is stored in ContextReturnData even when no row is read, so callers'
    /// ContainsKey lookups simply miss.
    /// </summary>
    private void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
    {
      Dictionary<string, ListeVentesNF525._Ligne> dictionary = new Dictionary<string, ListeVentesNF525._Ligne>();
      while (SqlDataResult.DataReader.Read())
      {
        ((ProgressTraitment) Reader).CancelCheck();
        ListeVentesNF525._Reg reg = new ListeVentesNF525._Reg();
        reg.Rg = SqlDataResult.DataReader.GetDecimal(0);
        reg.Type = SqlDataResult.DataReader.GetString(1);
        string key = SqlDataResult.DataReader.GetString(2);
        // The first row of a line creates its entry and later rows are appended in query order,
        // e.g. rows (L1, 10), (L1, 5), (L2, 7) give L1 → [10, 5] and L2 → [7].
        if (!dictionary.ContainsKey(key))
        {
          ListeVentesNF525._Ligne ligne = new ListeVentesNF525._Ligne();
          ligne.No_LigVte = key;
          dictionary.Add(key, ligne);
        }
        dictionary[key].Regs.Add(reg);
      }
      ((ProgressTraitment) Reader).ContextReturnData = (object) dictionary;
    }

    /// <summary>
    /// An empty type gives an empty cell. Otherwise the result is the upper-cased type, " : ", and
    /// the amount from Reader[1] formatted by PPrix together with Reader[2], e.g. type "cb" gives
    /// "CB : " followed by the formatted amount.
    /// </summary>
    private string TransformReg(ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader)
    {
      if ((string) Reader[0] != "")
        return string.Format("{0} : {1}", (object) ((string) Reader[0]).ToUpper(), (object) ProcedureFormatage.PPrix(UserParams, IDonneeTransform, Reader[1], Reader[2]));
      return "";
    }

    /// <summary>
    /// Stores the sale reference that browse2_AppelTraitement puts in its query, falling back to
    /// "0" without a valid browse1 selection.
    /// </summary>
    private void browse2_EventAvantGesliste(object sender, EventArgs e)
    {
      if (this.browse1.SelectValide())
        this._ChampNo = (string) this.browse1.ChampDeReference;
      else
        this._ChampNo = "0";
    }

    /// <summary>
    /// When Cloture is set, shows the closed-day warning and returns false. Otherwise it returns
    /// true after a stop message only when FinDeJournee is set, and returns false silently when
    /// neither is set.
    /// </summary>
    public static bool VerificationCloture(bool Cloture, bool FinDeJournee, Form Form)
    {
      if (Cloture)
      {
        MessageBox.Show((IWin32Window) Form, LoadPack.Translate("La journée est clôturée. il n'est plus possible de la modifier"), LoadPack.Translate("Stop"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
      else
      {
        if (!FinDeJournee)
          return false;
        MessageBox.Show((IWin32Window) Form, LoadPack.Translate("La journée est terminée. il n'est plus possible de la modifier"), LoadPack.Translate("Stop"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Gives browse1 as the browse context of the creation event.
    /// </summary>
    private void browse1_EventCreation(object sender, BrowseEventDataArgs e)
    {
      e.BrowseContext = this.browse1;
    }

    /// <summary>
    /// Prints from whichever detail list is visible, and only with valid selections in it and in
    /// browse1. The first delegate loads the line's debit and the second reads it. When the ticket
    /// port is virtual and the debit is IsPostEMail, the user is asked about a physical print. The
    /// print itself runs in a second action owned by the form's Owner.
    /// </summary>
    private void vImprimer_Click(object sender, EventArgs e)
    {
      if (this.browse2.Visible)
      {
        if (this.browse2.SelectValide() && this.browse1.SelectValide())
        {
          long no_ligvte = Convert.ToInt64(this.browse2.ChampDeReference);
          MetierDebit debit = (MetierDebit) null;
          SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
          {
            ContexteMetier contexteMetier = (ContexteMetier) c;
            debit = MetierDebit.LoadLigVte(contexteMetier, no_ligvte, true, true);
          }), (Action<Traitment>) (t =>
          {
            bool force = false;
            // force stays false unless the user answers Yes, and it is passed straight to
            // PrintTicket.
            if (ParamIDirect.OptionIDirect.PortTicket.IsVirtuel && debit.IsPostEMail && MessageBox.Show((IWin32Window) this.FindForm(), LoadPack.Translate("Voulez-vous imprimer physiquement le ticket?"), LoadPack.Translate("Demande de ré-impression !"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
              force = true;
            SGBDM.Action(((Form) this).Owner, (Action<ContexteFrontEnd>) (c2 => ParamIDirect.OptionIDirect.PortTicket.PrintTicket((ContexteMetier) c2, debit, false, force)), (Action<Traitment>) null, (Func<Traitment, Exception, bool>) null);
          }), (Func<Traitment, Exception, bool>) null);
        }
      }
      else if (this.browse3.Visible && this.browse3.SelectValide() && this.browse1.SelectValide())
      {
        long no_ligvte = Convert.ToInt64(this.browse3.ChampDeReference);
        MetierDebit debit = (MetierDebit) null;
        SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
        {
          ContexteMetier contexteMetier = (ContexteMetier) c;
          debit = MetierDebit.LoadLigVte(contexteMetier, no_ligvte, true, true);
        }), (Action<Traitment>) (t =>
        {
          bool force = false;
          if (ParamIDirect.OptionIDirect.PortTicket.IsVirtuel && debit.IsPostEMail && MessageBox.Show((IWin32Window) this.FindForm(), LoadPack.Translate("Voulez-vous imprimer physiquement le ticket?"), LoadPack.Translate("Demande de ré-impression !"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
            force = true;
          SGBDM.Action(((Form) this).Owner, (Action<ContexteFrontEnd>) (c2 => ParamIDirect.OptionIDirect.PortTicket.PrintTicket((ContexteMetier) c2, debit, false, force)), (Action<Traitment>) null, (Func<Traitment, Exception, bool>) null);
        }), (Func<Traitment, Exception, bool>) null);
      }
    }

    /// <summary>
    /// Works on the browse2 selection only. After loading the sale day of the line, Autorisation
    /// checks rights 178 and 180 with the sale's message log. If allowed, an ActionMessageTicket
    /// dialog opens, and only an OK result runs PluginRun in mode true with the entered text. The
    /// error handler catches one specific UEG_Exception (code 0x0010000A3 with "MetierJourneeVente
    /// : 7" in its title) by placing a hotspot on browse1 and returning true. Any other error
    /// returns false.
    /// </summary>
    private void vAnnuleModif_Click(object sender, EventArgs e)
    {
      if (!this.browse2.SelectValide() || !this.browse1.SelectValide())
        return;
      OVentesNF525 journee = new OVentesNF525();
      long no_ligvte = Convert.ToInt64(this.browse2.ChampDeReference);
      MetierJourneeVente journeeVente = (MetierJourneeVente) null;
      SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
      {
        ContexteMetier contexteMetier = (ContexteMetier) c;
        journeeVente = MetierJourneeVente.LoadLigVte(contexteMetier, no_ligvte, false, false);
      }), (Action<Traitment>) (t => VBVerrouNext.Autorisation((ContexteMetier) new ContexteFrontEnd((ProgressTraitment) new Traitment()), (CSTRights) 178, (CSTRights) 180, this.FindForm(), (UMsgLogCSTRights) journeeVente.GetUMsgLogEntVte(), (TemplateDelegate) (() =>
      {
        ActionMessageTicket message = new ActionMessageTicket(Convert.ToInt64(this.browse2.ChampDeReference));
        message.ApresParentReactive += (EventHandler) ((sender2, e2) =>
        {
          // Any result other than OK returns without running the plugin.
          if (((Form) message).DialogResult != DialogResult.OK)
            return;
          journee.PluginRun(this.FindForm(), journeeVente, this.browse1, new long?(no_ligvte), true, message.Libelle);
        });
        message.ShowOwned(this.FindForm());
      }), (TemplateDelegate) null)), (Func<Traitment, Exception, bool>) ((t, ee) =>
      {
        UEG_Exception ueGException = ee as UEG_Exception;
        if (ueGException == null || !(ueGException.UError.HexaNoErr == "0x0010000A3") || !ueGException.UError.Titre.Contains("MetierJourneeVente : 7"))
          return false;
        this._VCtrlHotSpot = new VCtrlHotSpot((Control) this.browse1, 150995081);
        return true;
      }));
    }

    /// <summary>
    /// Any pending error hotspot is closed first. The line selected in the visible detail list is
    /// then opened through PluginRun in mode false with empty text.
    /// </summary>
    private void vVoir_Click(object sender, EventArgs e)
    {
      if (this._VCtrlHotSpot != null)
      {
        this._VCtrlHotSpot.Close();
        this._VCtrlHotSpot = (VCtrlHotSpot) null;
      }
      if (this.browse2.Visible)
      {
        if (this.browse2.SelectValide() && this.browse1.SelectValide())
        {
          OVentesNF525 journee = new OVentesNF525();
          long no_ligvte = Convert.ToInt64(this.browse2.ChampDeReference);
          MetierJourneeVente journeeVente = (MetierJourneeVente) null;
          SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
          {
            ContexteMetier contexteMetier = (ContexteMetier) c;
            journeeVente = MetierJourneeVente.LoadLigVte(contexteMetier, no_ligvte, false, false);
          }), (Action<Traitment>) (t => journee.PluginRun(this.FindForm(), journeeVente, this.browse1, new long?(no_ligvte), false, "")), (Func<Traitment, Exception, bool>) null);
        }
      }
      else
      {
        // When browse2 is hidden, nothing happens unless browse3 is visible and both browse3 and
        // browse1 have valid selections.
        if (!this.browse3.Visible || !this.browse3.SelectValide() || !this.browse1.SelectValide())
          return;
        OVentesNF525 journee = new OVentesNF525();
        long no_ligvte = Convert.ToInt64(this.browse3.ChampDeReference);
        MetierJourneeVente journeeVente = (MetierJourneeVente) null;
        SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
        {
          ContexteMetier contexteMetier = (ContexteMetier) c;
          journeeVente = MetierJourneeVente.LoadLigVte(contexteMetier, no_ligvte, false, false);
        }), (Action<Traitment>) (t => journee.PluginRun(this.FindForm(), journeeVente, this.browse1, new long?(no_ligvte), false, "")), (Func<Traitment, Exception, bool>) null);
      }
    }

    /// <summary>
    /// Cancels the browse2 line after rights 362 and 363 pass the Autorisation check and the
    /// message dialog closes with OK. AnnuleLigVte receives the entered text. On success browse1
    /// and browse2 are regenerated. The same UEG_Exception case as in vAnnuleModif_Click puts a
    /// hotspot on browse1 instead of the error.
    /// </summary>
    private void vAnnuler_Click(object sender, EventArgs e)
    {
      if (this._VCtrlHotSpot != null)
      {
        this._VCtrlHotSpot.Close();
        this._VCtrlHotSpot = (VCtrlHotSpot) null;
      }
      if (!this.browse2.SelectValide() || !this.browse1.SelectValide())
        return;
      long no_ligvte = Convert.ToInt64(this.browse2.ChampDeReference);
      MetierJourneeVente journeeVente = (MetierJourneeVente) null;
      SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
      {
        ContexteMetier contexteMetier = (ContexteMetier) c;
        journeeVente = MetierJourneeVente.LoadLigVte(contexteMetier, no_ligvte, false, false);
      }), (Action<Traitment>) (t => VBVerrouNext.Autorisation((ContexteMetier) new ContexteFrontEnd((ProgressTraitment) new Traitment()), (CSTRights) 362, (CSTRights) 363, this.FindForm(), (UMsgLogCSTRights) journeeVente.GetUMsgLogEntVte(), (TemplateDelegate) (() =>
      {
        ActionMessageTicket message = new ActionMessageTicket(Convert.ToInt64(this.browse2.ChampDeReference));
        message.ApresParentReactive += (EventHandler) ((sender2, e2) =>
        {
          if (((Form) message).DialogResult != DialogResult.OK)
            return;
          SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
          {
            ContexteMetier contexteMetier = (ContexteMetier) c;
            MetierJourneeVente.AnnuleLigVte(contexteMetier, no_ligvte, false, false, message.Libelle);
          }), (Action<Traitment>) (tt =>
          {
            this.browse1.GeneListe();
            this.browse2.GeneListe();
          }), (Func<Traitment, Exception, bool>) ((tt, ee) =>
          {
            UEG_Exception ueGException = ee as UEG_Exception;
            if (ueGException == null || !(ueGException.UError.HexaNoErr == "0x0010000A3") || !ueGException.UError.Titre.Contains("MetierJourneeVente : 7"))
              return false;
            this._VCtrlHotSpot = new VCtrlHotSpot((Control) this.browse1, 150995081);
            return true;
          }));
        });
        message.ShowOwned(this.FindForm());
      }), (TemplateDelegate) null)), (Func<Traitment, Exception, bool>) null);
    }

    /// <summary>
    /// Blank input is ignored. FormatTicketNF525Document turns the typed code into a line number,
    /// or null. Both null and a loaded object still in creation state put the same hotspot on the
    /// text box; otherwise the line is opened with PluginRun in mode false.
    /// </summary>
    private void vTextCodeTicket_Validated(object sender, EventArgs e)
    {
      if (!(this.vTextCodeTicket.Text.Trim() != ""))
        return;
      long? no_ligvte = Signature.FormatTicketNF525Document(this.vTextCodeTicket.Text);
      if (no_ligvte.HasValue)
      {
        OVentesNF525 journee = new OVentesNF525();
        MetierJourneeVente journeeVente = (MetierJourneeVente) null;
        SGBDM.Action(this.FindForm(), (Action<ContexteFrontEnd>) (c =>
        {
          ContexteMetier contexteMetier = (ContexteMetier) c;
          journeeVente = MetierJourneeVente.LoadLigVte(contexteMetier, no_ligvte.Value, false, false);
        }), (Action<Traitment>) (t =>
        {
          if (((CMetier) journeeVente).IsCreation())
            new VCtrlHotSpot((Control) this.vTextCodeTicket, 150995086);
          else
            journee.PluginRun(this.FindForm(), journeeVente, this.browse1, new long?(no_ligvte.Value), false, "");
        }), (Func<Traitment, Exception, bool>) null);
      }
      else
        new VCtrlHotSpot((Control) this.vTextCodeTicket, 150995086);
    }

    /// <summary>
    /// Opens ModificationMessageTicket for the line selected in the visible detail list. When the
    /// dialog returns, both detail lists are regenerated whatever its result.
    /// </summary>
    private void vLibelle_Click(object sender, EventArgs e)
    {
      if (this.browse2.Visible)
      {
        if (!this.browse2.SelectValide() || !this.browse1.SelectValide())
          return;
        ModificationMessageTicket message = new ModificationMessageTicket(Convert.ToInt64(this.browse2.ChampDeReference));
        message.ApresParentReactive += (EventHandler) ((sender2, e2) =>
        {
          this.browse3.GeneListe();
          this.browse2.GeneListe();
        });
        message.ShowOwned(this.FindForm());
      }
      else
      {
        if (!this.browse3.Visible || !this.browse3.SelectValide() || !this.browse1.SelectValide())
          return;
        ModificationMessageTicket message = new ModificationMessageTicket(Convert.ToInt64(this.browse3.ChampDeReference));
        message.ApresParentReactive += (EventHandler) ((sender2, e2) =>
        {
          this.browse3.GeneListe();
          this.browse2.GeneListe();
        });
        message.ShowOwned(this.FindForm());
      }
    }

    /// <summary>
    /// Without right 65 all four action buttons are disabled. With no selected row, or with a row
    /// whose first cell shows the _IndexDAnnuler or _IndexDCompensation appearance, the three line
    /// actions are disabled and vBDebit keeps its state. Otherwise modify and cancel are enabled,
    /// and vLibelle also needs GestionDesVentesInSchedulerNF525.
    /// </summary>
    private void browse2_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (!SGBDM.Replicateur.CurrentRights.ContainsAll(new CSTRights[1]
      {
        (CSTRights) 65
      }))
      {
        this.vBDebit.Enabled = false;
        this.vAnnuleModif.Enabled = false;
        this.vAnnuler.Enabled = false;
        this.vLibelle.Enabled = false;
      }
      else if (this.browse2.SelectedItem == null || this.browse2.SelectedItem.data[0].Apparence == this._IndexDAnnuler || this.browse2.SelectedItem.data[0].Apparence == this._IndexDCompensation)
      {
        this.vAnnuleModif.Enabled = false;
        this.vAnnuler.Enabled = false;
        this.vLibelle.Enabled = false;
      }
      else
      {
        this.vAnnuleModif.Enabled = true;
        this.vAnnuler.Enabled = true;
        this.vLibelle.Enabled = SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.GestionDesVentesInSchedulerNF525);
      }
    }

    /// <summary>
    /// The negative-stock count runs only while the form is visible and enabled. Exceptions from it
    /// are ignored, so a failing count does not stop the timer.
    /// </summary>
    private void timer1_Tick(object sender, EventArgs e)
    {
      try
      {
        if (this.Visible && this.Enabled)
          INegatifPlugin.CountNegatif(this.FindForm(), this.vButtonErreurStock);
      }
      catch
      {
      }
      // The interval is set to 300000 ms after each tick, so whatever the first delay was, later
      // ticks come every five minutes.
      this.timer1.Interval = 300000;
    }

    /// <summary>
    /// Opens the negative-stock form and recounts on vButtonErreurStock when that form hands
    /// control back.
    /// </summary>
    private void vButtonErreurStock_Click(object sender, EventArgs e)
    {
      VForm vForm = (VForm) new FicheNegatif();
      vForm.ApresParentReactive += (EventHandler) ((sender2, e2) => INegatifPlugin.CountNegatif(this.FindForm(), this.vButtonErreurStock));
      vForm.ShowOwned(this.FindForm());
    }

    /// <summary>
    /// Disposes the designer components container only when disposing is true, then lets the base
    /// form finish.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }
  }
}
