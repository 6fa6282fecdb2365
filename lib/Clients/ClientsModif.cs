/*
 * Shows and saves the record of one client member, with identity, contact details, the family's
 * address and a by-email ticket flag. The constructor lays out one labelled text box per field in
 * numbered rows and records each box in _Champs by column name. ReceiptSQLData fills those boxes
 * from the joined query and keeps the family and address numbers for later saves. ClientsModif
 * creates an address, a family and its head member together, and on update writes the member and
 * then the address. MembreModif adds or edits a non-head member of an already chosen family and
 * leaves the address untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using RepGestionBase.Replication;
using TemplateRecord;
using VegaControl;

namespace Clients
{
    /// <summary>
    /// La fiche d'un membre (client) : identité, coordonnées, adresse de sa famille, ticket par courriel. Une création fait l'adresse,
    /// la famille (client) et son membre chef ; une modification écrit le membre et l'adresse de sa famille. La référence est le
    /// numéro du membre (no_membre).
    /// </summary>
    public class ClientsModif : RecordSQLObject
    {
        /// <summary>
        /// Keyed by the SQL column name. Valeur, ReceiptSQLData and the Fields builders all read
        /// the boxes through this map.
        /// </summary>
        protected readonly Dictionary<string, VTextBox> _Champs = new Dictionary<string, VTextBox>();
        protected VCheckBox vMailTicket;
        /// <summary>
        /// Both numbers stay empty until ReceiptSQLData runs. An empty _No_Adresses makes
        /// Enregistrer skip the address write.
        /// </summary>
        protected string _No_FamilleClient = "";
        protected string _No_Adresses = "";
        /// <summary>
        /// The next free layout row. Zone advances it, and the checkbox is placed after the last
        /// row.
        /// </summary>
        private int _Ligne;

        /// <summary>Les champs du membre (table membre) et de l'adresse (table adresses) montrés par la fiche.</summary>
        protected static readonly string[] ChampsMembre = { "civilite", "nom", "prenom", "ident", "mail", "tel", "tel2", "memo" };
        protected static readonly string[] ChampsAdresse = { "adresse1", "adresse2", "adresse3", "code_postal", "ville" };

        public ClientsModif()
        {
            IdTable = "no_membre";
            TableSchema.Table = "membre";
            // The column order is a contract with ReceiptSQLData: 8 member fields, 5 address
            // fields, mailticket, no_familleclient and no_adresses, 16 values in all. The LEFT
            // JOINs still return the member when it has no family or address.
            SqlSelect = "SELECT me.civilite, me.nom, me.prenom, me.ident, me.mail, me.tel, me.tel2, me.memo, ad.adresse1, ad.adresse2, ad.adresse3, " +
                "ad.code_postal, ad.ville, me.mailticket, me.no_familleclient, fc.no_adresses FROM membre AS me " +
                "LEFT JOIN familleclient AS fc ON (fc.no_familleclient = me.no_familleclient) LEFT JOIN adresses AS ad ON (ad.no_adresses = fc.no_adresses) " +
                "WHERE me.no_membre = '{0}'";
            Size = new Size(420, 430);
            Zone("Civilité", "civilite", 80);
            Zone("Nom", "nom", 250);
            Zone("Prénom", "prenom", 250);
            Zone("Identifiant", "ident", 150);
            Zone("Courriel", "mail", 250);
            Zone("Téléphone", "tel", 150);
            Zone("Téléphone 2", "tel2", 150);
            Zone("Adresse", "adresse1", 250);
            Zone("", "adresse2", 250);
            Zone("", "adresse3", 250);
            Zone("Code postal", "code_postal", 80);
            Zone("Ville", "ville", 250);
            Zone("Mémo", "memo", 250);
            vMailTicket = new VCheckBox();
            vMailTicket.Text = LoadPack.Translate("Ticket envoyé par courriel");
            // After the 13 zones, _Ligne is 13, so the checkbox sits at y = 12 + 13 × 26 = 350,
            // inside the 430-pixel height.
            vMailTicket.SetBounds(120, 12 + _Ligne * 26, 250, 20);
            Controls.Add(vMailTicket);
        }

        /// <summary>
        /// Rows are 26 pixels apart. The third zone (_Ligne 2) has its box at y = 64 and its label
        /// 3 pixels lower at 67. TabIndex follows the row, so Tab moves top to bottom.
        /// </summary>
        protected void Zone(string Libelle, string Champ, int Largeur)
        {
            // An empty label gives a box with no caption, which is how adresse2 and adresse3
            // continue the address under a single label.
            if (Libelle != "")
            {
                VLabel l = new VLabel();
                l.Text = LoadPack.Translate(Libelle);
                l.SetBounds(12, 15 + _Ligne * 26, 104, 16);
                Controls.Add(l);
            }
            VTextBox t = new VTextBox();
            t.SetBounds(120, 12 + _Ligne * 26, Largeur, 20);
            t.TabIndex = _Ligne;
            Controls.Add(t);
            _Champs[Champ] = t;
            _Ligne++;
        }

        protected string Valeur(string Champ)
        {
            // Every saved or checked value is trimmed. An unknown field name makes the dictionary
            // indexer throw KeyNotFoundException.
            return _Champs[Champ].Text.Trim();
        }

        protected override string GetSQLTableName() { return "membre"; }

        protected override string GetTitleOnCreate() { return LoadPack.Translate("Nouveau client"); }

        protected override string GetTitleOnUpdate() { return LoadPack.Translate("Fiche du client"); }

        protected override void ReceiptSQLData(string[] SqlDatas)
        {
            int i = 0;
            // The index i walks the columns in the SELECT order, so reordering ChampsMembre or
            // ChampsAdresse without changing SqlSelect shifts every value.
            foreach (string c in ChampsMembre) _Champs[c].Text = SqlDatas[i++];
            foreach (string c in ChampsAdresse) _Champs[c].Text = SqlDatas[i++];
            // Only the exact text "1" counts as checked. Anything else, including an empty value,
            // leaves the box unchecked.
            vMailTicket.Checked = SqlDatas[i++] == "1";
            _No_FamilleClient = SqlDatas[i++];
            _No_Adresses = SqlDatas[i++];
        }

        protected override bool CheckData()
        {
            if (Valeur("nom") == "")
            {
                new VCtrlHotSpot(_Champs["nom"], 150994945);
                return false;
            }
            // A ticket sent by email needs a mail value containing at least an "@". Without the
            // ticket, mail is not checked at all.
            if (vMailTicket.Checked && !Valeur("mail").Contains("@"))
            {
                new VCtrlHotSpot(_Champs["mail"], 150994945);
                return false;
            }
            return true;
        }

        protected List<Field> FieldsMembre()
        {
            var f = new List<Field>();
            foreach (string c in ChampsMembre) f.Add(new Field(c, Valeur(c)));
            f.Add(new Field("mailticket", vMailTicket.Checked));
            return f;
        }

        protected List<Field> FieldsAdresse()
        {
            var f = new List<Field>();
            foreach (string c in ChampsAdresse) f.Add(new Field(c, Valeur(c)));
            return f;
        }

        /// <summary>La création : l'adresse, puis la famille qui y renvoie, puis son membre chef.</summary>
        protected override Instruction InstructionAdd()
        {
            var membre = FieldsMembre();
            membre.Add(new Field("chef", true));
            membre.Add(new Field("date_creation", DateTime.Today));
            // An empty store number on the current user is written as Field.Nil, not as an empty
            // string.
            membre.Add(new Field("no_magasin", Parametre.CurrentUser.Params.No_Magasin == "" ? Field.Nil : Parametre.CurrentUser.Params.No_Magasin));
            var adresse = new InstructionInsert("adresses", FieldsAdresse());
            var famille = new InstructionInsert("familleclient", new Field("flag", 0));
            // The instructions are nested address, then family, then member, so one returned
            // instruction carries all three inserts.
            famille.Instructions.Add(new InstructionInsert("membre", membre));
            adresse.Instructions.Add(famille);
            return adresse;
        }

        protected override Instruction InstructionUpdate(string reference)
        {
            return new InsUpdateMagic("membre", FieldsMembre(), reference);
        }

        /// <summary>La modification écrit aussi l'adresse de la famille du membre.</summary>
        protected override string Enregistrer(Traitment Traitment)
        {
            string reference = base.Enregistrer(Traitment);
            // The address is written only on update and only when the loaded member had one. A
            // creation already inserted it through InstructionAdd.
            if (!IsCreation && _No_Adresses != "")
                new ContexteFrontEnd(Traitment).SendToReplicateur(new InsUpdateMagic("adresses", FieldsAdresse(), _No_Adresses));
            return reference;
        }
    }

    /// <summary>
    /// Un autre membre de la famille d'un client (F3 quand un client est déjà choisi) : le contexte (SetBrowseContext) est le numéro
    /// de la famille (no_familleclient) ; l'adresse est celle de la famille.
    /// </summary>
    public class MembreModif : ClientsModif
    {
        public MembreModif()
        {
            // The base constructor has already run at this point, so the address boxes exist and
            // can be disabled here.
            foreach (string c in ChampsAdresse) _Champs[c].Enabled = false;
        }

        public override void SetBrowseContext(object Data)
        {
            base.SetBrowseContext(Data);
            // The context must be the family number. Null clears it, and CheckData then refuses a
            // creation.
            _No_FamilleClient = Data == null ? "" : Convert.ToString(Data, CultureInfo.InvariantCulture);
        }

        protected override string GetTitleOnCreate() { return LoadPack.Translate("Nouveau membre du client"); }

        protected override bool CheckData()
        {
            // Creation requires a family, and the check runs before the name and mail checks of
            // the base class.
            if (IsCreation && _No_FamilleClient == "")
            {
                MessageBox.Show(FindForm(), LoadPack.Translate("Le client auquel ajouter le membre n'est pas choisi"), LoadPack.Translate("Stop"),
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return base.CheckData();
        }

        protected override Instruction InstructionAdd()
        {
            var membre = FieldsMembre();
            membre.Add(new Field("chef", false));
            membre.Add(new Field("date_creation", DateTime.Today));
            // The member is attached to the family from the browse context and is not its head. No
            // address or store field is added.
            membre.Add(new NumField("no_familleclient", _No_FamilleClient));
            return new InsInsertMagic("membre", membre);
        }

        protected override string Enregistrer(Traitment Traitment)
        {
            // L'adresse est celle de la famille : elle ne se modifie pas ici.
            return IsCreation ? base.Enregistrer(Traitment) : EnregistrerMembre(Traitment);
        }

        /// <summary>
        /// Sends only the member update and bypasses ClientsModif.Enregistrer, so the address is
        /// never rewritten from this form.
        /// </summary>
        private string EnregistrerMembre(Traitment Traitment)
        {
            new ContexteFrontEnd(Traitment).SendToReplicateur(InstructionUpdate(GetActiveReference()));
            return GetActiveReference();
        }
    }
}
