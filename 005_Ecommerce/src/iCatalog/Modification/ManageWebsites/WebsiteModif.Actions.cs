/*
 * Holds the behaviour of the iPolarisStore site form. Payment and message controls write into
 * _PayConfig and _ParamMails as soon as they change. Collect copies the remaining fields into
 * _SiteExtendedConfig, and the current message into _ParamMails, just before InstructionAdd or
 * InstructionUpdate serialize the three objects to XML for si_site. A key drawn through CleSite
 * waits in _AuthID until the next save; with no new key, the update leaves auth_id out.
 * Resynchronization and conversion start from the saved record's reference, and the audit reads an
 * archive and shows its report in an ApercuMessage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using sydaZo.GestionCdes;
using sydaZo.Parametrage;
using sydaZo.Parametrage.PaymentsConfig;
using TemplateObjet;
using Enums = sydaZo.GestionCdes.Enums;

namespace iCatalog.ManageWebsites
{
    /// <summary>
    /// La fiche d'un site iPolarisStore (site_type = 1) : ce que ses contrôles modifient (les réglages des kits de paiement dans
    /// _PayConfig, les modèles de messages dans _ParamMails, les options FIAnet et Google Analytics dans _SiteExtendedConfig), ses
    /// actions (clé du site, resynchronisation, aperçu et restauration des messages, conversion vers PrestaShop et audit des
    /// redirections) et son enregistrement dans si_site, sur le modèle de WebsitePrestaShop.
    /// </summary>
    public partial class WebsiteModif
    {
        #region Création : les valeurs d'un nouveau site

        /// <summary>
        /// Un nouveau site montre les réglages par défaut (kits de paiement, messages, options) : la fiche les charge comme une ligne de
        /// si_site sans valeurs (langue française, caisse 1, nouveautés 30 jours, mails et avis des internautes).
        /// </summary>
        protected override void ChargerCreation()
        {
            // These three options are the defaults a new site starts with. They go into the row as
            // one integer, like the value Flags builds at save time.
            Enums.FlagsConfigSite options = Enums.FlagsConfigSite.SendMailOnUpd | Enums.FlagsConfigSite.CanSendModBL | Enums.FlagsConfigSite.WithAdvice;
            // An empty row of 27 columns, loaded the same way as a stored one. Every column starts
            // as "" so no slot is left null.
            string[] nouveau = new string[27];
            for (int i = 0; i < nouveau.Length; i++) nouveau[i] = "";
            // Column 3 holds the language as the CodeISO name ("fr"); CodeLangue writes the same
            // form back.
            nouveau[3] = CodeISO.fr.ToString();
            nouveau[8] = nouveau[9] = nouveau[10] = "0";
            // Column 15 holds the options as a decimal integer, formatted invariantly.
            nouveau[15] = ((int)options).ToString(CultureInfo.InvariantCulture);
            nouveau[18] = "1";
            nouveau[19] = "30";
            ReceiptSQLData(nouveau);
            // Resynchronization acts on a saved record, and a new site has no reference yet
            // (Resynchroniser returns on an empty reference).
            this.vButtonResend.Enabled = false;
            base.ChargerCreation();
        }

        #endregion

        #region Enregistrement

        /// <summary>Le nom du site est obligatoire ; les fiches choisies (magasin, carte, vendeur, profil, canevas) doivent exister.</summary>
        protected override bool CheckData()
        {
            // Every check runs even after one fails, so each faulty field gets its own notice in a
            // single pass rather than one per save attempt.
            bool valide = true;

            if (this.vTextBoxNomSite.Text.Trim().Length < 1)
            {
                new VCtrlHotSpot(this.vTextBoxNomSite, RepCommon.CodeMessages.CM01);
                valide = false;
            }

            if (!this.avRechFileMagRef.CheckMustExist(true))
                valide = false;

            if (!this.avRechFileTCarte.CheckMustExist(true))
                valide = false;

            if (!this.avRechFileVendeur.CheckMustExist(true))
                valide = false;

            if (!this.avRechFileProfil.CheckMustExist(false))
                valide = false;

            if (!this.avRechFileTemplate.CheckMustExist(false))
                valide = false;

            return valide;
        }

        /// <summary>Ce que les contrôles sans écouteur donnent aux objets de configuration, avant l'enregistrement.</summary>
        void Collect()
        {
            // Collect runs first in both save paths. Without EnregistrerMessage, edits to a
            // subject, copy list or body whose Validated event has not fired yet would miss the
            // XML.
            CheckURL();
            EnregistrerMessage();

            // The checkbox means test mode, so production is its inverse. The password is kept as
            // typed, while the other FIAnet fields are trimmed.
            this._SiteExtendedConfig.FIAnet_Production = !this.vCheckBoxFIANetTestMode.Checked;
            this._SiteExtendedConfig.FIAnet_Id = this.vTextBoxFIAnetSiteID.Text.Trim();
            this._SiteExtendedConfig.FIAnet_Login = this.vTextBoxFIANetLogin.Text.Trim();
            this._SiteExtendedConfig.FIAnet_Password = this.vTextBoxFIAnetPassword.Text;
            this._SiteExtendedConfig.GoogleAnalytics = this.vTextBoxGA.Text.Trim();
            // An empty choice is stored as null rather than "".
            this._SiteExtendedConfig.ConvertToPrestaShopId = this.avRechFilePrestaShopId.Choix == "" ? null : this.avRechFilePrestaShopId.Choix;
        }

        /// <summary>Les options du site (si_site.flags) cochées dans l'onglet Options et les paiements.</summary>
        int Flags()
        {
            // Starts with no option and ORs in one bit per checked box; with nothing checked the
            // result is 0.
            Enums.FlagsConfigSite fs = 0;
            if (this.vCheckBoxMails.Checked) fs |= Enums.FlagsConfigSite.SendMailOnUpd;
            if (this.vCheckBoxSMS.Checked) fs |= Enums.FlagsConfigSite.SendSMSOnUpd;
            if (this.vCheckBoxGiveAdvice.Checked) fs |= Enums.FlagsConfigSite.WithAdvice;
            if (this.vCheckBoxPostMod.Checked) fs |= Enums.FlagsConfigSite.CanSendModBL;
            if (this.vCheckBoxPreparateur.Checked) fs |= Enums.FlagsConfigSite.PreparateurObligatoire;
            if (this.vCheckBoxAvoir.Checked) fs |= Enums.FlagsConfigSite.UseAvoirRembOnline;
            if (this.vCheckBoxDNHResa.Checked) fs |= Enums.FlagsConfigSite.UseDBCResaOnline;
            return (int)fs;
        }

        string CodeLangue()
        {
            object langue = this.avComboBoxEnumCodeIso.SelectedItem;
            // With no language selected, the site is saved as French.
            return langue == null ? CodeISO.fr.ToString() : langue.ToString();
        }

        string NoSequencePhoto()
        {
            // A slideshow number of 0 means none and is written as Field.Nil; any other number is
            // written in invariant digits, for example 12 gives "12".
            return this.diaporamaSansPhoto.NoDiaporama == 0 ? Field.Nil : this.diaporamaSansPhoto.NoDiaporama.ToString(CultureInfo.InvariantCulture);
        }

        protected override Instruction InstructionAdd()
        {
            // The two argument lists below are not in the same order: caisse and profile are
            // swapped, and so are the message XML and the photo sequence. When editing one,
            // compare it with its own GestionBase method, not with the other list. Names and
            // domain are lowercased on both paths.
            Collect();

            // On marque le type du site à iPolarisStore
            var instAdd = GestionBase.Add.SiteInternet(
                this.avRechFileVendeur.Choix,
                Flags(),
                this.avRechFileProfil.Choix,
                this.vNumericUpDownCaisse.ValueInt,
                this.avRechFileMagRef.Choix,
                this.avRechFileTCarte.Choix,
                this.avRechFileTemplate.Choix,
                CodeLangue(),
                this.vTextBoxNomSite.Text.ToLower(),
                this.vTextBoxDesc.Text,
                this.vTextBoxKeywords.Text,
                this.schemaTextBoxTitreSite.Text,
                this.schemaTextBoxContactEmail.Text.Trim(),
                this.vTextBoxDomainName.Text.ToLower(),
                this.vCheckBoxStockDiffere.Checked ? 1 : 0,
                this.vCheckBoxClosed.Checked ? 1 : 0,
                this.vComboBoxPresentationStock.SelectedIndex,
                NoSequencePhoto(),
                _ParamMails.ToXml(),
                this.vNumericUpDownNewP.ValueInt,
                _PayConfig.ToXml(),
                _SiteExtendedConfig.ToXml(),
                _AuthID
            );

            // The type column is added after the builder call, so every site created from this
            // form is stored with site_type 1.
            instAdd.Fields.Add(new Field("site_type", 1));

            return instAdd;
        }

        protected override Instruction InstructionUpdate(string reference)
        {
            // Same collection step as creation, so both paths serialize identical configuration
            // objects.
            Collect();

            InstructionUpdate instUpd = GestionBase.Update.SiteInternet(
                this.avRechFileVendeur.Choix,
                Flags(),
                this.vNumericUpDownCaisse.ValueInt,
                this.avRechFileProfil.Choix,
                this.avRechFileMagRef.Choix,
                this.avRechFileTCarte.Choix,
                this.avRechFileTemplate.Choix,
                CodeLangue(),
                this.vTextBoxNomSite.Text.ToLower(),
                this.vTextBoxDesc.Text,
                this.vTextBoxKeywords.Text,
                this.schemaTextBoxTitreSite.Text,
                this.schemaTextBoxContactEmail.Text.Trim(),
                this.vTextBoxDomainName.Text.ToLower(),
                this.vCheckBoxStockDiffere.Checked ? 1 : 0,
                this.vCheckBoxClosed.Checked ? 1 : 0,
                this.vComboBoxPresentationStock.SelectedIndex,
                _ParamMails.ToXml(),
                NoSequencePhoto(),
                this.vNumericUpDownNewP.ValueInt,
                _PayConfig.ToXml(),
                _SiteExtendedConfig.ToXml(),
                _AuthID,
                reference
            );

            // La clé du site ne change que si le bouton « Clé » en a donné une nouvelle.
            if (_AuthID == "")
                instUpd.Fields.RemoveAll(f => f.Name == "auth_id");

            return instUpd;
        }

        protected override Instruction InstructionDelete(string reference, string Quarantaine)
        {
            // Deletion goes through the shared GestionBase builder with the reference and
            // quarantine value, as passed to this method.
            return GestionBase.Delete.SiteInternet(reference, Quarantaine);
        }

        #endregion

        #region Paramétrage du site

        void CheckURL()
        {
            // Stores the address trimmed and in lower case. It runs when the field is validated
            // and again before each save, so a save never takes an untouched entry.
            this.vTextBoxDomainName.Text = this.vTextBoxDomainName.Text.Trim().ToLower();
        }

        /// <summary>L'adresse du site telle que le serveur la joint (http:// ajouté s'il manque, terminée par /).</summary>
        string URLSite()
        {
            // Turns a bare domain into an absolute address with a scheme and a trailing slash, so
            // a relative bank path can be appended directly. An empty field stays "", which then
            // clears the return addresses.
            string url = this.vTextBoxDomainName.Text.Trim();
            if (url == "")
                return "";
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                url = "http://" + url;
            if (!url.EndsWith("/"))
                url += "/";
            return url;
        }

        private void schemaTextBoxTitreSite_TextChanged(object sender, EventArgs e)
        {
            // Le titre est une colonne de si_site : il est lu à l'enregistrement (comme dans WebsitePrestaShop).
        }

        private void vTextBoxDomainName_TextChanged(object sender, EventArgs e)
        {
            // Les adresses de retour des banques suivent celle du site.
            string url = URLSite();
            // Each bank's return address is the site address plus a fixed path. It is rebuilt on
            // every keystroke, so the two boxes always follow the domain field.
            this.vCMCICURLRetour.Text = url == "" ? "" : url + "core/payment/cmcic/";
            this.vCYBPLUSURLRetour.Text = url == "" ? "" : url + "core/payment/cyberplus/";
        }

        private void vTextBoxDomainName_Validated(object sender, EventArgs e)
        {
            this.CheckURL();
        }

        /// <summary>Une nouvelle clé de site : 32 chiffres hexadécimaux tirés au hasard (les 16 premiers servent de clé AES au serveur).</summary>
        static string NouvelleCle()
        {
            // 16 random bytes from a cryptographic generator, each written as two lowercase hex
            // digits, make a 32-character key.
            byte[] octets = new byte[16];
            using (RandomNumberGenerator hasard = RandomNumberGenerator.Create())
                hasard.GetBytes(octets);
            StringBuilder cle = new StringBuilder();
            foreach (byte b in octets)
                cle.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return cle.ToString();
        }

        private void vButtonKey_Click(object sender, EventArgs e)
        {
            // A key drawn but not yet saved takes precedence. Otherwise, for a saved site, the
            // stored auth_id is read from the database.
            string cle = _AuthID;
            string reference = GetActiveReference();
            if (cle == "" && !IsCreation && reference != "" && SGBDM.ListeConnexions != null)
                cle = Convert.ToString(SQLDirectReader.Scalar(new ProgressTraitment(logger.ULog.AppLog, LoadPack.Translate("Clé du site")), SGBDM.ListeConnexions,
                    string.Format(CultureInfo.InvariantCulture, "SELECT auth_id FROM si_site WHERE no_si_site = {0}", Convert.ToInt64(reference, CultureInfo.InvariantCulture)))) ?? "";
            // The callback keeps the new key in _AuthID, which makes the next update write
            // auth_id. Closing the form without saving discards it.
            CleSite fenetre = new CleSite(cle, () =>
            {
                _AuthID = NouvelleCle();
                return _AuthID;
            });
            fenetre.ShowOwned(this.FindForm());
        }

        #endregion

        #region Resynchronisation

        private void vButtonResend_Click(object sender, EventArgs e)
        {
            // The menu opens just below the button, with its two choices: full resync or data
            // only.
            this.vSyncMenu.Show(this.vButtonResend, new Point(0, this.vButtonResend.Height));
        }

        /// <summary>
        /// Demande au serveur une resynchronisation du site (si_site.ips_sync = 10 + TypeSync : 0 tout, 1 les données seulement) ; le
        /// serveur la prépare, envoie tout et remet ips_sync à 0.
        /// </summary>
        void Resynchroniser(int TypeSync)
        {
            // An unsaved site has nothing for the server to resynchronize.
            string reference = GetActiveReference();
            if (reference == "")
                return;
            // Only ips_sync is updated, through the replicator at normal priority: 10 requests a
            // full resync and 11 a data-only one. The last delegate shows the confirmation notice
            // on the button.
            SGBDM.Action(this.FindForm(),
                c => c.SendToReplicateur(new InstructionUpdate("si_site", new Field("ips_sync", 10 + TypeSync), reference), RepPriorities.Normal, JobTypes.ReplicateurInstruction),
                t => new VCtrlHotSpot(this.vButtonResend, LoadPack.Translate("Resynchronisation"),
                    TypeSync == 0 ? LoadPack.Translate("La resynchronisation globale du site est demandée au serveur.")
                                  : LoadPack.Translate("Le renvoi des données du site est demandé au serveur."), AvForm.HotSpot.VCtrlHotSpotMode.Auto));
        }

        private void vMenuItemSyncAll_Click(object sender, EventArgs e)
        {
            Resynchroniser(0);
        }

        private void vMenuItemSyncArts_Click(object sender, EventArgs e)
        {
            Resynchroniser(1);
        }

        #endregion

        #region Paiements : chèque et virement

        private void vCheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            // As in the other payment handlers, the use box also enables or disables that method's
            // group, so its settings are editable only while the method is used.
            _PayConfig.CHQ.Use = this.vCheckBoxChequeUse.Checked;
            this.vGroupBoxCheque.Enabled = this.vCheckBoxChequeUse.Checked;
        }

        private void vTextBoxCHQOrdre_TextChanged(object sender, EventArgs e)
        {
            // The cheque payee and address are kept as typed, without the trimming the other
            // payment texts get.
            _PayConfig.CHQ.Ordre = this.vTextBoxCHQOrdre.Text;
        }

        private void vTextBoxCHQAdresse_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CHQ.Adresse = this.vTextBoxCHQAdresse.Text;
        }

        private void vNumericUpDownOrdreCHQ_DataChanged(object sender, EventArgs e)
        {
            _PayConfig.CHQ.OrdreAffichage = this.vNumericUpDownOrdreCHQ.ValueInt;
        }

        private void vCheckBoxVirementUse_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.VIR.Use = this.vCheckBoxVirementUse.Checked;
            this.vGroupBoxVirement.Enabled = this.vCheckBoxVirementUse.Checked;
        }

        private void vTextBoxVIRCompte_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.VIR.NumeroCompte = this.vTextBoxVIRCompte.Text;
        }

        private void vNumericUpDownOrdreVIR_DataChanged(object sender, EventArgs e)
        {
            _PayConfig.VIR.OrdreAffichage = this.vNumericUpDownOrdreVIR.ValueInt;
        }

        #endregion

        #region Paiements : PayPal

        private void vCheckBoxUsePAYPAL_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYPAL.Use = this.vCheckBoxUsePAYPAL.Checked;
            this.vGroupBoxPayPal.Enabled = this.vCheckBoxUsePAYPAL.Checked;
        }

        private void vCheckBox_PAYPAL_TESTMODE_CheckedChanged(object sender, EventArgs e)
        {
            // The box means test mode, so the production flag is its inverse.
            _PayConfig.PAYPAL.InProduction = !this.vCheckBox_PAYPAL_TESTMODE.Checked;
        }

        private void vCheckBox_PAYPAL_MAIL_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYPAL.MerchantId = this.vCheckBox_PAYPAL_MAIL.Text.Trim();
        }

        private void vCheckBox_PAYPAL_DEVISE_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYPAL.MerchantCurrency = this.vCheckBox_PAYPAL_DEVISE.Text.Trim();
        }

        private void vTextBoxPAYPAL_TYPEREG_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYPAL.TypeReg = this.vTextBoxPAYPAL_TYPEREG.Text.Trim();
        }

        private void vNumericUpDownOrdrePAYPAL_DataChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYPAL.OrdreAffichage = this.vNumericUpDownOrdrePAYPAL.ValueInt;
        }

        #endregion

        #region Paiements : SIPS

        private void vCheckBoxSIPSUse_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.SIPS.Use = this.vCheckBoxSIPSUse.Checked;
            this.vGroupBoxSIPS.Enabled = this.vCheckBoxSIPSUse.Checked;
        }

        private void avComboBoxEnumSIPSKit_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A null selection is ignored, so the previous publisher is kept.
            if (this.avComboBoxEnumSIPSKit.SelectedItem != null)
                _PayConfig.SIPS.Publisher = (SIPSSuppliers)this.avComboBoxEnumSIPSKit.SelectedItem;
        }

        private void vTextBoxSIPSMerchant_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.SIPS.MerchantID = this.vTextBoxSIPSMerchant.Text.Trim();
        }

        private void vTextBoxSIPSCountry_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.SIPS.MerchantCountry = this.vTextBoxSIPSCountry.Text.Trim();
        }

        private void vTextBoxSIPSCurrency_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.SIPS.MerchantCurrency = this.vTextBoxSIPSCurrency.Text.Trim();
        }

        private void vNumericUpDownSIPSCaptureDays_ValueChanged(object sender, EventArgs e)
        {
            _PayConfig.SIPS.CaptureDays = this.vNumericUpDownSIPSCaptureDays.ValueInt;
        }

        private void vTextBoxSIPS_TYPEREG_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.SIPS.TypeReg = this.vTextBoxSIPS_TYPEREG.Text.Trim();
        }

        private void vNumericUpDownOrdreSIPS_DataChanged(object sender, EventArgs e)
        {
            _PayConfig.SIPS.OrdreAffichage = this.vNumericUpDownOrdreSIPS.ValueInt;
        }

        /// <summary>La clé marchand SIPS : le contenu du fichier que la banque a remis.</summary>
        private void vButtonSIPSKey_Click(object sender, EventArgs e)
        {
            // RestoreDirectory puts the process's working directory back after the dialog closes.
            using (OpenFileDialog choix = new OpenFileDialog())
            {
                choix.Title = LoadPack.Translate("Choisir le fichier contenant la clé marchand");
                choix.Filter = LoadPack.Translate("Tous les fichiers") + "|*.*";
                choix.RestoreDirectory = true;
                if (choix.ShowDialog(this.FindForm()) == DialogResult.OK)
                    LireCleSIPS(choix.FileName);
            }
        }

        void LireCleSIPS(string fichier)
        {
            // The whole file content is stored as the key, untrimmed. A file that is empty or only
            // whitespace is refused and the previous key stays. Read errors from File.ReadAllText
            // are not caught here.
            string cle = File.ReadAllText(fichier);
            if (cle.Trim() == "")
            {
                new VCtrlHotSpot(this.vButtonSIPSKey, LoadPack.Translate("Clé marchand"), LoadPack.StringFormat("Le fichier {0} est vide.", Path.GetFileName(fichier)),
                    AvForm.HotSpot.VCtrlHotSpotMode.Auto);
                return;
            }
            _PayConfig.SIPS.MerchantPK = cle;
            new VCtrlHotSpot(this.vButtonSIPSKey, LoadPack.Translate("Clé marchand"), LoadPack.StringFormat("La clé marchand de {0} est prise.", Path.GetFileName(fichier)),
                AvForm.HotSpot.VCtrlHotSpotMode.Auto);
        }

        #endregion

        #region Paiements : PayBox

        private void vCheckBoxPAYBOX_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.Use = this.vCheckBoxPAYBOX.Checked;
            this.vGroupBoxPAYBOX.Enabled = this.vCheckBoxPAYBOX.Checked;
        }

        private void vCheckBoxPAYBOX_TESTMODE_CheckedChanged(object sender, EventArgs e)
        {
            // Test mode checked means the kit is not in production.
            _PayConfig.PAYBOX.InProduction = !this.vCheckBoxPAYBOX_TESTMODE.Checked;
        }

        private void vTextBoxPAYBOX_SITE_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.Site = this.vTextBoxPAYBOX_SITE.Text.Trim();
        }

        private void vTextBoxPAYBOX_RANG_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.Rang = this.vTextBoxPAYBOX_RANG.Text.Trim();
        }

        private void vTextBoxPAYBOX_IDENTIFIANT_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.Identifiant = this.vTextBoxPAYBOX_IDENTIFIANT.Text.Trim();
        }

        private void vTextBoxPAYBOX_DEVISE_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.MerchantCurrency = this.vTextBoxPAYBOX_DEVISE.Text.Trim();
        }

        private void vTextBoxPAYBOX_HMAC_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.HMAC = this.vTextBoxPAYBOX_HMAC.Text.Trim();
        }

        private void vTextBoxPAYBOX_TYPEREG_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.TypeReg = this.vTextBoxPAYBOX_TYPEREG.Text.Trim();
        }

        private void vNumericUpDownOrdrePAYBOX_DataChanged(object sender, EventArgs e)
        {
            _PayConfig.PAYBOX.OrdreAffichage = this.vNumericUpDownOrdrePAYBOX.ValueInt;
        }

        #endregion

        #region Paiements : CyberPlus

        private void vCheckBoxCYBERPLUS_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.CYBERPLUS.Use = this.vCheckBoxCYBERPLUS.Checked;
            this.vGroupBoxCYBERPLUS.Enabled = this.vCheckBoxCYBERPLUS.Checked;
        }

        private void vCheckBoxCYBERPLUS_TESTMODE_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.CYBERPLUS.InProduction = !this.vCheckBoxCYBERPLUS_TESTMODE.Checked;
        }

        private void vTextBoxCYBERPLUS_MERCHANT_ID_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CYBERPLUS.MerchantID = this.vTextBoxCYBERPLUS_MERCHANT_ID.Text.Trim();
        }

        private void vTextBoxCYBERPLUS_PK_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CYBERPLUS.MerchantPK = this.vTextBoxCYBERPLUS_PK.Text.Trim();
        }

        private void vTextBoxCYBERPLUS_DEVISE_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CYBERPLUS.MerchantCurrency = this.vTextBoxCYBERPLUS_DEVISE.Text.Trim();
        }

        private void vTextBoxCYBPLUS_TYPEREG_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CYBERPLUS.TypeReg = this.vTextBoxCYBPLUS_TYPEREG.Text.Trim();
        }

        private void vNumericUpDownOrdreCYBPLUS_DataChanged(object sender, EventArgs e)
        {
            _PayConfig.CYBERPLUS.OrdreAffichage = this.vNumericUpDownOrdreCYBPLUS.ValueInt;
        }

        #endregion

        #region Paiements : CM-CIC

        private void vCheckBoxUseCMCIC_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.Use = this.vCheckBoxUseCMCIC.Checked;
            this.vGroupBoxCMCIC.Enabled = this.vCheckBoxUseCMCIC.Checked;
        }

        private void vCheckBoxCMCIC_TESTMODE_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.InProduction = !this.vCheckBoxCMCIC_TESTMODE.Checked;
        }

        private void vCBEnum_CMCIC_Provider_SelectedIndexChanged(object sender, EventArgs e)
        {
            // As for SIPS, an empty selection leaves the previous publisher in place.
            if (this.vCBEnum_CMCIC_Provider.SelectedItem != null)
                _PayConfig.CMCIC.Publisher = (CMCICSuppliers)this.vCBEnum_CMCIC_Provider.SelectedItem;
        }

        private void vTextBoxCMCIC_MERCHANT_ID_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.MerchantID = this.vTextBoxCMCIC_MERCHANT_ID.Text.Trim();
        }

        private void vTextBoxCMCIC_MERCHANT_TPE_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.MerchantTPE = this.vTextBoxCMCIC_MERCHANT_TPE.Text.Trim();
        }

        private void vTextBoxCMCIC_PK_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.MerchantPK = this.vTextBoxCMCIC_PK.Text.Trim();
        }

        private void vTextBoxCMCIC_PAYS_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.MerchantCountry = this.vTextBoxCMCIC_PAYS.Text.Trim();
        }

        private void vTextBoxCMCIC_DEVISE_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.MerchantCurrency = this.vTextBoxCMCIC_DEVISE.Text.Trim();
        }

        private void vTextBoxCMCIC_TYPEREG_TextChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.TypeReg = this.vTextBoxCMCIC_TYPEREG.Text.Trim();
        }

        private void vNumericUpDownOrdreCMCIC_DataChanged(object sender, EventArgs e)
        {
            _PayConfig.CMCIC.OrdreAffichage = this.vNumericUpDownOrdreCMCIC.ValueInt;
        }

        #endregion

        #region Paiements : réservations

        private void vCheckBoxUseRESA_CheckedChanged(object sender, EventArgs e)
        {
            _PayConfig.RESA.Use = this.vCheckBoxUseRESA.Checked;
            this.vGroupBoxRESA.Enabled = this.vCheckBoxUseRESA.Checked;
        }

        private void vNumericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            _PayConfig.RESA.OrdreAffichage = this.vNumericUpDown1.ValueInt;
        }

        private void vNumericUpDownRESAValid_ValueChanged(object sender, EventArgs e)
        {
            _PayConfig.RESA.Validity = this.vNumericUpDownRESAValid.ValueInt;
        }

        #endregion

        #region Messages

        sydaZo.Parametrage.TypeMailSiteInternet TypeMailCourant()
        {
            // Needs a selected message type; the selection is unboxed straight to the enum.
            return (sydaZo.Parametrage.TypeMailSiteInternet)this.avComboBoxEnumTypeMail.SelectedItem;
        }

        /// <summary>Range dans _ParamMails le message montré, modifié par Modification.</summary>
        void ModifierMessage(Action<ParametrageMails.MailTemplate> Modification)
        {
            // With no message loaded there is nothing to record.
            if (_CurrentTpl == null)
                return;
            // A copy is taken before the change, so SetTemplate receives the message both before
            // and after the change.
            ParametrageMails.MailTemplate avant = _CurrentTpl.Clone();
            Modification(_CurrentTpl);
            _ParamMails.SetTemplate(TypeMailCourant(), avant, _CurrentTpl);
        }

        /// <summary>Le message montré tel qu'il est saisi (le sujet, les copies et le corps se valident en quittant leur zone).</summary>
        void EnregistrerMessage()
        {
            // Copies all four fields at once. It is used by the save and by the preview, since the
            // per-field Validated handlers may not have fired yet.
            ModifierMessage(m =>
            {
                m.UseIt = this.vCheckBoxUseMsg.Checked;
                m.Sujet = this.vTextBoxSujet.Text;
                m.BCC = this.vTextBoxBCC.Text.Trim();
                m.Template = this.vTextBoxCorps.Text;
            });
        }

        private void vCheckBoxUseMsg_CheckedChanged(object sender, EventArgs e)
        {
            ModifierMessage(m => m.UseIt = this.vCheckBoxUseMsg.Checked);
        }

        private void vTextBoxSujet_Validated(object sender, EventArgs e)
        {
            ModifierMessage(m => m.Sujet = this.vTextBoxSujet.Text);
        }

        private void vTextBoxBCC_Validated(object sender, EventArgs e)
        {
            ModifierMessage(m => m.BCC = this.vTextBoxBCC.Text.Trim());
        }

        private void vTextBoxCorps_Validated(object sender, EventArgs e)
        {
            ModifierMessage(m => m.Template = this.vTextBoxCorps.Text);
        }

        /// <summary>Le message par défaut (celui du serveur) remplace celui du site.</summary>
        private void vButtonRestore_Click(object sender, EventArgs e)
        {
            sydaZo.Parametrage.TypeMailSiteInternet type = TypeMailCourant();
            // Passing null for both versions drops the site's own message of this type. Reloading
            // the type then shows the default in the controls.
            _ParamMails.SetTemplate(type, null, null);
            LoadDataTypeMail(type);
        }

        /// <summary>Les balises de publipostage que le serveur remplace dans les messages aux internautes.</summary>
        private void vButtonHelp_Click(object sender, EventArgs e)
        {
            StringBuilder liste = new StringBuilder();
            // Each tag is listed as %KEY% : description, one per line, in the order the server
            // returns them.
            foreach (KeyValuePair<string, string> balise in CommandeClient.Balises())
                liste.AppendFormat("%{0}% : {1}", balise.Key, balise.Value).AppendLine();
            MessageBox.Show(this.FindForm(), liste.ToString(), LoadPack.Translate("Liste des balises de publipostage"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Le message montré tel que l'internaute le recevra : le détail de commande est celui de l'exemple du serveur, chaque autre
        /// balise est remplacée par ce qu'elle désigne.
        /// </summary>
        internal static string Exemple(string texte)
        {
            // Every tag first maps to its description in brackets. For a tag FOO described as Bar,
            // %foo% becomes [Bar]. RESUME_CDE is then replaced by the server's sample order
            // summary.
            Dictionary<string, string> balises = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> balise in CommandeClient.Balises())
                balises[balise.Key] = "[" + balise.Value + "]";
            balises["RESUME_CDE"] = CommandeClient.GetResumeCde(null);
            // Tag names are matched case-insensitively through ToUpper. An unknown %name% is left
            // as written, and null text gives "".
            return Regex.Replace(texte ?? "", "%(?<balise>[a-zA-Z0-9_-]+)%", m =>
            {
                string valeur;
                return balises.TryGetValue(m.Groups["balise"].Value.ToUpper(), out valeur) ? valeur : m.Value;
            });
        }

        private void vButtonApercu_Click(object sender, EventArgs e)
        {
            // Records the message before previewing, so the preview matches what will be saved.
            // The copy list is shown without tag substitution.
            EnregistrerMessage();
            ApercuMessage apercu = new ApercuMessage(Exemple(this.vTextBoxSujet.Text), Exemple(this.vTextBoxCorps.Text), this.vTextBoxBCC.Text.Trim());
            apercu.ShowOwned(this.FindForm());
        }

        #endregion

        #region Conversion vers PrestaShop

        private void avRechFilePrestaShopId_AvValidated(object sender, EventArgs e)
        {
            // A cleared choice stores null and disables the conversion button, so conversion can
            // only start with a PrestaShop site chosen.
            _SiteExtendedConfig.ConvertToPrestaShopId = this.avRechFilePrestaShopId.Choix == "" ? null : this.avRechFilePrestaShopId.Choix;
            this.buttonConvertToPrestaShop.Enabled = this.avRechFilePrestaShopId.Choix != "";
        }

        private void buttonConvertToPrestaShop_Click(object sender, EventArgs e)
        {
            // The conversion starts from the saved record, so an unsaved site only gets a notice.
            if (GetActiveReference() == "")
            {
                new VCtrlHotSpot(this.buttonConvertToPrestaShop, LoadPack.Translate("Conversion"),
                    LoadPack.Translate("Enregistrez d'abord ce site : la conversion part du site enregistré."), AvForm.HotSpot.VCtrlHotSpotMode.Auto);
                return;
            }
            // A chosen number of 0 means no PrestaShop site is selected, and nothing happens.
            if (this.avRechFilePrestaShopId.ChoixNo == 0)
                return;
            if (MessageBox.Show(this.FindForm(), LoadPack.StringFormat(
                    "Les textes, photos et adresses de ce site vont être copiés vers le site PrestaShop « {0} », puis les redirections des anciennes adresses construites. Continuer ?",
                    this.avRechFilePrestaShopId.Text), LoadPack.Translate("Conversion vers PrestaShop"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Runs the conversion toward the chosen PrestaShop record number, only after the user
            // confirms.
            RegenerateRedirections(this.avRechFilePrestaShopId.ChoixNo);
        }

        /// <summary>Audit d'une archive de redirections : chaque ancienne adresse doit renvoyer (301) vers une page qui répond.</summary>
        private void vButtonControl_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog(this.FindForm()) != DialogResult.OK)
                return;
            string archive = this.openFileDialog1.FileName;
            List<AuditRedirections.Resultat> resultats = null;
            DesignProgress.Traitment pgr = new DesignProgress.Traitment(LoadPack.Translate("Audit des redirections"));
            pgr.TraitmentProc += delegate (DesignProgress.Traitment src, ProgressStats stats)
            {
                // Runs the audit inside the progress treatment and keeps the list in the local
                // variable, so the completion handler can read it.
                resultats = AuditRedirections.Auditer(src, archive);
            };
            pgr.TraitmentComplete += delegate (DesignProgress.Traitment src, Exception ex, ref bool traitee)
            {
                // The report opens only after a run that finished without an exception. A null
                // body makes ApercuMessage show the report text under the title "Audit de …".
                if (ex == null && resultats != null)
                    new ApercuMessage(LoadPack.StringFormat("Audit de {0}", Path.GetFileName(archive)), null, null,
                        AuditRedirections.Rapport(resultats)).ShowOwned(this.FindForm());
            };
            pgr.BeginExecute(this.FindForm());
        }

        #endregion
    }
}
