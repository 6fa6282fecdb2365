/*
 * Creates, totals, validates and prints invoices (facture rows). Each invoice bills either sale
 * lines (ligvte) or stock movements (mvtmagasin) from one emitting store or company to one
 * recipient: a member, a client family, a company or a store. A MetierFacture instance wraps one
 * facture TClassTable and its child tables for item links, VAT rates and the emitter identity
 * snapshot. Setters fill recipient, emitter and buyer address, AddLigVte and AddMvtMagasin attach
 * items, and ListCheckData validates. The EvAvantSauvegarde handler stamps metadata, fills the
 * address and rebuilds totals and per-rate VAT rows on creation, and a signing instruction is
 * queued before commit. Static helpers create invoices for one line or movement, batch-create them
 * per billing period from user parameters, list unprinted invoices, and turn invoices into reports
 * while counting prints. Replacement invoices load an existing one, clone it and keep its number
 * in no_last_facture so the same items can be linked again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using RepCommon;
using RepCommon.Constantes;
using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;
using CustomReports;
using CustomReports.Description;
using LoadResources;
using logger;

using torbeZo;
using norteRo.Metier.BaseSetup;
using ralrifen_Systeme;
using System.Text;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Business object for one invoice. All persisted state lives in the columns of _Facture and
    /// its child tables. The two link dictionaries and _Type are in-memory helpers that the
    /// constructor's event handlers and CloneNew keep in step with those tables.
    /// </summary>
    public class MetierFacture : CMetier
    {
        #region Members
        /// <summary>
        /// Root facture row, created in NewClass and read or written by column name in every getter
        /// and setter. The link, VAT and emitter-snapshot tables are reached through GetTables or
        /// GetTable on it.
        /// </summary>
        private TClassTable _Facture;
        /// <summary>
        /// Recipient kind, held only in memory. The four recipient setters set it through
        /// SetTypeRecepteurFacture, and EvApresLoad derives it after a load. EvAvantSauvegarde uses
        /// it to choose which entity supplies a missing buyer address.
        /// </summary>
        private TypeRecepteurFacture _Type;

        public long SelectedAddr = 0;
        /// <summary>
        /// True when this object replaces an existing invoice. It lets ListCheckData accept an
        /// invoice without links (code 3), and it makes SetTypeRecepteurFacture and SetTypeFacture
        /// refuse any type change.
        /// </summary>
        private bool _Annulation;
        #endregion


        #region Declaration

        /// <summary>
        /// Carries the facture column that holds the recipient id for each TypeRecepteurFacture
        /// value. GetFacturesNotPrintedForType reads it by reflection to build "f.&lt;column&gt; IS
        /// NOT NULL" filters.
        /// </summary>
        public class FieldAttribute : Attribute
        {
            private string _Field;
            public string Field { get { return _Field; } }

            public FieldAttribute(string Field)
            {
                _Field = Field;
            }
        }

        /// <summary>
        /// Only one of the four recipient columns may be set on a valid invoice; ListCheckData
        /// reports code 5 otherwise. Description gives the label and Field gives the column that
        /// identifies the kind.
        /// </summary>
        public enum TypeRecepteurFacture
        {
            [Description("Factures clients"), Field("no_membre")]
            Client,
            [Description("Factures clubs / familles"), Field("no_familleclient")]
            Famille,
            [Description("Factures société"), Field("no_societe")]
            Societe,
            [Description("Factures magasins"), Field("no_magasin")]
            Magasin
        }

        /// <summary>
        /// Values stored in the facture "type" column. EvAvantSauvegarde writes 0 when sale lines
        /// are linked, 1 for movements billed to a member or family, and 2 for other movements.
        /// GetFacturesReports maps the three values to the FACTURE_DETAIL, FACTURE_GROS and
        /// FACTURE_INTERNE format names.
        /// </summary>
        public enum TypeFacture
            : int
        {
            [Description("Ventes au détail")]
            VteDetail = 0,
            [Description("Ventes en gros")]
            VteEnGros = 1,
            [Description("Ventes internes")]
            VteInterne = 2,
        }


        /// <summary>
        /// Length of an automatic billing period. GetDatesWithIntervaleFacturation turns it into an
        /// inclusive window of dates. For the daily value, AutoCreateAllFactures also replays the
        /// previous 59 days.
        /// </summary>
        public enum IntervaleFacturation
        {
            [Description("Journalière")]
            Journaliere,
            [Description("Hebdomadaire")]
            Hebdomadaire,
            [Description("Mensuelle")]
            Mensuelle
        }

        /// <summary>
        /// Read from the "FactCliMode" user parameter. It decides whether sale-line invoices name
        /// the company of the selling store or the store itself as emitter.
        /// </summary>
        public enum ModeFacturationMembre
        {
            [Description("Facturation depuis les sociétés")]
            Societe = 0,
            [Description("Facturation depuis les magasins")]
            Magasin = 1,
        }

        /// <summary>
        /// Read from "FactTraMode" for internal transfers and from "FactTraMembreMode" for movement
        /// sales to members. With Societe, both sides of a transfer are companies; with Magasin,
        /// both are stores.
        /// </summary>
        public enum ModeFacturationTra
        {
            [Description("Facturation inter-sociétés")]
            Societe = 0,
            [Description("Facturation inter-magasins")]
            Magasin = 1,
        }

        /// <summary>
        /// One record per unprinted invoice, filled by GetFacturesNotPrintedForType and read by
        /// GetCustomReportDescFromFactureInfo to choose a print format. NoEntity is the id in
        /// whichever recipient column Type names; the three country ids drive International.
        /// </summary>
        public class InfosFacture
        {
            public long NoFacture;
            public TypeRecepteurFacture Type;
            public long NoPaysMag;
            public long NoPaysSoc;
            public long NoEntity;
            public long NoPaysCli;
            public int NbMvtMagasin;
            /// <summary>
            /// Empty by default; GetFacturesNotPrintedForType replaces it with the recipient's mail
            /// when one is found.
            /// </summary>
            public string MailCli = "";

            /// <summary>
            /// A single linked mvtmagasinfacture row is enough to treat the invoice as a movement
            /// invoice.
            /// </summary>
            public bool IsVteTra()
            {
                return NbMvtMagasin > 0;
            }

            /// <summary>
            /// The emitting store's country is used when it is known (positive), otherwise the
            /// emitting company's. Example: NoPaysMag 0, NoPaysSoc 3 and NoPaysCli 3 give false,
            /// while NoPaysMag 4 with the same client gives true.
            /// </summary>
            public bool International()
            {
                if (NoPaysMag > 0)
                {
                    return NoPaysMag != NoPaysCli;
                }
                return NoPaysSoc != NoPaysCli;
            }
        }

        /// <summary>
        /// Input bundle for a manually entered sale-line invoice: recipient kind, emitter mode,
        /// emitter and recipient ids, and sale-line numbers as text. Nos defaults to an empty
        /// array, so loops over it work when it is never set.
        /// </summary>
        public class SaisieFactureArgsDet
        {
            public TypeRecepteurFacture Type;
            public ModeFacturationMembre ModeMembre;
            public long NoEmet;
            public long NoRecept;
            public string[] Nos = new string[0];

            public SaisieFactureArgsDet()
            {
            }

            /// <summary>
            /// params lets callers list line numbers inline, e.g. new SaisieFactureArgsDet(Type,
            /// Mode, 5, 9, "101", "102").
            /// </summary>
            public SaisieFactureArgsDet(TypeRecepteurFacture TypeFact, ModeFacturationMembre ModeMembre, long NoEmet, long NoRecept, params string[] NosLigVte)
            {
                this.Type = TypeFact;
                this.ModeMembre = ModeMembre;
                this.NoEmet = NoEmet;
                this.NoRecept = NoRecept;
                this.Nos = NosLigVte;
            }
        }

        /// <summary>
        /// Movement counterpart, consumed by GenerateFacturesTra. That method parses every entry of
        /// Nos with long.Parse, so each entry must be an integer in decimal text.
        /// </summary>
        public class SaisieFactureArgsTra
        {
            public TypeRecepteurFacture Type;
            public ModeFacturationTra ModeTra;
            public long NoEmet;
            public long NoRecept;
            public string[] Nos = new string[0];

            public SaisieFactureArgsTra()
            {
            }

            public SaisieFactureArgsTra(TypeRecepteurFacture TypeFact, ModeFacturationTra ModeTra, long NoEmet, long NoRecept, params string[] NosMvtMag)
            {
                this.Type = TypeFact;
                this.ModeTra = ModeTra;
                this.NoEmet = NoEmet;
                this.NoRecept = NoRecept;
                this.Nos = NosMvtMag;
            }
        }

        /// <summary>
        /// Minimal table object over facture that exposes only two columns: no_facture for reading,
        /// and action for reading and saving. It can write an action value on existing rows without
        /// loading the invoice's child tables.
        /// </summary>
        public class MetierActionFacture : MetierAction<MetierActionFacture.Ref_Action_Fact>
        {
            protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
            {
                // A single TClassTables collection is returned, so one action object can carry
                // several facture rows.
                return new TClassTable[] { new TClassTables(Parent, new Ref_Action_Fact(), ContexteCMetier) };
            }

            public class Ref_Action_Fact : TRefTable
            {
                public Ref_Action_Fact()
                    : base("facture")
                {
                    base.EvConstruction += (sender, e) =>
                    {
                        // ForceAll(0) first switches every column off, so the two Force calls
                        // after it define the only columns read or written.
                        e.Parent.Comportement.ForceAll(0);
                        e.Parent.Comportement.Force(TypeRW.Read, "no_facture");
                        e.Parent.Comportement.Force(TypeRW.Read | TypeRW.Save, "action");
                    };

                    base.EvAddNewClassTable += (sender, e) =>
                    {
                        // Each new row takes an object[] where element 0 is the invoice number and
                        // element 1 the action. For example, new object[] { 42L, 3 } gives
                        // no_facture 42 and action 3. Any other argument shape fails on the cast
                        // or the index.
                        e.ClassTable["no_facture"] = ((object[])e.Champs)[0];
                        e.ClassTable["action"] = ((object[])e.Champs)[1];
                    };
                }
            }
        }

        /// <summary>
        /// Describes the facture table and its children; NewClass builds one for each
        /// MetierFacture.
        /// </summary>
        private class Ref_Facture : TRefTable
        {
            public Ref_Facture()
                : base("facture")
            {
                base.EvConstruction += (sender, e) =>
                {
                    // Child tables, in order: movement links, sale-line links, the emitter
                    // identity snapshot (read only, alias rev_entite, read by the GetFactureVd*
                    // getters), and per-rate VAT rows, which are rebuilt on every creation save.
                    new TClassTables(e.Parent, new Ref_MvtMagasinFacture());
                    new TClassTables(e.Parent, new Ref_LigVteFacture());
                    new TClassTable(e.Parent, new Ref_Rev_Entite(TypeRW.Read, "rev_entite"));
                    new TClassTables(e.Parent, new Ref_TvaFacture());

                    // Defaults for a new row. nolien and t_nolien start at 0 and are compared by
                    // IsFactureAllLien. ticket starts at 0 so print counting can add to it. sens
                    // starts at 1 until ListCheckData derives it from the linked movements.
                    e.Parent.SetLecture("nolien", 0);
                    e.Parent.SetLecture("t_nolien", 0);
                    // codefacture is auto-numbered within each value of annee. GetFactureNumero
                    // later splits it into its low 14 bits and the remaining high bits.
                    e.Parent.AddAutoCalcul(new AutoCode("codefacture", "annee", "", ""));
                    // datecreation is set when the table is built, not when it is saved.
                    // EvAvantSauvegarde copies its year into annee, so an object built on the last
                    // evening of a year and saved after midnight keeps the earlier year.
                    e.Parent["datecreation"] = DateTime.Now;
                    e.Parent.SetLecture("ticket", 0);
                    e.Parent.SetLecture("sens", 1);
                    // ticket is forced to Read without Save, so the object never writes it back.
                    // The static CompteTicket changes it through a direct update instruction.
                    e.Parent.Comportement.Force(TypeRW.Read, "ticket");
                };
            }
        }

        /// <summary>
        /// Table reference for rev_entite whose read/write mode and alias are chosen by the caller.
        /// Ref_Facture loads it read-only under the alias rev_entite.
        /// </summary>
        internal class Ref_Rev_Entite
            : TRefTable
        {
            public Ref_Rev_Entite(TypeRW TypeRW, string Alias)
                : base("rev_entite", Alias)
            {
                base.TypeRW = TypeRW;

                base.EvConstruction += (sender, e) =>
                {
                };
            }
        }

        /// <summary>
        /// Per-rate VAT totals of an invoice, one row per distinct taxe1 value.
        /// </summary>
        internal class Ref_TvaFacture
            : TRefTable
        {
            public Ref_TvaFacture()
                : base("tvafacture")
            {
                base.EvConstruction += (sender, e) =>
                {
                    // These amount columns default to 0m because EvAvantSauvegarde adds to them
                    // with (decimal)LocTVA[...] + value, starting with the first detail row of a
                    // rate. Without these defaults, that first cast would meet an unset value.
                    e.Parent.SetLecture("remisettc", 0m);
                    e.Parent.SetLecture("remiseht", 0m);
                    e.Parent.SetLecture("tva", 0m);
                    e.Parent.SetLecture("taxe1", 0m);
                    e.Parent.SetLecture("pvtttc", 0m);
                    e.Parent.SetLecture("pvtht", 0m);
                    e.Parent.SetLecture("remiseartttc", 0m);
                    e.Parent.SetLecture("remiseartht", 0m);
                    e.Parent.SetLecture("ecotaxeht", 0m);
                    e.Parent.SetLecture("ecotaxettc", 0m);
                };
            }
        }

        /// <summary>
        /// Link table between an invoice and its sale lines: one row per no_ligvte, created by
        /// AddLigVte and indexed in _DicLigVte.
        /// </summary>
        private class Ref_LigVteFacture : TRefTable
        {
            public Ref_LigVteFacture()
                : base("ligvtefacture")
            {
                base.EvConstruction += (sender, e) =>
                {
                };
            }
        }

        /// <summary>
        /// Link table between an invoice and its stock movements: one row per no_mvtmagasin,
        /// created by AddMvtMagasin and indexed in _DicMvtMagasin.
        /// </summary>
        private class Ref_MvtMagasinFacture : TRefTable
        {
            public Ref_MvtMagasinFacture()
                : base("mvtmagasinfacture")
            {
                base.EvConstruction += (sender, e) =>
                {
                };
            }
        }

        /// <summary>
        /// Typed view over one mvtmagasinfacture row, returned by GetMvtMagasinFactures. The setter
        /// writes straight into the row held by the invoice's table, so the invoice's own save
        /// carries the change.
        /// </summary>
        public class MvtMagasinFacture : MetierData
        {
            private TClassTable _MvtMagasinFacture;

            public long No_MvtMagasin
            {
                get
                {
                    return (long)_MvtMagasinFacture["no_mvtmagasin"];
                }
                set
                {
                    _MvtMagasinFacture["no_mvtmagasin"] = value;
                }
            }

            /// <summary>
            /// The row's in-memory key: the same value AddMvtMagasin returns and _DicMvtMagasin
            /// stores for that movement.
            /// </summary>
            public MagicNumber InfoMagicNumberMagasin
            {
                get
                {
                    return _MvtMagasinFacture.MagicNumber;
                }
            }

            internal MvtMagasinFacture(TClassTable MvtMagasinFacture)
                : base(MvtMagasinFacture)
            {
                this._MvtMagasinFacture = MvtMagasinFacture;
            }
        }

        /// <summary>
        ///  <para>Objet permettant d'accéder aux informations d'une TVA</para>
        /// </summary>
        public class TVAFacture : MetierData
        {
            /// <summary>
            /// Read-only view over one tvafacture row, built by GetTVAFactures. Every property
            /// reads ParentClassTable, so values reflect the last EvAvantSauvegarde computation or
            /// the loaded data.
            /// </summary>
            internal TVAFacture(MetierFacture MetierFacture, TClassTable TVAFacture)
                : base(TVAFacture)
            {
            }

            /// <summary>
            /// Position of the rate in the invoice, numbered from 1 after EvAvantSauvegarde sorts
            /// the rates in ascending order.
            /// </summary>
            public int Code_Ligne { get { return (int)ParentClassTable["code_ligne"]; } }

            public int CodeTVA { get { return (int)ParentClassTable["code_tva"]; } }

            /// <summary>
            /// The VAT rate itself; EvAvantSauvegarde uses it as the grouping key for detail rows.
            /// </summary>
            public decimal Taxe { get { return (decimal)ParentClassTable["taxe1"]; } }

            public decimal PvtHT { get { return (decimal)ParentClassTable["pvtht"]; } }

            public decimal PvtTTC { get { return (decimal)ParentClassTable["pvtttc"]; } }

            public decimal TVA { get { return (decimal)ParentClassTable["tva"]; } }

            public decimal RemiseTTC { get { return (decimal)ParentClassTable["remisettc"]; } }

            public decimal RemiseHT { get { return (decimal)ParentClassTable["remiseht"]; } }

            public decimal RemiseArtTTC { get { return (decimal)ParentClassTable["remiseartttc"]; } }

            public decimal RemiseArtHT { get { return (decimal)ParentClassTable["remiseartht"]; } }
        }

        /// <summary>
        /// Typed view over one ligvtefacture row, returned by GetLigVteFactures. It works the same
        /// way as MvtMagasinFacture, but for sale lines.
        /// </summary>
        public class LigVteFacture : MetierData
        {
            private TClassTable _LigVteFacture;

            public long No_LigVte
            {
                get
                {
                    return (long)_LigVteFacture["no_ligvte"];
                }
                set
                {
                    _LigVteFacture["no_ligvte"] = value;
                }
            }

            /// <summary>
            /// Same key that AddLigVte returns and _DicLigVte stores for the line.
            /// </summary>
            public MagicNumber InfoMagicNumberMagasin
            {
                get
                {
                    return _LigVteFacture.MagicNumber;
                }
            }

            internal LigVteFacture(TClassTable LigVteFacture)
                : base(LigVteFacture)
            {
                this._LigVteFacture = LigVteFacture;
            }
        }
        #endregion


        #region Methode
        /// <summary>
        /// Turns an id given as text into a SQL literal. Any text long.TryParse accepts is written
        /// back as plain digits; anything else becomes NULL. For example, " 12" gives "12" and "-5"
        /// gives "-5", while "12a" gives "NULL". A test like "no_facture = NULL" matches no row, so
        /// a bad id returns an empty result instead of injecting text into the query.
        /// </summary>
        private static string SqlNo(string No)
        {
            long Locret;
            if (long.TryParse(No, out Locret))
            {
                return Locret.ToString();
            }
            return "NULL";
        }

        /// <summary>
        /// Marque les factures données comme imprimées
        /// </summary>
        /// <param name="ctx">Contexte metier</param>
        /// <param name="Nos">Liste des no_factures</param>
        public static void SetFacturesPrinted(ContexteMetier ctx, IEnumerable<string> Nos)
        {
            // Only invoices in the list that were never stamped, or were stamped before the
            // formatted current date, get dateimpression set to now.
            InstructionUpdateWithCondition i = new InstructionUpdateWithCondition("facture",
                        new Field[] {new Field("dateimpression", DateTime.Now)},
                        string.Format("no_facture IN ({0}) AND (dateimpression < '{1}' OR dateimpression IS NULL)", 
                                        StringSQL.GenerationIN(Nos), StringSQL.FormatSQLDate(DateTime.Now)), false);
            i.Erreur = false;
            Instructions ins = new Instructions();
            ins.Add(i);

            // The update goes through the replicator as a Gestion job at normal priority, as one
            // instruction batch, instead of being run on the connection.
            ctx.SendToReplicateur(ins, RepPriorities.Normal, JobTypes.Gestion, new string[0], false);
        }

        /// <summary>
        /// Permet d'obtenir la description du format de facture configuré
        /// </summary>
        /// <param name="ctx">Contexte metier</param>
        /// <param name="searchedFormatName">Nom du paramètre de format que l'on souhaite obtenir</param>
        /// <param name="no">Numéro du format, déduit du nom si absent</param>
        /// <returns>la description au format</returns>
        private static CustomReportDesc ObtainFactureFormat(ContexteMetier ctx, string searchedFormatName, string no = null)
        {
            string filepath;
            // Without an explicit number, the text after the last underscore is used:
            // "FACTURE_GROS_INT_2" gives "2". A name with no underscore gives the whole name,
            // because LastIndexOf returns -1.
            if(no == null)
            {
                int l = searchedFormatName.LastIndexOf('_');
                no = searchedFormatName.Substring(l + 1, searchedFormatName.Length - l - 1);
            }

            // All lookups use the lower-case name. Each asks CustomReport.GetParamName for the
            // parameter key and reads a file path from the user parameters; null or empty means
            // the format is not configured.
            searchedFormatName = searchedFormatName.ToLower();
            filepath = ctx.UserParams.GetString(CustomReport.GetParamName(searchedFormatName));

            if (filepath == null || filepath == "")
            {
                // First fallback drops the international marker: "facture_gros_int_2" becomes
                // "facture_gros_2". A national name is looked up a second time unchanged.
                string formatTemp = searchedFormatName;

                if (formatTemp.Contains("_int_")) { formatTemp = formatTemp.Replace("_int_", "_"); }
                filepath = ctx.UserParams.GetString(CustomReport.GetParamName(formatTemp));

                if (filepath == null || filepath == "")
                {
                    // Second fallback uses the detail format with the same number. International
                    // names try "facture_detail_int_<no>" and then "facture_detail_<no>"; national
                    // names go straight to "facture_detail_<no>".
                    if (searchedFormatName.Contains("_int_"))
                    {
                        //chemin sera ex : FACTURE_INT_GROS_2
                        filepath = ctx.UserParams.GetString(CustomReport.GetParamName("facture_detail_int_" + no));
                        if (filepath == null || filepath == "")
                        {
                            //Laisser une chance aux bases qui ont été configurées avant le multiformat :)
                            filepath = ctx.UserParams.GetString(CustomReport.GetParamName("facture_detail_" + no));
                        }
                    }
                    else
                    {
                        //chemin sera ex : FACTURE_GROS_2
                        filepath = ctx.UserParams.GetString(CustomReport.GetParamName("facture_detail_" + no));
                    }

                    // Last resort: the whole chain is tried again with format number 1. The
                    // recursion keeps searchedFormatName and changes only no, so the first two
                    // lookups repeat and the detail fallbacks become "facture_detail_int_1" and
                    // "facture_detail_1". Because no is then "1", the recursion stops after that
                    // pass.
                    if (filepath == null || filepath == "")
                    {
                        if (no != "1")
                        {
                            return ObtainFactureFormat(ctx, searchedFormatName, "1");
                        }
                    }
                }
            }

            // A found path is turned into a report description by
            // CustomReport.GetConfigurationFor. If nothing matched, null is returned and the
            // caller decides what to do; GetFacturesReports throws in that case.
            if (filepath != null && filepath != "")
            {
                return CustomReport.GetConfigurationFor(ctx, filepath, true);
            }
            return null;
        }

        /// <summary>
        /// Permet d'obtenir le chemin de la config du format de la facture
        /// </summary>
        /// <date>2021-12-10</date>
        public static CustomReportDesc GetCustomReportDescFromFactureInfo(ContexteMetier Contexte, InfosFacture Infos)
        {
            string name = "";
            // Format number suffix taken from the local NumFormatFacture setting; a value of 2
            // gives "_2".
            string suffixNoFormat = "_" + Contexte.UserParams.LocalComportement.NumFormatFacture;
            string suffixInt = "";

            // International compares the client's country with the emitting store's country when
            // that is known, otherwise with the company's (see InfosFacture.International).
            if (Infos.International())
            {
                suffixInt = "_INT";
            }

            //On test si des mouvements existent dans la facture, alors on sait que c'est une facture tra.
            if (Infos.Type == TypeRecepteurFacture.Client || Infos.Type == TypeRecepteurFacture.Famille)
            {
                // For members and families, any linked movement selects the wholesale format;
                // invoices with sale lines only get the detail format.
                if (Infos.NbMvtMagasin > 0)
                {
                    name = "FACTURE_GROS";
                }
                else
                {
                    name = "FACTURE_DETAIL";
                }
            }
            else if (Infos.Type == TypeRecepteurFacture.Famille)
            {
                name = "FACTURE_DETAIL";
            }
            else
            {
                // Company and store recipients always get the internal format.
                name = "FACTURE_INTERNE";
            }

            // Assembled name, e.g. an international wholesale invoice with format 2 gives
            // "FACTURE_GROS_INT_2"; ObtainFactureFormat lower-cases it before the lookups.
            name = name + suffixInt + suffixNoFormat;

            // The printed stamp is queued before the format is resolved, so it is applied even
            // when no format is found and null is returned.
            SetFacturesPrinted(Contexte, new List<string>() { Infos.NoFacture.ToString() });

            return ObtainFactureFormat(Contexte, name);
        }

        /// <summary>
        /// <para>Obtention des factures sous forme de reports</para>
        /// </summary>
        /// <param name="ctx">Contexte metier</param>
        /// <param name="noFactures">liste de no factures</param>
        /// <param name="library">bibliothèque d'éléments, chargée depuis la base si absente</param>
        /// <returns>tableau de CustomReport</returns>
        public static CustomReports.CustomReport[] GetFacturesReports(ContexteMetier ctx, IEnumerable<string> noFactures, ManagedReports.Elements.EMElementLibrary library = null)
        {
            // A null list returns null. An empty list returns an empty array, because formats then
            // stays empty and no library is loaded.
            if (noFactures == null)
            {
                return null;
            }

            List<CustomReports.CustomReport> listReports = new List<CustomReports.CustomReport>();

            // Maps each format name to the invoice numbers printed with it, so invoices that share
            // a format are built into a single report.
            var formats = new Dictionary<string, List<string>>();
            foreach (var no in noFactures)
            {
                // Each invoice is loaded to read its type and both country names. The
                // Convert.ToInt64 call below requires every number to be numeric text.
                var Facture = LoadFromNoFacture(ctx, no);
                // Print counting runs for each invoice before any report is built: ticket is
                // incremented and, on a reprint, a duplicata row is queued (see CompteTicket).
                CompteTicket(ctx, Convert.ToInt64(no));

                string suffixNoFormat = "_" + ctx.UserParams.LocalComportement.NumFormatFacture;
                // International when the buyer's country text differs from the emitter snapshot's
                // country text, ignoring case. Here the names are compared, not country ids as in
                // InfosFacture.
                string suffixInt = (Facture.GetFactureAcPays().ToLower() != Facture.GetFactureVdPays().ToLower() ? "_INT" : "");

                string name = "";
                // type was stored on first save by EvAvantSauvegarde; any value outside the three
                // known ones throws NotImplementedException.
                switch (Facture.GetFactureType())
                {
                    case TypeFacture.VteDetail:
                        name = "FACTURE_DETAIL";
                        break;
                    case TypeFacture.VteEnGros:
                        name = "FACTURE_GROS";
                        break;
                    case TypeFacture.VteInterne:
                        name = "FACTURE_INTERNE";
                        break;
                    default:
                        throw new NotImplementedException();
                }
                name = name + suffixInt + suffixNoFormat;

                if (!formats.ContainsKey(name))
                {
                    formats.Add(name, new List<string>());
                }
                formats[name].Add(no);
            }

            if (formats.Count > 0)
            {
                // The element library is loaded from the database only when at least one invoice
                // is to be built and the caller did not pass one, so several calls can share a
                // library.
                if (library == null)
                {
                    library = ManagedReports.Elements.EMElementLibrary.CreateFromBdd(ctx);
                }
                foreach (var format in formats)
                {
                    var customReportDesc = ObtainFactureFormat(ctx, format.Key);
                    if (customReportDesc != null)
                    {
                        var report = new CustomReports.CustomReport(customReportDesc);
                        // One report is built for all invoice numbers of the group, in the order
                        // they were given.
                        report.Build(ctx, library, null, format.Value.ToArray());
                        listReports.Add(report);
                    }
                    else
                    {
                        // A format with no configured template aborts the whole call with a
                        // translated message. The printed stamps are written only in the loop
                        // below, so none of the invoices gets stamped, although CompteTicket has
                        // already queued its counts.
                        throw new Exception(LoadPack.Translate("Aucun modèle de document défini pour l'impression des factures !"));
                    }
                }
            }

            //Tag "imprimé" pour chaque facture imprimée
            foreach(var item in formats)
            {
                // One printed-stamp instruction batch is sent per format group.
                SetFacturesPrinted(ctx, item.Value);
            }

            return listReports.ToArray();
        }

        /// <summary>
        /// <para>Obtention de la facture sous forme de report</para>
        /// </summary>
        /// <param name="ctx">Contexte metier</param>
        /// <param name="library">bibliothèque d'éléments, chargée depuis la base si absente</param>
        /// <returns></returns>
        public CustomReports.CustomReport GetFactureReport(ContexteMetier ctx, ManagedReports.Elements.EMElementLibrary library = null)
        {
            // Wraps this invoice's own number. GetFacturesReports returns one report per format,
            // so a single invoice yields at most one report; the first is returned, or null when
            // the array is empty.
            CustomReports.CustomReport[] customReports = GetFacturesReports(ctx, new string[] { Convert.ToString(this.GetFactureNoFacture()) }, library);
            if (customReports.Length != 0)
            {
                return customReports[0];
            }

            return null;
        }

        /// <summary>
        /// Récupère le no de facture de la ligne de vente donnée
        /// </summary>
        /// <param name="ctx">Contexte metier</param>
        /// <param name="no_ligvte">No de la ligne de vente</param>
        /// <param name="IgnoreCanceled">Inclut les lignes de vente déjà facturées depuis l'annulation</param>
        /// <returns></returns>
        public static string GetNoFactureFromLigVte(ContexteMetier ctx, string no_ligvte, bool IgnoreCanceled)
        {
            string no_facture = "";
            string sql = "";

            // With IgnoreCanceled true, only invoices whose t_annulation is false count, so a line
            // whose invoice was cancelled reports "" and can be billed again. With false, any link
            // row counts.
            if(IgnoreCanceled == true)
            {
                sql = string.Format(@"SELECT facture.no_facture FROM ligvtefacture LEFT JOIN facture ON (ligvtefacture.no_facture = facture.no_facture) WHERE t_annulation = false AND no_ligvte = {0}", SqlNo(no_ligvte));
            }
            else
            {
                sql = string.Format(@"SELECT no_facture FROM ligvtefacture WHERE no_ligvte = {0}", SqlNo(no_ligvte));
            }

            // The callback runs once per result row and keeps the last value; "" means no invoice
            // was found.
            ctx.SQLReader(sql, delegate (SQLReaderResult data)
            {
                no_facture = data.DataReader.GetString(0);
            });

            return no_facture;
        }

        /// <summary>
        /// Permet de créer la facture pour la ligne de débit donnée si la ligne de débit n'a pas déjà une facture, construit une facture en retournant celle ci
        /// </summary>
        /// <param name="ctx">Contexte metier</param>
        /// <param name="no_ligvte">No de la ligne de vente à inclure</param>
        /// <param name="NomClient">Le nom du client</param>
        /// <param name="Addr1">L'adresse ligne 1</param>
        /// <param name="Addr2">L'adresse ligne 2</param>
        /// <param name="Addr3">L'adresse ligne 3</param>
        /// <param name="Ville">La ville</param>
        /// <param name="CodePostal">Le code postal</param>
        /// <param name="Pays">Le pays</param>
        /// <param name="RaisonSociale">La raison sociale</param>
        /// <param name="IgnoreCanceled">Inclut les lignes de vente déjà facturées depuis l'annulation</param>
        /// <returns></returns>
        public static MetierFacture CreateOrFacture(ContexteMetier ctx, string no_ligvte, string NomClient, string Addr1, string Addr2, string Addr3, string Ville, string CodePostal, string Pays, string RaisonSociale, bool IgnoreCanceled)
        {
            // An empty or null line number returns null without touching the database.
            if(no_ligvte == null || no_ligvte == "")
            {
                return null;
            }

            // An invoice that already holds the line skips creation. Both paths end by reloading
            // the invoice from its number.
            string no_facture = GetNoFactureFromLigVte(ctx, no_ligvte, IgnoreCanceled);
            ModeFacturationMembre mode = (ModeFacturationMembre)ctx.UserParams.GetValue("FactCliMode");

            if (no_facture == "")
            {
                long no_magasin = 0, no_societe = 0;
                // Reads the store of the sale header and the company that store belongs to. With
                // several rows the last one wins.
                new SQLDirectReader(ctx.Pool, string.Format("SELECT e.no_magasin, m.no_societe FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) WHERE l.no_ligvte = {0}", SqlNo(no_ligvte))).OnData((reader, result) =>
                    {
                        while (result.DataReader.Read())
                        {
                            no_magasin = result.DataReader.GetInt64(0);
                            no_societe = result.DataReader.GetInt64(1);
                        }
                    }).Execute(ctx.ProgressTraitment);

                // Because && binds tighter than ||, this reads: no store, or no company, or (no
                // name and no company name), or empty postcode, city or country. So NomClient ""
                // with RaisonSociale "x" passes the name test. Each failure returns null instead
                // of throwing.
                if (no_magasin == 0 || no_societe == 0 || NomClient == "" && RaisonSociale == "" || CodePostal == "" || Ville == "" || Pays == "")
                {
                    return null;
                }

                MetierFacture MetierFacture = new MetierFacture();
                // Due date is today; the setter strips the time. The address setters trim all
                // fields and lower-case name, postcode, company name and city.
                MetierFacture.SetFactureDateExigibilite(DateTime.Now);
                MetierFacture.SetFactureAcNom(NomClient);
                MetierFacture.SetFactureAcAddr1(Addr1);
                MetierFacture.SetFactureAcAddr2(Addr2);
                MetierFacture.SetFactureAcAddr3(Addr3);
                MetierFacture.SetFactureAcCodePoste(CodePostal);
                MetierFacture.SetFactureAcVille(Ville);
                MetierFacture.SetFactureAcPays(Pays);
                MetierFacture.SetFactureAcRaisonSociale(RaisonSociale);
                // Emitter follows FactCliMode; a stored value outside the enum throws
                // NotImplementedException.
                switch (mode)
                {
                    case ModeFacturationMembre.Societe:
                        MetierFacture.SetFactureNoSocieteE(no_societe);
                        break;
                    case ModeFacturationMembre.Magasin:
                        MetierFacture.SetFactureNoMagasinE(no_magasin);
                        break;
                    default:
                        throw new NotImplementedException();
                }
                // AddLigVte returns null when the line is already on another live invoice or is
                // cancelled. The invoice then has no link and ListCheckData reports code 3, so
                // null is returned below. AddLigVte throws when the line has no billable detail,
                // and that exception is not caught here.
                MetierFacture.AddLigVte(ctx, Convert.ToInt64(no_ligvte));

                // Any validation code, not only code 3, makes the method give up and return null
                // without saving.
                if (MetierFacture.ListCheckData(ctx).Count > 0)
                {
                    return null;
                }

                // Saving triggers EvAvantSauvegarde, which computes the totals, VAT rows, type and
                // emitter snapshot. The new number is read back from the saved object.
                MetierFacture.Sauvegarde(ctx, true);

                no_facture = MetierFacture.GetFactureNoFacture().ToString();
            }

            // The reload yields a fresh object whose link dictionaries and _Type are rebuilt by
            // EvApresLoad.
            return LoadFromNoFacture(ctx, no_facture);
        }

        /// <summary>
        /// Permet de créer la facture pour la ligne de débit donnée si la ligne de débit n'a pas déjà une facture, construit une facture en retournant celle ci
        /// </summary>
        /// <param name="ctx">Contexte metier</param>
        /// <param name="no_ligvte">No de la ligne de vente à inclure</param>
        /// <param name="IgnoreCanceled">Inclut les lignes de vente déjà facturées depuis l'annulation</param>
        /// <param name="no_membre">[facultatif] reprend des données membres donnés</param>
        /// <param name="NomClient">[facultatif] le nom du client</param>
        /// <param name="Addr1">[facultatif] L'adresse ligne 1</param>
        /// <param name="Addr2">[facultatif] L'adresse ligne 2</param>
        /// <param name="Addr3">[facultatif] L'adresse ligne 3</param>
        /// <param name="Ville">[facultatif] La ville</param>
        /// <param name="CodePostal">[facultatif] Le code postal</param>
        /// <param name="Pays">[facultatif] Le pays</param>
        /// <param name="RaisonSociale">[facultatif] La raison sociale</param>
        /// <returns></returns>
        public static MetierFacture CreateOrFacture(ContexteMetier ctx, string no_ligvte, bool IgnoreCanceled, string no_membre = null, string NomClient = null, string Addr1 = null, string Addr2 = null, string Addr3 = null, string Ville = null, string CodePostal = null, string Pays = null, string RaisonSociale = null)
        {
            // Same flow as the overload above, but the recipient is a member and the address is
            // optional.
            if (no_ligvte == null || no_ligvte == "")
            {
                return null;
            }

            string no_facture = GetNoFactureFromLigVte(ctx, no_ligvte, IgnoreCanceled);
            ModeFacturationMembre mode = (ModeFacturationMembre)ctx.UserParams.GetValue("FactCliMode");

            if (no_facture == "")
            {
                long no_magasin = 0, no_societe = 0;
                // Also reads the member linked to the card used on the line. A no_membre passed by
                // the caller takes precedence and is never overwritten by the query.
                new SQLDirectReader(ctx.Pool, string.Format("SELECT c.no_membre, e.no_magasin, m.no_societe FROM ligvte AS l LEFT JOIN carte AS c ON (c.no_carte = l.no_carte) LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) WHERE l.no_ligvte = {0}", SqlNo(no_ligvte))).OnData((reader, result) =>
                {
                    while (result.DataReader.Read())
                    {
                        if (no_membre == null)
                        {
                            no_membre = result.DataReader.GetString(0);
                        }
                        no_magasin = result.DataReader.GetInt64(1);
                        no_societe = result.DataReader.GetInt64(2);
                    }
                }).Execute(ctx.ProgressTraitment);

                // Unlike the overload above, no address field is required here. When name,
                // postcode or city is null or empty, EvAvantSauvegarde fills the whole address
                // from the member, because SetFactureNoMembre set the recipient type to Client.
                if (no_magasin == 0 || no_societe == 0 || no_membre == null)
                {
                    return null;
                }

                MetierFacture MetierFacture = new MetierFacture();
                MetierFacture.SetFactureDateExigibilite(DateTime.Now);
                // Convert.ToInt64 produces the boxed Int64 the setter requires; a boxed int would
                // be rejected with a UEG_Exception.
                MetierFacture.SetFactureNoMembre(Convert.ToInt64(no_membre));
                MetierFacture.SetFactureAcNom(NomClient);
                MetierFacture.SetFactureAcAddr1(Addr1);
                MetierFacture.SetFactureAcAddr2(Addr2);
                MetierFacture.SetFactureAcAddr3(Addr3);
                MetierFacture.SetFactureAcCodePoste(CodePostal);
                MetierFacture.SetFactureAcVille(Ville);
                MetierFacture.SetFactureAcPays(Pays);
                MetierFacture.SetFactureAcRaisonSociale(RaisonSociale);
                switch (mode)
                {
                    case ModeFacturationMembre.Societe:
                        MetierFacture.SetFactureNoSocieteE(no_societe);
                        break;
                    case ModeFacturationMembre.Magasin:
                        MetierFacture.SetFactureNoMagasinE(no_magasin);
                        break;
                    default:
                        throw new NotImplementedException();
                }
                MetierFacture.AddLigVte(ctx, Convert.ToInt64(no_ligvte));

                if (MetierFacture.ListCheckData(ctx).Count > 0)
                {
                    return null;
                }

                MetierFacture.Sauvegarde(ctx, true);

                no_facture = MetierFacture.GetFactureNoFacture().ToString();
            }

            return LoadFromNoFacture(ctx, no_facture);
        }

        /// <summary>
        /// Permet de retourner le no facture du mouvement magasin sélectionné. Si le no facture n'existe pas, créé une facture et retourne le nofacture
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="no_mvtmagasin"></param>
        /// <returns></returns>
        public static string CreateOrReturnNoFactureTra(ContexteMetier ctx, string no_mvtmagasin)
        {
            // A null or empty movement number returns null without any query.
            if (no_mvtmagasin == null || no_mvtmagasin == "")
            {
                return null;
            }

            string no_facture = null;
            // An existing mvtmagasinfacture row for the movement returns its invoice number as
            // text; the query reads only the link table.
            new SQLDirectReader(ctx.Pool,
                string.Format("SELECT no_facture FROM mvtmagasinfacture WHERE no_mvtmagasin = {0}", SqlNo(no_mvtmagasin))
                                ).OnData((reader, result) =>
                                {
                                    while (result.DataReader.Read())
                                    {
                                        no_facture = result.DataReader.GetString(0);
                                    }
                                }).Execute(ctx.ProgressTraitment);

            if (no_facture == null)
            {
                // Two parameters: FactTraMode for transfers between entities and FactTraMembreMode
                // for movement sales to members.
                ModeFacturationTra modeTra = (ModeFacturationTra)ctx.UserParams.GetValue("FactTraMode");
                ModeFacturationTra modeGros = (ModeFacturationTra)ctx.UserParams.GetValue("FactTraMembreMode");
                long no_emet = 0, no_recept = 0;
                bool gros = false;
                // Only creation rows (maj = Create) of the movement are read. Columns 0 and 1 are
                // the sending store and its company, 3 and 4 the linked store and its company, and
                // 5 the member on the movement header.
                string sql = string.Format(@"SELECT mm.no_magasin, mage.no_societe, mm.typeent, mm.no_magasinlien, magr.no_societe, me.no_membre, mm.maj FROM mvtmagasin AS mm LEFT JOIN magasin AS mage ON (mm.no_magasin = mage.no_magasin) LEFT JOIN magasin AS magr ON (mm.no_magasinlien = magr.no_magasin) LEFT JOIN mvtent AS me ON (mm.no_mvtent = me.no_mvtent) WHERE mm.no_mvtmagasin = {0} AND mm.maj = {1}", SqlNo(no_mvtmagasin), (Int32)OpMaj.Create);

                new SQLDirectReader(ctx.Pool, sql).OnData((reader, result) =>
                {
                    while (result.DataReader.Read())
                    {
                        switch ((MetierMvt.TypeRealMvt)result.DataReader.GetInt32(2))
                        {
                            // A stock emission is an internal transfer. The sender bills the
                            // linked store, or the sender's company bills the linked store's
                            // company, depending on FactTraMode.
                            case MetierMvt.TypeRealMvt.EmissionStock:
                                if (modeTra == ModeFacturationTra.Magasin)
                                {
                                    no_emet = result.DataReader.GetInt64(0);
                                    no_recept = result.DataReader.GetInt64(3);
                                }
                                else
                                {
                                    no_emet = result.DataReader.GetInt64(1);
                                    no_recept = result.DataReader.GetInt64(4);
                                }
                                break;
                            // A client sale is billed as wholesale. The emitter follows
                            // FactTraMembreMode, while the recipient is always the member from
                            // column 5.
                            case MetierMvt.TypeRealMvt.VenteClient:
                                gros = true;
                                if (modeGros == ModeFacturationTra.Magasin)
                                {
                                    no_emet = result.DataReader.GetInt64(0);
                                    no_recept = result.DataReader.GetInt64(5);
                                }
                                else
                                {
                                    no_emet = result.DataReader.GetInt64(1);
                                    no_recept = result.DataReader.GetInt64(5);
                                }
                                break;
                        }
                    }
                }).Execute(ctx.ProgressTraitment);

                // Any other movement kind leaves both ids at 0 and returns null, as does a
                // movement without a store, company or member.
                if (no_emet == 0 || no_recept == 0)
                {
                    return null;
                }

                MetierFacture MetierFacture = new MetierFacture();
                MetierFacture.SetFactureDateExigibilite(DateTime.Now);
                // Wholesale invoices take the emitter from modeGros and the member as recipient.
                // Transfer invoices take both sides from modeTra, so both are companies or both
                // are stores.
                if (gros)
                {
                    switch (modeGros)
                    {
                        case ModeFacturationTra.Societe:
                            MetierFacture.SetFactureNoSocieteE(no_emet);
                            break;
                        case ModeFacturationTra.Magasin:
                            MetierFacture.SetFactureNoMagasinE(no_emet);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    MetierFacture.SetFactureNoMembre(no_recept);
                }
                else
                {
                    switch (modeTra)
                    {
                        case ModeFacturationTra.Societe:
                            MetierFacture.SetFactureNoSocieteE(no_emet);
                            MetierFacture.SetFactureNoSociete(no_recept);
                            break;
                        case ModeFacturationTra.Magasin:
                            MetierFacture.SetFactureNoMagasinE(no_emet);
                            MetierFacture.SetFactureNoMagasin(no_recept);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                // Exceptions from AddMvtMagasin, such as an unknown movement number, become a null
                // result.
                try
                {
                    MetierFacture.AddMvtMagasin(ctx, Convert.ToInt64(no_mvtmagasin));
                }
                catch (Exception)
                {
                    return null;
                }

                // Saving computes totals and VAT in EvAvantSauvegarde; the new invoice number is
                // returned as text.
                MetierFacture.Sauvegarde(ctx, true);

                no_facture = MetierFacture.GetFactureNoFacture().ToString();
            }

            return no_facture;
        }

        public static MetierFacture LoadFromNoFacture(ContexteMetier Contexte, string No_Facture)
        {
            // A non-numeric number becomes NULL through SqlNo, so nothing is loaded and the object
            // stays empty.
            MetierFacture MetierFacture = new MetierFacture();
            MetierFacture.Load(Contexte, new ChampWhere("facture", string.Format("facture.no_facture = {0}", SqlNo(No_Facture))));
            return MetierFacture;
        }

        /// <summary>
        /// Récupère la première facture qui en dépend
        /// </summary>
        /// <param name="Contexte"></param>
        /// <param name="No_LigVte"></param>
        /// <returns></returns>
        public static MetierFacture LoadFromNoLigVte(ContexteMetier Contexte, string No_LigVte)
        {
            MetierFacture MetierFacture = new MetierFacture();
            // Only invoices not cancelled that hold the line are searched.
            MetierFacture.Load(Contexte, new ChampWhere("facture", string.Format("facture.no_facture in (SELECT no_facture FROM LigVteFacture WHERE no_ligvte = {0}) AND facture.t_annulation = false", SqlNo(No_LigVte))));
            return MetierFacture;
        }

        #region Annulation Gestion

        /// <summary>
        /// Builds a replacement for an existing invoice. The invoice is loaded with its links, then
        /// CloneNew turns the object into a new one whose rebuilt link indexes still list the
        /// original sale lines and movements.
        /// </summary>
        public static MetierFacture ModifyFromNoFacture(ContexteMetier Contexte, string No_Facture)
        {
            MetierFacture MetierFacture = new MetierFacture();
            MetierFacture.Load(Contexte, new ChampWhere("facture", string.Format("facture.no_facture = {0}", SqlNo(No_Facture))));

            //Mise à jour de la BD interdite
            MetierFacture.CloneNew();
            // Storing the old number in no_last_facture lets AddLigVte and AddMvtMagasin ignore
            // that invoice when checking whether an item is already billed. It also makes
            // ListCheckData skip the sens check. long.Parse throws on a non-numeric number.
            MetierFacture.SetFactureNoLastFacture(long.Parse(No_Facture));
            MetierFacture._Annulation = true;

            return MetierFacture;
        }

        public static MetierFacture ModifyFromNoLigVte(ContexteMetier Contexte, string No_LigVte)
        {
            MetierFacture MetierFacture = new MetierFacture();
            MetierFacture.Load(Contexte, new ChampWhere("facture", string.Format("facture.no_facture in (SELECT no_facture FROM LigVteFacture WHERE no_ligvte = {0}) AND facture.t_annulation = false", SqlNo(No_LigVte))));

            // The number is captured before cloning so the replacement can record which invoice it
            // replaces.
            Int64? no_facture = MetierFacture.GetFactureNoFacture();

            //Mise à jour de la BD interdite
            MetierFacture.CloneNew();
            // When no live invoice holds the line, the number is null. SetFactureNoLastFacture
            // then clears _Annulation, and the next line sets it back to true.
            MetierFacture.SetFactureNoLastFacture(no_facture);
            MetierFacture._Annulation = true;

            return MetierFacture;
        }
        #endregion
        #endregion

        #region Creation Automatique

        public static void AutoCreateAllFactures(ContexteMetier Contexte)
        {
            // All logging of the run goes to a named log scope that the using block closes.
            using (Contexte.UseLog("Facturation auto", true, true))
            {
                ULog Log = Contexte.Logs;
                List<string> nos = new List<string>();
                // Midnight today; every window is computed backward from this day.
                DateTime dateNow = DateTime.Today;

                // Sale-line (debit) invoicing runs only when AutoFactDebit is on; all of its
                // settings come from the FactDebit* user parameters.
                if (Contexte.UserParams.GetBool("AutoFactDebit"))
                {
                    IntervaleFacturation Interval = (IntervaleFacturation)Contexte.UserParams.GetValue("FactDebitInterval");
                    int PaymentDelay = Contexte.UserParams.GetInt32("FactDebitDelay");
                    bool OnlyCredit = Contexte.UserParams.GetBool("FactDebitOnlyCredit");
                    ModeFacturationMembre Mode = (ModeFacturationMembre)Contexte.UserParams.GetValue("FactCliMode");
                    var DoW = (DayOfWeek)Contexte.UserParams.GetValue("FactDebitWeekStart");
                    int DayOfMonth = Contexte.UserParams.GetInt32("FactDebitMonthStart");

                    // Item1 is the window start and Item2 its inclusive end (see
                    // GetDatesWithIntervaleFacturation).
                    Tuple<DateTime, DateTime> dates = GetDatesWithIntervaleFacturation(Interval, dateNow, DoW, DayOfMonth);

                    nos.AddRange(AutoCreateFactDebits(Contexte, dates.Item1, dates.Item2, OnlyCredit, Mode, PaymentDelay));

                    // For daily billing, the previous 59 days are replayed as well, one window
                    // each, so lines missed by earlier runs are picked up. Lines already on a live
                    // invoice are refused by AddLigVte, so replaying an old day creates nothing
                    // for them.
                    if (Interval == IntervaleFacturation.Journaliere)
                    {
                        for (int i = 1; i < 60; i++)
                        {
                            dates = GetDatesWithIntervaleFacturation(Interval, dateNow.AddDays(-i), DoW, DayOfMonth);
                            nos.AddRange(AutoCreateFactDebits(Contexte, dates.Item1, dates.Item2, OnlyCredit, Mode, PaymentDelay));
                        }
                    }
                    Contexte.Logs.Debug("Création de {0} factures de ventes au détail", nos.Count);
                }

                // Internal invoicing runs when AutoFactTra or AutoFactTraNoCoef is on. Both flags
                // are passed to AutoCreateFactTra, which picks its movement filter from the pair.
                List<string> nosFactVteInt = new List<string>();
                bool Tra_AutoFactTraNoCoef = Contexte.UserParams.GetBool("AutoFactTraNoCoef");
                bool Tra_AutoFactTra = Contexte.UserParams.GetBool("AutoFactTra");
                if (Tra_AutoFactTra || Tra_AutoFactTraNoCoef)
                {
                    IntervaleFacturation Interval = (IntervaleFacturation)Contexte.UserParams.GetValue("FactTraInterval");
                    ModeFacturationTra Mode = (ModeFacturationTra)Contexte.UserParams.GetValue("FactTraMode");
                    DayOfWeek DoW = (DayOfWeek)Contexte.UserParams.GetValue("FactTraWeekStart");
                    int DayOfMonth = Contexte.UserParams.GetInt32("FactTraMonthStart");
                    int PaymentDelay = Contexte.UserParams.GetInt32("FactTraDelay");

                    Tuple<DateTime, DateTime> dates = GetDatesWithIntervaleFacturation(Interval, dateNow, DoW, DayOfMonth);

                    // Membre false: only company or store recipients are billed, and movements
                    // whose emitter equals the recipient are skipped.
                    nosFactVteInt.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, Mode, PaymentDelay, false, Tra_AutoFactTra, Tra_AutoFactTraNoCoef));
                    if (Interval == IntervaleFacturation.Journaliere)
                    {
                        for (int i = 1; i < 60; i++)
                        {
                            dates = GetDatesWithIntervaleFacturation(Interval, dateNow.AddDays(-i), DoW, DayOfMonth);
                            nosFactVteInt.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, Mode, PaymentDelay, false, Tra_AutoFactTra, Tra_AutoFactTraNoCoef));
                        }
                    }
                    Contexte.Logs.Debug("Création de {0} factures de ventes internes", nosFactVteInt.Count);
                }

                List<string> nosFactTraMembre = new List<string>();
                if (Contexte.UserParams.GetBool("AutoFactTraMembre"))
                {
                    IntervaleFacturation Interval = (IntervaleFacturation)Contexte.UserParams.GetValue("FactTraMembreInterval");
                    ModeFacturationTra Mode = (ModeFacturationTra)Contexte.UserParams.GetValue("FactTraMembreMode");
                    int PaymentDelay = Contexte.UserParams.GetInt32("FactTraMembreDelay");
                    DayOfWeek DoW = (DayOfWeek)Contexte.UserParams.GetValue("FactTraMembreWeekStart");
                    int DayOfMonth = Contexte.UserParams.GetInt32("FactTraMembreMonthStart");
                    // This overload starts from the current time. Only its date is used, which is
                    // the same day as dateNow.
                    Tuple<DateTime, DateTime> dates = GetDatesWithIntervaleFacturation(Interval, DoW, DayOfMonth);
                    // Membre true selects client-sale movements and bills members. The two
                    // coefficient flags have no effect in that mode.
                    nosFactTraMembre.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, Mode, PaymentDelay, true, false, false));

                    if (Interval == IntervaleFacturation.Journaliere)
                    {
                        for (int i = 1; i < 60; i++)
                        {
                            dates = GetDatesWithIntervaleFacturation(Interval, DateTime.Today.AddDays(-i), DoW, DayOfMonth);
                            nosFactTraMembre.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, Mode, PaymentDelay, true, false, false));
                        }
                    }
                    Contexte.Logs.Debug("Création de {0} factures de ventes en gros", nosFactTraMembre.Count);
                }
                // A summary listing the created invoice numbers is written only when at least one
                // invoice was created.
                if (nos.Count > 0 || nosFactVteInt.Count > 0 || nosFactTraMembre.Count > 0)
                {
                    Log.Info(LoadPack.Translate("Génération automatique de factures"), TypeLogApplicatif.CreateFileandConsole, Contexte.Pool.BaseSchema);
                    if (nos.Count > 0)
                    {
                        Log.Info(LoadPack.StringFormat("Création de {0} factures de ventes au détail : {1}", nos.Count, StringSQL.GenerationINCote(nos)));
                    }
                    if (nosFactVteInt.Count > 0)
                    {
                        Log.Info(LoadPack.StringFormat("Création de {0} factures de ventes internes : {1}", nosFactVteInt.Count, StringSQL.GenerationINCote(nosFactVteInt)));
                    }
                    if (nosFactTraMembre.Count > 0)
                    {
                        Log.Info(LoadPack.StringFormat("Création de {0} factures de ventes en gros : {1}", nosFactTraMembre.Count, StringSQL.GenerationINCote(nosFactTraMembre)));
                    }
                }
            }
        }

        /// <summary>
        /// Génère les factures pour les débits de l'intervale précisée.
        /// </summary>
        /// <param name="Contexte">Le contexte.</param>
        /// <param name="Debut">Le début de l'intervale.</param>
        /// <param name="Fin">La fin de l'intervale.</param>
        /// <param name="OnlyCredit"><c>true</c> pour ne prendre en compte que les ventes qui ont un paiement en crédit.</param>
        /// <param name="Mode">Calcule les factures par membre ou famille.</param>
        /// <param name="PaymentDelay">Le nombre de jours avant l'inclusion d'une facture dans une relance automatique.</param>
        /// <returns>La liste des factures créées.</returns>
        public static List<string> AutoCreateFactDebits(ContexteMetier Contexte, DateTime Debut, DateTime Fin, bool OnlyCredit, ModeFacturationMembre Mode, int PaymentDelay)
        {
            DateTime now = DateTime.Now;
            // A window that has not finished yet returns nothing, so current-period sales wait for
            // a later run.
            if (Fin > now)
            {
                return new List<string>();
            }

            // Lines are grouped by (family id, emitter id) when the member's family has a positive
            // flag, otherwise by (member id, emitter id). Each group becomes one invoice.
            Dictionary<Tuple<long, long>, List<long>> debitsForFamille = new Dictionary<Tuple<long, long>, List<long>>();
            Dictionary<Tuple<long, long>, List<long>> debitsForMembre = new Dictionary<Tuple<long, long>, List<long>>();

            //retourne ligvte, membre, familleclient, flag, noentity
            StringBuilder sql = new StringBuilder();
            // Result columns: 0 line number, 1 member, 2 family, 3 whether the family flag is
            // positive, 4 emitter id (the store of the sale, or that store's company depending on
            // Mode).
            sql.Append("SELECT l.no_ligvte, me.no_membre, me.no_familleclient, f.flag > 0, ");
            if (Mode == ModeFacturationMembre.Magasin)
            {
                sql.Append("e.no_magasin ");
            }
            else
            {
                sql.Append("mag.no_societe ");
            }
            sql.Append("FROM entvte AS e LEFT JOIN ligvte AS l ON (l.no_entvte = e.no_entvte) LEFT JOIN carte AS c ON (l.no_carte = c.no_carte) ");
            sql.Append("LEFT JOIN detvte AS d ON (l.no_ligvte = d.no_ligvte)");

            // The magasin join is needed only in company mode, where the emitter column comes from
            // mag.no_societe.
            if (Mode == ModeFacturationMembre.Societe)
            {
                sql.Append("LEFT JOIN magasin AS mag ON (e.no_magasin = mag.no_magasin) ");
            }

            sql.Append("LEFT JOIN membre AS me ON (c.no_membre = me.no_membre) LEFT JOIN familleclient AS f ON (me.no_familleclient = f.no_familleclient) ");

            // Credit-only mode joins the payment splits and payments so that the WHERE and HAVING
            // clauses below can require a credit payment.
            if (OnlyCredit)
            {
                sql.Append("LEFT JOIN modreg AS m ON (l.no_ligvte = m.no_ligvte) LEFT JOIN reglement AS r ON (m.no_reglement = r.no_reglement)");
            }

            // Keeps lines that are neither cancelled nor cancelling another line, dated inside the
            // window (both ends included), sold with a card, and without the FactureIsCanceled
            // flag bit.
            sql.AppendFormat(" WHERE (not l.annulation AND l.no_ligvteann is null) and e.date_vte >= '{0}' AND e.date_vte <= '{1}' " +
                                    "AND c.no_carte IS NOT NULL AND l.flag & {2} != {2} ",
                                    StringSQL.FormatSQLDate(Debut), StringSQL.FormatSQLDate(Fin), (long)LigFlags.FactureIsCanceled);

            if (OnlyCredit)
            {
                // Both credit flag bits must be set on the payment.
                sql.AppendFormat("AND r.flag & {0} = {0} AND r.flag & {1} = {1} ", (long)ModValFlags.PaymentCrédit, (long)ModValFlags.TypePaiementCrédit);
            }
            // GROUP BY collapses the fan-out of the detail and payment joins to one row per line.
            // HAVING then requires at least one detail row, plus at least one payment split in
            // credit mode.
            sql.Append("GROUP BY l.no_ligvte, me.no_membre, me.no_familleclient, f.flag > 0");
            if (Mode == ModeFacturationMembre.Magasin)
            {
                sql.Append(", e.no_magasin ");
            }
            else
            {
                sql.Append(", mag.no_societe ");
            }

            if (OnlyCredit)
            {
                sql.AppendFormat("HAVING COUNT(m.no_modreg) > 0 AND COUNT(d.no_detvte) > 0");
            }
            else
            {
                sql.AppendFormat("HAVING COUNT(d.no_detvte) > 0");
            }

            SQLDirectReader reader = new SQLDirectReader(Contexte.Pool, sql.ToString());
            reader.DatasTraitment += (Reader, SqlDataResult) =>
            {
                while (SqlDataResult.DataReader.Read())
                {
                    // isFamille chooses the grouping key: column 2 (family) when true, column 1
                    // (member) otherwise.
                    bool isFamille = SqlDataResult.DataReader.GetBoolean(3);
                    long no_ligvte = SqlDataResult.DataReader.GetInt64(0);
                    long noEntity = SqlDataResult.DataReader.GetInt64(4);

                    if (isFamille)
                    {
                        Tuple<long, long> key = new Tuple<long, long>(SqlDataResult.DataReader.GetInt64(2), noEntity);
                        if (debitsForFamille.ContainsKey(key))
                        {
                            debitsForFamille[key].Add(no_ligvte);
                        }
                        else
                        {
                            List<long> t = new List<long>();
                            t.Add(no_ligvte);
                            debitsForFamille.Add(key, t);
                        }
                    }
                    else
                    {
                        Tuple<long, long> key = new Tuple<long, long>(SqlDataResult.DataReader.GetInt64(1), noEntity);
                        if (debitsForMembre.ContainsKey(key))
                        {
                            debitsForMembre[key].Add(no_ligvte);
                        }
                        else
                        {
                            List<long> t = new List<long>();
                            t.Add(no_ligvte);
                            debitsForMembre.Add(key, t);
                        }
                    }
                }
            };
            reader.Execute(Contexte.ProgressTraitment);

            List<string> ret = new List<string>();
            // Family invoices are built first, then member invoices, each with the emitter column
            // that Mode selects.
            foreach (var item in debitsForFamille)
            {
                bool factCreated = false;
                MetierFacture MetierFacture = new MetierFacture();
                MetierFacture.SetFactureNoFamilleClient(item.Key.Item1);
                if (Mode == ModeFacturationMembre.Magasin)
                {
                    MetierFacture.SetFactureNoMagasinE(item.Key.Item2);
                }
                else
                {
                    MetierFacture.SetFactureNoSocieteE(item.Key.Item2);
                }

                foreach (var no in item.Value)
                {
                    // A refused line returns null. The invoice is saved only when at least one
                    // line was accepted. AddLigVte throws for a line without billable detail, and
                    // that exception leaves this method.
                    if (MetierFacture.AddLigVte(Contexte, no) != null)
                    {
                        factCreated = true;
                    }
                }

                if (factCreated)
                {
                    // Family invoices fall due PaymentDelay days after the window end; member
                    // invoices below fall due PaymentDelay days after now.
                    MetierFacture.SetFactureDateExigibilite(Fin.AddDays(PaymentDelay));
                    MetierFacture.SetFactureNote(Contexte.UserParams.GetString("FactDebitNote"));
                    MetierFacture.Sauvegarde(Contexte, true);
                    // The label has the same layout as GetFactureNumero: year, the low 14 bits of
                    // codefacture on 4 digits, and the high part on 6. For example, codefacture
                    // 81925 = 5 × 16384 + 5 gives "<year>-0005-000005".
                    ret.Add(string.Format("{0}-{1:0000}-{2:000000}", MetierFacture.GetFactureDateCreation().Year, MetierFacture.GetFactureCodeFacture() & 0x3FFF, MetierFacture.GetFactureCodeFacture() >> 14));
                }
            }
            foreach (var item in debitsForMembre)
            {
                bool factCreated = false;
                MetierFacture MetierFacture = new MetierFacture();
                MetierFacture.SetFactureNoMembre(item.Key.Item1);
                if (Mode == ModeFacturationMembre.Magasin)
                {
                    MetierFacture.SetFactureNoMagasinE(item.Key.Item2);
                }
                else
                {
                    MetierFacture.SetFactureNoSocieteE(item.Key.Item2);
                }

                foreach (var no in item.Value)
                {
                    if (MetierFacture.AddLigVte(Contexte, no) != null)
                    {
                        factCreated = true;
                    }
                }

                if (factCreated)
                {
                    MetierFacture.SetFactureDateExigibilite(now.AddDays(PaymentDelay));
                    MetierFacture.SetFactureNote(Contexte.UserParams.GetString("FactDebitNote"));
                    MetierFacture.Sauvegarde(Contexte, true);
                    ret.Add(string.Format("{0}-{1:0000}-{2:000000}", MetierFacture.GetFactureDateCreation().Year, MetierFacture.GetFactureCodeFacture() & 0x3FFF, MetierFacture.GetFactureCodeFacture() >> 14));
                }
            }

            return ret;
        }

        public static List<string> AutoCreateFactTra(ContexteMetier Contexte, DateTime Debut, DateTime Fin, ModeFacturationTra Mode, int PaymentDelay, bool Membre, bool AutoFactVteInt, bool AutoFactTraNoCoef)
        {
            // With member billing and both internal-billing flags off, there is nothing to select.
            if (!Membre && !AutoFactTraNoCoef && !AutoFactVteInt)
            {   //En cas de paramétrage invalide (aucune facturation activée), on évite le traitement
                return new List<string>();
            }

            DateTime traitmentStart = DateTime.Now;
            // A window that has not finished yet returns nothing; traitmentStart is also the base
            // for the due date.
            if (Fin > traitmentStart)
            {
                return new List<string>();
            }

            // Movements are split into two dictionaries, regular invoices and credit documents,
            // each keyed by (recipient id, emitter id). One pair can therefore get two separate
            // documents.
            Dictionary<Tuple<long, long>, List<long>> traForEntityFacture = new Dictionary<Tuple<long, long>, List<long>>();
            Dictionary<Tuple<long, long>, List<long>> traForEntityAvoir = new Dictionary<Tuple<long, long>, List<long>>();

            StringBuilder sql = new StringBuilder();
            // Column 0 is the recipient and column 1 the emitter. For company transfers these are
            // the linked store's company and the sending store's company; for store transfers, the
            // linked store and the sending store. For member billing they are the member and the
            // sending store or its company.
            if (!Membre)
            {
                if (Mode == ModeFacturationTra.Societe)
                {
                    sql.AppendFormat("SELECT mag.no_societe, mage.no_societe ", MetierMvt.TypeUniversalMvt.EmissionRet);
                }
                else
                {
                    sql.AppendFormat("SELECT m.no_magasinlien, m.no_magasin ", MetierMvt.TypeUniversalMvt.EmissionRet);
                }
            }
            else
            {
                if (Mode == ModeFacturationTra.Societe)
                {
                    sql.Append("SELECT me.no_membre, mag.no_societe");
                }
                else
                {
                    sql.Append("SELECT me.no_membre, m.no_magasin");
                }
            }

            // Columns 2 to 4: movement number, soustype and typeent, used below for grouping and
            // for the credit split.
            sql.Append(", m.no_mvtmagasin, m.soustype, m.typeent  ");
            sql.Append("FROM mvtmagasin AS m ");
            if (Membre)
            {
                sql.Append("LEFT JOIN mvtent AS me ON (m.no_mvtent = me.no_mvtent) ");
                if (Mode == ModeFacturationTra.Societe)
                {
                    sql.Append("LEFT JOIN magasin AS mag ON (m.no_magasin = mag.no_magasin) ");
                }
            }
            else
            {
                if (Mode == ModeFacturationTra.Societe)
                {
                    sql.Append("LEFT JOIN magasin AS mag ON (m.no_magasinlien = mag.no_magasin) ");
                    sql.Append("LEFT JOIN magasin AS mage ON (m.no_magasin = mage.no_magasin) ");
                }
            }

            sql.Append(" LEFT JOIN mvtmagasinfacture AS mmf ON(mmf.no_mvtmagasin = m.no_mvtmagasin) LEFT JOIN facture AS f ON(mmf.no_facture = f.no_facture) ");

            // Window on datevaleur, both ends included; only creation rows (maj = Create) of
            // movements not cancelled.
            sql.AppendFormat("WHERE datevaleur >= '{0}' AND datevaleur <= '{1}' AND maj = {2} AND annulation = false ",
                                    StringSQL.FormatSQLDate(Debut), StringSQL.FormatSQLDate(Fin), (long)OpMaj.Create);
            if (Membre)
            {
                // Member mode: client sales only, not yet on a live invoice. A movement whose
                // soustype low byte is 0xFF is kept only when exactly one linked reference
                // movement, itself cancelled, is on a live invoice.
                sql.AppendFormat("AND typeent = {0} ", (long)MetierMvt.TypeRealMvt.VenteClient);
                sql.Append("AND (SELECT COUNT(*) FROM facture LEFT JOIN mvtmagasinfacture USING(no_facture) WHERE facture.t_annulation = false AND mvtmagasinfacture.no_mvtmagasin = m.no_mvtmagasin) = 0 "
                            + " AND ((soustype & x'FF'::integer) <> x'FF'::integer OR "
                            + "  ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) "
                            + "    FROM mvtmagasinlien AS maglien "
                            + "    LEFT JOIN mvtmagasin AS m1  ON (m1.no_mvtmagasin = maglien.no_mvtmagasinref and m1.annulation) "
                            + "    LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m1.no_mvtmagasin) "
                            + "    LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) "
                            + "    WHERE m.no_mvtmagasin = maglien.no_mvtmagasinvers and facture.t_annulation = false) = 1))");
            }
            else
            {
                // Both internal flags on: stock emissions whose soustype is not 0x402000, plus
                // movements of the TransfertSocieteEtMagasin subtype, with the same live-invoice
                // and 0xFF rules as member mode. The three branches differ only in the 0x1000 bit
                // test.
                if (AutoFactVteInt && AutoFactTraNoCoef)
                {
                    sql.AppendFormat(" AND (SELECT COUNT(*) FROM facture LEFT JOIN mvtmagasinfacture USING(no_facture) WHERE facture.t_annulation = false AND mvtmagasinfacture.no_mvtmagasin = m.no_mvtmagasin) = 0 AND "
                                    + " ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND "
                                    + " ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND "
                                    + " ((soustype & x'FF'::integer) <> x'FF'::integer OR "
                                    + "  ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) "
                                    + "    FROM mvtmagasinlien AS maglien "
                                    + "    LEFT JOIN mvtmagasin AS m1 ON (m1.no_mvtmagasin = maglien.no_mvtmagasinref and m1.annulation) "
                                    + "    LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m1.no_mvtmagasin) "
                                    + "    LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) "
                                    + "    WHERE m.no_mvtmagasin = maglien.no_mvtmagasinvers and facture.t_annulation = false) = 1))", (int)MetierMvt.TypeRealMvt.EmissionStock, 0x402000, (int)MetierMvt.TypeUniversalMvt.TransfertSocieteEtMagasin);
                }
                else if (AutoFactTraNoCoef)
                {
                    // AutoFactTraNoCoef alone: emissions with the 0x1000 soustype bit clear.
                    sql.AppendFormat(" AND (SELECT COUNT(*) FROM facture LEFT JOIN mvtmagasinfacture USING(no_facture) WHERE facture.t_annulation = false AND mvtmagasinfacture.no_mvtmagasin = m.no_mvtmagasin) = 0 AND "
                                    + " ((m.typeent = {0} and m.soustype <> {1} and (soustype & x'1000'::integer) <> x'1000'::integer) or (m.soustype = {2})) AND "
                                    + " ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND "
                                    + " ((soustype & x'FF'::integer) <> x'FF'::integer OR "
                                    + "  ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) "
                                    + "    FROM mvtmagasinlien AS maglien "
                                    + "    LEFT JOIN mvtmagasin AS m1 ON (m1.no_mvtmagasin = maglien.no_mvtmagasinref and m1.annulation) "
                                    + "    LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m1.no_mvtmagasin) "
                                    + "    LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) "
                                    + "    WHERE m.no_mvtmagasin = maglien.no_mvtmagasinvers and facture.t_annulation = false) = 1))", (int)MetierMvt.TypeRealMvt.EmissionStock, 0x402000, (int)MetierMvt.TypeUniversalMvt.TransfertSocieteEtMagasin);
                }
                else
                {
                    // AutoFactTra alone: emissions with the 0x1000 soustype bit set.
                    sql.AppendFormat(" AND (SELECT COUNT(*) FROM facture LEFT JOIN mvtmagasinfacture USING(no_facture) WHERE facture.t_annulation = false AND mvtmagasinfacture.no_mvtmagasin = m.no_mvtmagasin) = 0 AND "
                                    + " ((m.typeent = {0} and m.soustype <> {1} and (soustype & x'1000'::integer) = x'1000'::integer) or (m.soustype = {2})) AND "
                                    + " ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND "
                                    + "((soustype & x'FF'::integer) <> x'FF'::integer OR  ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) "
                                    + "   FROM mvtmagasinlien AS maglien "
                                    + "   LEFT JOIN mvtmagasin AS m1 ON (m1.no_mvtmagasin = maglien.no_mvtmagasinref and m1.annulation) "
                                    + "   LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m1.no_mvtmagasin) "
                                    + "   LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) "
                                    + "   WHERE m.no_mvtmagasin = maglien.no_mvtmagasinvers and facture.t_annulation = false) = 1))", (int)MetierMvt.TypeRealMvt.EmissionStock, 0x402000, (int)MetierMvt.TypeUniversalMvt.TransfertSocieteEtMagasin);
                }
            }

            // The callback runs once per result row.
            Contexte.SQLReader(sql.ToString(), SqlDataResult =>
            {
                long noFact = SqlDataResult.DataReader.GetInt64(0);
                long noFrom = SqlDataResult.DataReader.GetInt64(1);
                // For transfers, rows where recipient equals emitter are skipped, so an entity
                // never bills itself. Member rows are always kept.
                if (noFact != noFrom || Membre)
                {
                    Tuple<long, long> key = new Tuple<long, long>(noFact, noFrom);
                    int soustype = SqlDataResult.DataReader.GetInt32(3);
                    int typeEnt = SqlDataResult.DataReader.GetInt32(4);

                    // Credit group: soustype low byte 0xFF, or soustype exactly 0x802000 or
                    // 0x402000. Every other movement goes on a regular invoice.
                    if ((soustype & 0xff) == 0xff || soustype == 0x802000 || soustype == 0x402000)
                    {
                        if (traForEntityAvoir.ContainsKey(key))
                        {
                            traForEntityAvoir[key].Add(SqlDataResult.DataReader.GetInt64(2));
                        }
                        else
                        {
                            List<long> t = new List<long>();
                            t.Add(SqlDataResult.DataReader.GetInt64(2));
                            traForEntityAvoir.Add(key, t);
                        }
                    }
                    else
                    {
                        if (traForEntityFacture.ContainsKey(key))
                        {
                            traForEntityFacture[key].Add(SqlDataResult.DataReader.GetInt64(2));
                        }
                        else
                        {
                            List<long> t = new List<long>();
                            t.Add(SqlDataResult.DataReader.GetInt64(2));
                            traForEntityFacture.Add(key, t);
                        }
                    }
                }
            });

            List<string> Locret = new List<string>();
            // Regular invoices are created before credit documents; both use the run start as the
            // due-date base.
            Locret.AddRange(CreateFacture(Contexte, Membre, Mode, traitmentStart, PaymentDelay, traForEntityFacture));
            Locret.AddRange(CreateFacture(Contexte, Membre, Mode, traitmentStart, PaymentDelay, traForEntityAvoir));

            return Locret;
        }

        /// <summary>
        /// Turns each (recipient, emitter) group into one saved invoice and returns the labels of
        /// those created. Groups where no movement could be linked produce nothing.
        /// </summary>
        private static List<string> CreateFacture(ContexteMetier Contexte, bool Membre, ModeFacturationTra Mode, DateTime traitmentStart, int PaymentDelay, Dictionary<Tuple<long, long>, List<long>> traForEntity)
        {
            List<string> Locret = new List<string>();
            foreach (var item in traForEntity)
            {
                MetierFacture MetierFacture = new MetierFacture();

                // Transfers put the recipient in the company or store column according to Mode;
                // member billing always uses the member column.
                if (!Membre)
                {
                    if (Mode == ModeFacturationTra.Societe)
                    {
                        MetierFacture.SetFactureNoSociete(item.Key.Item1);
                    }
                    else
                    {
                        MetierFacture.SetFactureNoMagasin(item.Key.Item1);
                    }
                }
                else
                {
                    MetierFacture.SetFactureNoMembre(item.Key.Item1);
                }

                // The emitter column always follows Mode, in both member and transfer billing.
                if (Mode == ModeFacturationTra.Societe)
                {
                    MetierFacture.SetFactureNoSocieteE(item.Key.Item2);
                }
                else
                {
                    MetierFacture.SetFactureNoMagasinE(item.Key.Item2);
                }

                bool factCreated = false;
                foreach (var no in item.Value)
                {
                    // AddMvtMagasin returns null for movements already on a live invoice or of a
                    // kind that is not billed, and throws for an unknown number.
                    if (MetierFacture.AddMvtMagasin(Contexte, no) != null)
                    {
                        factCreated = true;
                    }
                }

                if (factCreated)
                {
                    // Due date is the run's start date plus PaymentDelay days.
                    MetierFacture.SetFactureDateExigibilite(traitmentStart.Date.AddDays(PaymentDelay));
                    if (Membre)
                    {
                        // The invoice note comes from FactTraMembreNote or FactTraNote;
                        // SetFactureNote trims it.
                        MetierFacture.SetFactureNote(Contexte.UserParams.GetString("FactTraMembreNote"));
                    }
                    else
                    {
                        MetierFacture.SetFactureNote(Contexte.UserParams.GetString("FactTraNote"));
                    }

                    MetierFacture.Sauvegarde(Contexte, true);
                    Locret.Add(string.Format("{0}-{1:0000}-{2:000000}", MetierFacture.GetFactureDateCreation().Year, MetierFacture.GetFactureCodeFacture() & 0x3FFF, MetierFacture.GetFactureCodeFacture() >> 14));
                }
            }
            return Locret;
        }

        public static string RetourSQlMvtBon
            (DateTime Debut, DateTime Fin, bool Membre, bool AutoFactVteInt, bool AutoFactTraNoCoef)
        {
            // Builds, without running it, a query that lists the movement numbers eligible for
            // billing in a window. The left join to mvtmagasinlien can return a movement once per
            // link row.
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT no_mvtmagasin ");
            sql.Append("FROM mvtmagasin LEFT JOIN mvtmagasinlien AS maglien ON (maglien.no_mvtmagasinvers = mvtmagasin.no_mvtmagasin) ");
            sql.AppendFormat("WHERE maj = {0} AND annulation = false ", (long)OpMaj.Create);
            sql.AppendFormat("AND datevaleur >= '{0}' AND datevaleur <= '{1}' ",
                                StringSQL.FormatSQLDate(Debut), StringSQL.FormatSQLDate(Fin));
            if (Membre)
            {
                // Member mode: client sales with the 0x2000 soustype bit clear. A 0xFF low byte
                // additionally requires a linked reference movement that is on a live invoice.
                sql.AppendFormat("AND typeent = {0} AND (soustype & x'2000'::integer) <> x'2000'::integer ", (long)MetierMvt.TypeRealMvt.VenteClient);
                sql.Append("AND ((soustype & x'FF'::integer) <> x'FF'::integer OR "
                            + "  ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN "
                            + "     (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) "
                            + "      WHERE facture.t_annulation = false)))");
            }
            else
            {
                //Chercher bons en sanitant le soustype
                if (AutoFactVteInt && AutoFactTraNoCoef)
                {
                    // Both internal flags on: stock emissions with the 0x2000 bit clear, with the
                    // same reference rule for the 0xFF low byte.
                    sql.AppendFormat("AND typeent = {0} AND (soustype & x'2000'::integer) <> x'2000'::integer ", (long)MetierMvt.TypeRealMvt.EmissionStock);
                    sql.Append("AND ((soustype & x'FF'::integer) <> x'FF'::integer OR "
                                + "  ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN "
                                + "     (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) "
                                + "      WHERE facture.t_annulation = false)))");
                }
                else
                {
                    // no3 holds the 0x1000 bit test, clear for AutoFactTraNoCoef and set
                    // otherwise. A movement with the 0xFF low byte also passes when its reference
                    // movement is on a live invoice.
                    string no3 = "";
                    if (AutoFactTraNoCoef)
                    {
                        no3 = string.Format("((soustype & x'1000'::integer) <> x'1000'::integer OR "
                                + "  ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN "
                                + "     (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) "
                                + "      WHERE facture.t_annulation = false))) ");
                    }
                    else
                    {
                        no3 = string.Format("((soustype & x'1000'::integer) = x'1000'::integer OR "
                                + "  ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN "
                                + "     (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) "
                                + "      WHERE facture.t_annulation = false))) ");
                    }
                    sql.AppendFormat(" AND typeent = {0} AND {1} ",
                               (long)MetierMvt.TypeRealMvt.EmissionStock,
                               no3);
                }
            }

            return sql.ToString();
        }

        public static List<string> GenerateFacturesMembre(
            ContexteMetier Contexte
            , int PaymentDelay
            , Dictionary<Tuple<long, long>, List<long>> Tras
            , ModeFacturationTra Mode)
        {
            // One invoice per (member, emitter) key from the listed sale lines, emitter kind from
            // Mode. It is due PaymentDelay days after now and gets no note.
            List<string> Locret = new List<string>();
            foreach (var item in Tras)
            {
                MetierFacture MetierFacture = new MetierFacture();
                MetierFacture.SetFactureNoMembre(item.Key.Item1);
                if (Mode == ModeFacturationTra.Magasin)
                    MetierFacture.SetFactureNoMagasinE(item.Key.Item2);
                else
                    MetierFacture.SetFactureNoSocieteE(item.Key.Item2);

                bool factCreated = false;
                foreach (var no in item.Value)
                {
                    // Lines refused by AddLigVte are skipped; a group where all lines are refused
                    // is not saved.
                    if (MetierFacture.AddLigVte(Contexte, no) != null)
                        factCreated = true;
                }

                if (factCreated)
                {
                    MetierFacture.SetFactureDateExigibilite(DateTime.Now.AddDays(PaymentDelay));
                    MetierFacture.Sauvegarde(Contexte, true);
                    Locret.Add(string.Format("{0}-{1:0000}-{2:000000}", MetierFacture.GetFactureDateCreation().Year, MetierFacture.GetFactureCodeFacture() & 0x3FFF, MetierFacture.GetFactureCodeFacture() >> 14));
                }
            }
            return Locret;
        }

        public static List<string> GenerateFacturesTra(
            ContexteMetier Contexte
            , int PaymentDelay
            , IEnumerable<SaisieFactureArgsTra> Tras
            , ModeFacturationTra Mode)
        {
            List<string> Locret = new List<string>();
            foreach (var item in Tras)
            {
                MetierFacture MetierFacture = new MetierFacture();
                // Store and company recipients: both sides follow ModeTra, so a company mode gives
                // company to company and a store mode gives store to store.
                if( item.Type == TypeRecepteurFacture.Magasin || item.Type == TypeRecepteurFacture.Societe)
                {
                    if (item.ModeTra == ModeFacturationTra.Societe)
                    {
                        MetierFacture.SetFactureNoSociete(item.NoRecept);
                        MetierFacture.SetFactureNoSocieteE(item.NoEmet);
                    }
                    else
                    {
                        MetierFacture.SetFactureNoMagasin(item.NoRecept);
                        MetierFacture.SetFactureNoMagasinE(item.NoEmet);
                    }
                }
                else
                {
                    // Member and family recipients: only the emitter follows ModeTra. Client bills
                    // the member column; any other type bills the family column.
                    if (item.ModeTra == ModeFacturationTra.Societe)
                        MetierFacture.SetFactureNoSocieteE(item.NoEmet);
                    else
                        MetierFacture.SetFactureNoMagasinE(item.NoEmet);

                    if (item.Type == TypeRecepteurFacture.Client)
                        MetierFacture.SetFactureNoMembre(item.NoRecept);
                    else
                        MetierFacture.SetFactureNoFamilleClient(item.NoRecept);
                }

                bool factCreated = false;
                foreach (var no in item.Nos)
                {
                    // long.Parse throws on a non-numeric entry, which stops the whole batch;
                    // movements refused by AddMvtMagasin are skipped.
                    if (MetierFacture.AddMvtMagasin(Contexte, long.Parse(no)) != null)
                        factCreated = true;
                }

                if (factCreated)
                {
                    // Due date is today's date plus PaymentDelay days.
                    MetierFacture.SetFactureDateExigibilite(DateTime.Now.Date.AddDays(PaymentDelay));
                    MetierFacture.Sauvegarde(Contexte, true);
                    Locret.Add(string.Format("{0}-{1:0000}-{2:000000}", MetierFacture.GetFactureDateCreation().Year, MetierFacture.GetFactureCodeFacture() & 0x3FFF, MetierFacture.GetFactureCodeFacture() >> 14));
                }
            }
            return Locret;
        }

        public static Tuple<DateTime, DateTime> GetDatesWithIntervaleFacturation(IntervaleFacturation Interval, DayOfWeek DoW, int DayOfMonth)
        {
            // Starts from the current time; only its date matters in the overload below.
            return GetDatesWithIntervaleFacturation(Interval, DateTime.Now, DoW, DayOfMonth);
        }

        public static Tuple<DateTime, DateTime> GetDatesWithIntervaleFacturation(IntervaleFacturation Interval, DateTime PeriodEnd, DayOfWeek DoW, int DayOfMonth)
        {
            // Only the date part of PeriodEnd counts. The value returned first (held in Fin) is
            // the window start at 00:00:00; the second (held in Debut) is the inclusive end at
            // 23:59:59.
            DateTime now = PeriodEnd.Date;
            DateTime Fin = new DateTime();
            DateTime Debut = now;
            switch (Interval)
            {
                case IntervaleFacturation.Hebdomadaire:
                    // Weekly: with D the date GetPrevDateForDay returns for DoW, the window runs
                    // from D minus 7 days at 00:00 to D at 23:59:59.
                    Debut = Debut.GetPrevDateForDay(DoW);
                    Fin = Debut.AddDays(-7);
                    Debut = Debut.AddDays(1);
                    Debut = Debut.AddSeconds(-1);
                    break;
                case IntervaleFacturation.Journaliere:
                    // Daily: a run on day N gives day N-1 from 00:00:00 to 23:59:59.
                    Debut = Debut.AddSeconds(-1);
                    Fin = now.AddDays(-1);
                    break;
                case IntervaleFacturation.Mensuelle:
                    // Monthly: when DayOfMonth is still ahead in the current month, the anchor
                    // moves to the last day of the previous month.
                    if (DayOfMonth > Debut.Day)
                    {
                        Debut = Debut.FirstDayOfMonth();
                        Debut = Debut.AddDays(-1);
                    }
                    int nbrDays = DateTime.DaysInMonth(Debut.Year, Debut.Month);
                    // A DayOfMonth beyond the anchor month's length is clamped. For example,
                    // DayOfMonth 31 with a 28-day anchor month ends the window on the 28th.
                    // Otherwise the boundary is the first of the month plus DayOfMonth days.
                    if (nbrDays < DayOfMonth)
                    {
                        Debut = Debut.FirstDayOfMonth();
                        Debut = Debut.AddDays(nbrDays);
                    }
                    else
                    {
                        Debut = Debut.FirstDayOfMonth();
                        Debut = Debut.AddDays(DayOfMonth);
                    }
                    // The start is one month before the boundary and the end one second before it.
                    // A run on the 20th with DayOfMonth 15 gives the 16th of the previous month at
                    // 00:00 to the 15th at 23:59:59. A run on the 10th instead ends the window on
                    // the previous month's 15th.
                    Fin = Debut.AddMonths(-1);
                    Debut = Debut.AddSeconds(-1);
                    break;
                default:
                    throw new NotImplementedException();
            }

            return new Tuple<DateTime, DateTime>(Fin, Debut);
        }
        #endregion

        #region Test
        /// <summary>
        /// Retourne la liste des factures qui n'ont pas été imprimées.
        /// </summary>
        /// <param name="Contexte">Contexte.</param>
        /// <param name="WantedTypes">Types de destinataires de factures recherchés.</param>
        /// <param name="NoMagasinE">Restreint la liste à un magasin émetteur.</param>
        /// <param name="NoSocieteE">Restreint la liste à une société émettrice.</param>
        /// <returns>Liste d'informations sur les factures non imprimées.</returns>
        public static List<InfosFacture> GetFacturesNotPrintedForType(ContexteMetier Contexte, TypeRecepteurFacture[] WantedTypes, string NoMagasinE, string NoSocieteE)
        {
            // One InfosFacture per unprinted invoice, filled in two passes: the invoice query,
            // then one query per recipient kind for the client's country and mail.
            List<InfosFacture> noFacts = new List<InfosFacture>();

            StringBuilder sql = new StringBuilder();
            // Columns: 0 number, 1 to 4 the four recipient ids, 5 the emitting company's country,
            // 6 the emitting store's country, 7 the number of linked movements.
            sql.Append("SELECT f.no_facture, f.no_familleclient, f.no_membre, f.no_societe, f.no_magasin, se.no_pays, me.no_pays, COUNT(mvt.no_mvtmagasin) FROM facture AS f ");
            sql.Append("LEFT JOIN societe AS se ON (f.no_societee = se.no_societe) ");
            sql.Append("LEFT JOIN magasin AS me ON (me.no_magasin = f.no_magasine) ");
            sql.Append("LEFT JOIN mvtmagasinfacture AS mvt ON (mvt.no_facture = f.no_facture) ");
            sql.Append("WHERE f.dateimpression IS NULL ");

            // An empty string means no emitter filter; a non-empty id goes through SqlNo.
            if (NoMagasinE != "")
            {
                sql.AppendFormat("AND f.no_magasine = {0} ", SqlNo(NoMagasinE));
            }
            if (NoSocieteE != "")
            {
                sql.AppendFormat("AND f.no_societee = {0} ", SqlNo(NoSocieteE));
            }

            // A type filter is added only when fewer values are passed than the enum has. For
            // example, {Client, Famille} adds "and (f.no_membre IS NOT NULL OR f.no_familleclient
            // IS NOT NULL)".
            if (Enum.GetValues(typeof(TypeRecepteurFacture)).Length > WantedTypes.Length)
            {
                int i = 0;
                sql.AppendFormat("and (");
                foreach (var t in WantedTypes)
                {
                    Type type = t.GetType();
                    // Reflection reads the FieldAttribute on the enum member to get the column
                    // name.
                    string champName = ((FieldAttribute)type.GetField(Enum.GetName(type, t)).GetCustomAttributes(typeof(FieldAttribute), false)[0]).Field;
                    if (i > 0)
                        sql.AppendFormat(" OR ");
                    sql.AppendFormat("f.{0} IS NOT NULL", champName);
                    i++;
                }
                sql.AppendFormat(") ");
            }

            // Every non-aggregated column is grouped because of the COUNT. Rows are ordered by
            // year, then by the low 14 bits of codefacture, then by the high part.
            sql.Append("GROUP BY f.no_facture, f.no_familleclient, f.no_membre, f.no_societe, f.no_magasin, se.no_pays, me.no_pays, f.annee, f.codefacture ORDER BY f.annee, f.codefacture & 16383, f.codefacture >> 14 ");

            List<long> magsFamille = new List<long>();
            List<long> magsMembre = new List<long>();
            List<long> magsSoc = new List<long>();
            List<long> magsMag = new List<long>();

            SQLDirectReader readerFactures = new SQLDirectReader(Contexte.Pool, sql.ToString());
            readerFactures.DatasTraitment += (Reader, SqlDataResult) =>
            {
                while (SqlDataResult.DataReader.Read())
                {
                    InfosFacture infosFact = new InfosFacture();
                    infosFact.NoFacture = SqlDataResult.DataReader.GetInt64(0);

                    long fc = SqlDataResult.DataReader.GetInt64(1);
                    long me = SqlDataResult.DataReader.GetInt64(2);
                    long so = SqlDataResult.DataReader.GetInt64(3);
                    long ma = SqlDataResult.DataReader.GetInt64(4);

                    infosFact.NoPaysSoc = SqlDataResult.DataReader.GetInt64(5);
                    infosFact.NoPaysMag = SqlDataResult.DataReader.GetInt64(6);
                    infosFact.NbMvtMagasin = SqlDataResult.DataReader.GetInt32(7);
                    // The recipient kind is the first positive id in the order family, member,
                    // company, store. Its id is collected for the follow-up query of that kind.
                    if (fc > 0)
                    {
                        magsFamille.Add(fc);
                        infosFact.Type = TypeRecepteurFacture.Famille;
                        infosFact.NoEntity = fc;
                    }
                    else if (me > 0)
                    {
                        magsMembre.Add(me);
                        infosFact.Type = TypeRecepteurFacture.Client;
                        infosFact.NoEntity = me;
                    }
                    else if (so > 0)
                    {
                        magsSoc.Add(so);
                        infosFact.Type = TypeRecepteurFacture.Societe;
                        infosFact.NoEntity = so;
                    }
                    else if (ma > 0)
                    {
                        magsMag.Add(ma);
                        infosFact.Type = TypeRecepteurFacture.Magasin;
                        infosFact.NoEntity = ma;
                    }

                    noFacts.Add(infosFact);
                }
            };
            readerFactures.Execute(Contexte.ProgressTraitment);

            // One query per recipient kind fetches the client country and mail, then every
            // InfosFacture of that kind and id is patched. For families, the mail is that of the
            // member flagged chef.
            if (magsFamille.Count > 0)
            {
                SQLDirectReader readerFamille = new SQLDirectReader(Contexte.Pool, string.Format("SELECT fc.no_familleclient, a.no_pays, m.mail FROM familleclient AS fc LEFT JOIN adresses AS a ON (fc.no_adresses = a.no_adresses) LEFT JOIN membre AS m ON (fc.no_familleclient = m.no_familleclient AND m.chef = true) WHERE fc.no_familleclient IN ({0})", StringSQL.GenerationIN(magsFamille)));
                readerFamille.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long fc = SqlDataResult.DataReader.GetInt64(0);
                        long pays = SqlDataResult.DataReader.GetInt64(1);
                        string mail = SqlDataResult.DataReader.GetString(2);

                        foreach (var fact in noFacts)
                        {
                            if (fact.Type == TypeRecepteurFacture.Famille && fact.NoEntity == fc)
                            {
                                fact.NoPaysCli = pays;
                                // Family and member mails replace the default "" only when
                                // non-empty; company and store mails are always copied.
                                if (mail != "")
                                {
                                    fact.MailCli = mail;
                                }
                            }
                        }
                    }
                };
                readerFamille.Execute(Contexte.ProgressTraitment);
            }
            if (magsMembre.Count > 0)
            {
                // A member's country comes from the address of their family.
                SQLDirectReader readerMembre = new SQLDirectReader(Contexte.Pool, string.Format("SELECT m.no_membre, a.no_pays, m.mail FROM membre AS m LEFT JOIN familleclient AS fc ON (m.no_familleclient = fc.no_familleclient) LEFT JOIN adresses AS a ON (fc.no_adresses = a.no_adresses) WHERE m.no_membre IN ({0})", StringSQL.GenerationIN(magsMembre)));
                readerMembre.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long me = SqlDataResult.DataReader.GetInt64(0);
                        long pays = SqlDataResult.DataReader.GetInt64(1);
                        string mail = SqlDataResult.DataReader.GetString(2);

                        foreach (var fact in noFacts)
                        {
                            if (fact.Type == TypeRecepteurFacture.Client && fact.NoEntity == me)
                            {
                                fact.NoPaysCli = pays;
                                if (mail != "")
                                {
                                    fact.MailCli = mail;
                                }
                            }
                        }
                    }
                };
                readerMembre.Execute(Contexte.ProgressTraitment);
            }
            if (magsSoc.Count > 0)
            {
                // Companies and stores use mail1 and their own country column.
                SQLDirectReader readerSoc = new SQLDirectReader(Contexte.Pool, string.Format("SELECT s.no_societe, s.no_pays, s.mail1 FROM societe AS s WHERE s.no_societe IN ({0})", StringSQL.GenerationIN(magsSoc)));
                readerSoc.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long so = SqlDataResult.DataReader.GetInt64(0);
                        long pays = SqlDataResult.DataReader.GetInt64(1);

                        foreach (var fact in noFacts)
                        {
                            if (fact.Type == TypeRecepteurFacture.Societe && fact.NoEntity == so)
                            {
                                fact.NoPaysCli = pays;
                                fact.MailCli = SqlDataResult.DataReader.GetString(2);
                            }
                        }
                    }
                };
                readerSoc.Execute(Contexte.ProgressTraitment);
            }
            if (magsMag.Count > 0)
            {
                SQLDirectReader readerMag = new SQLDirectReader(Contexte.Pool, string.Format("SELECT m.no_magasin, m.no_pays, m.mail1 FROM magasin AS m WHERE m.no_magasin IN ({0})", StringSQL.GenerationIN(magsMag)));
                readerMag.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long ma = SqlDataResult.DataReader.GetInt64(0);
                        long pays = SqlDataResult.DataReader.GetInt64(1);

                        foreach (var fact in noFacts)
                        {
                            if (fact.Type == TypeRecepteurFacture.Magasin && fact.NoEntity == ma)
                            {
                                fact.NoPaysCli = pays;
                                fact.MailCli = SqlDataResult.DataReader.GetString(2);
                            }
                        }
                    }
                };
                readerMag.Execute(Contexte.ProgressTraitment);
            }

            return noFacts;
        }
        #endregion


        #region Ticket interne
        public static void CompteTicket(ContexteMetier ContexteMetier, long no_facture)
        {
            // La Mysql force à effectuer le calcul coté Facture, le serveur surcharge la valeur
            Instructions ins = new Instructions();
            ins.Add(new InsUpdateMagic("facture", new Field[] { new UField("ticket", 1, "+", "") }, no_facture.ToString()));

            // ticket is read now, before the queued increment is sent at the end, so this is the
            // number of earlier prints; 0 means this is the first print.
            long ticket_infacture = Convert.ToInt64(ContexteMetier.SQLReader(string.Format("SELECT ticket FROM facture WHERE no_facture = {0}", no_facture)));
            if (ticket_infacture > 0)
            {
                // A reprint records a duplicata row with that previous count, the current time,
                // print type 1 and the revision id of the current user's profile, then queues its
                // signature.
                long no_rev_user = Convert.ToInt64(ContexteMetier.SQLReader(string.Format("SELECT no_rev_user FROM profil WHERE no_profil = {0}", ContexteMetier.UserParams.No_Profil)));
                MagicField noduplicata = new MagicField("no_duplicata");
                ins.Add(new InsInsertMagic("duplicata", noduplicata, new Field("ticket", ticket_infacture), new Field("no_facture", no_facture), new Field("heure", StringSQL.FormatSQLDateTime(DateTime.Now)), new Field("type_impression", 1), new Field("no_rev_user", no_rev_user)));
                ins.Add(new InsSignerVente("duplicata", noduplicata));
            }
            // The increment, the duplicata row and its signature are sent to the replicator
            // together, in one batch.
            ContexteMetier.SendToReplicateur(ins, RepPriorities.Normal, JobTypes.Gestion, new string[0], false);
        }

        public int GetFactureTicket()
        {
            // Unboxing to int throws when ticket is unset on the row.
            return (int)_Facture["ticket"];
        }

        public void CompteTicket()
        {
            // In-memory counterpart of the static method: it changes only the row held by this
            // object, treating null as 0.
            if (_Facture["ticket"] == null)
            {
                _Facture["ticket"] = 1;
            }
            else
            {
                _Facture["ticket"] = GetFactureTicket() + 1;
            }
        }

        public bool Annulation
        {
            get
            {
                return _Annulation;
            }
        }

        /// <summary>
        /// Maps a movement number to the MagicNumber of its link row. AddMvtMagasin and
        /// DeleteMvtMagasin use it to find rows, and EvAvantSauvegarde uses its keys to total
        /// amounts. It is kept in step with the table by Add*, Delete*, Clear*, EvApresLoad and
        /// CloneNew.
        /// </summary>
        private Dictionary<long, MagicNumber> _DicMvtMagasin = new Dictionary<long, MagicNumber>();
        /// <summary>
        /// Same index for sale-line link rows, keyed by no_ligvte.
        /// </summary>
        private Dictionary<long, MagicNumber> _DicLigVte = new Dictionary<long, MagicNumber>();
        #endregion

        public MetierFacture()
        {
            // TransactionClient and normal replication priority apply to every save of this
            // object, including the signing instruction queued after save.
            base.TransactionClient = true;
            base.RepPriorities = RepPriorities.Normal;

            base.EvApresLoad += (object sender, ContexteMetierForLoadEventArgs e) =>
            {
                // After a load, both indexes are rebuilt from the loaded link rows, so later Add,
                // Delete and Clear calls can find them.
                _DicLigVte.Clear();
                _DicMvtMagasin.Clear();

                foreach (TClassTable item in _Facture.GetTables("mvtmagasinfacture"))
                {
                    _DicMvtMagasin.Add(long.Parse(item["no_mvtmagasin"].ToString()), item.MagicNumber);
                }

                foreach (TClassTable item in _Facture.GetTables("ligvtefacture"))
                {
                    _DicLigVte.Add(long.Parse(item["no_ligvte"].ToString()), item.MagicNumber);
                }

                // Recipient kind is derived in the order family, member, store, company; with none
                // set, it defaults to Client.
                if (GetFactureNoFamilleClient() != null)
                {
                    _Type = TypeRecepteurFacture.Famille;
                }
                else if (GetFactureNoMembre() != null)
                {
                    _Type = TypeRecepteurFacture.Client;
                }
                else if (GetFactureNoMagasin() != null)
                {
                    _Type = TypeRecepteurFacture.Magasin;
                }
                else if (GetFactureNoSociete() != null)
                {
                    _Type = TypeRecepteurFacture.Societe;
                }
                else
                {
                    _Type = TypeRecepteurFacture.Client;
                }
            };

            base.EvAvantSauvegarde += (object sender, ContexteMetierEventArgs e) =>
            {
                // Everything in this block runs only when the invoice is being created; saving an
                // existing invoice only refreshes nolien.
                if (IsCreation())
                {
                    SetVersionProgramme();
                    string noprofil = e.ContexteMetier.UserParams.No_Profil;
                    if (noprofil == "")
                    {
                        // Without a profile, a fixed profile number is used for the revision
                        // lookup.
                        noprofil = "16384";
                    }

                    _Facture["heure"] = DateTime.Now;
                    long no_rev_profil = Convert.ToInt64(e.ContexteMetier.SQLReader(string.Format("SELECT no_rev_user FROM profil WHERE no_profil = {0}", noprofil)));
                    _Facture["no_rev_profil"] = no_rev_profil;
                    // Year of datecreation, which was set when the table was built.
                    _Facture["annee"] = GetFactureDateCreation().Year;
                    // type becomes 0 when sale lines are linked (even if movements are too), 1 for
                    // movements billed to a member or family, and 2 for other movements. With no
                    // link of either kind, the value set earlier, for example by SetTypeFacture,
                    // is kept.
                    if (_DicLigVte.Count > 0)
                    {
                        _Facture["type"] = 0;
                    }
                    else if (_DicMvtMagasin.Count > 0)
                    {
                        if (GetFactureNoMembre() != null || GetFactureNoFamilleClient() != null)
                        {
                            _Facture["type"] = 1;
                        }
                        else
                        {
                            _Facture["type"] = 2;
                        }
                    }

                    // no_rev_entite takes the emitter's revision id, store first. An invoice
                    // without an emitter throws here; ListCheckData reports that case as code 6.
                    if (GetFactureNoMagasinE() != null)
                    {
                        MetierMagasin MetierMagasin = MetierMagasin.LoadFromMagasin(e.ContexteMetier, GetFactureNoMagasinE().ToString());
                        _Facture["no_rev_entite"] = MetierMagasin.GetMagasinNoRevEntiter();
                    }
                    else if (GetFactureNoSocieteE() != null)
                    {
                        MetierSociete MetierSociete = MetierSociete.LoadFromSocietes(e.ContexteMetier, GetFactureNoSocieteE().ToString());
                        _Facture["no_rev_entite"] = MetierSociete.GetSocietesNoRevEntiter();
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }

                    // When name, postcode or city is missing, every buyer address field is
                    // overwritten from the recipient chosen by _Type. Member and family recipients
                    // with no id set leave the fields untouched.
                    if (_Facture["ac_nom"] == null || (string)_Facture["ac_nom"] == "" || _Facture["ac_code_poste"] == null || (string)_Facture["ac_code_poste"] == "" || _Facture["ac_ville"] == null || (string)_Facture["ac_ville"] == "")
                    {
                        switch (_Type)
                        {
                            case TypeRecepteurFacture.Client:
                                if (GetFactureNoMembre() != null)
                                    SetAcFromMembre(e.ContexteMetier, GetFactureNoMembre().ToString());
                                break;
                            case TypeRecepteurFacture.Famille:
                                if (GetFactureNoFamilleClient() != null)
                                    SetAcFromFamilleClient(e.ContexteMetier, GetFactureNoFamilleClient().ToString());
                                break;
                            case TypeRecepteurFacture.Magasin:
                                SetAcFromMagasin(e.ContexteMetier, GetFactureNoMagasin().ToString());
                                break;
                            case TypeRecepteurFacture.Societe:
                                SetAcFromSociete(e.ContexteMetier, GetFactureNoSociete().ToString());
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }

                    // VAT rows are rebuilt: existing ones are marked deleted, then one new row per
                    // distinct rate (taxe1) collects the amounts of its detail rows.
                    TClassTables tvafactures = _Facture.GetTables("tvafacture");
                    foreach (TClassTable item in tvafactures)
                    {
                        item.Delete();
                    }
                    Dictionary<decimal, TClassTable> dictvafacture = new Dictionary<decimal, TClassTable>();

                    decimal pvtht = 0; decimal pvtttc = 0; decimal ecotaxeht = 0; decimal ecotaxettc = 0;
                    _Facture["n_ligne"] = 0;
                    if (_DicLigVte.Count > 0)
                    {
                        int cpt = 0;
                        // Sale lines: each detail row adds its HT and TTC prices and ecotaxes to
                        // the invoice totals, and adds its discounts, VAT, ecotaxes and prices to
                        // the row of its rate.
                        e.ContexteMetier.SQLReader(string.Format(@"SELECT pvtht, pvtttc, taxe1, code_tva, remise, remiseht, remiseartttc, remiseartht, tva,  ecotaxeht, ecotaxettc FROM detvte WHERE no_ligvte IN({0})",
                            StringSQL.GenerationIN(_DicLigVte.Keys)), delegate (SQLReaderResult data)
                        {
                            cpt++;
                            pvtht += data.DataReader.GetDecimal(0);
                            pvtttc += data.DataReader.GetDecimal(1);
                            ecotaxeht += data.DataReader.GetDecimal(9);
                            ecotaxettc += data.DataReader.GetDecimal(10);

                            TClassTable LocTVA = null;
                            decimal taxe1 = data.DataReader.GetDecimal(2);
                            if (!dictvafacture.ContainsKey(taxe1))
                            {
                                LocTVA = tvafactures.AddNewClassTable();
                                LocTVA["taxe1"] = taxe1;
                                LocTVA["code_tva"] = data.DataReader.GetInt32(3);
                                dictvafacture.Add(taxe1, LocTVA);
                            }
                            else
                            {
                                LocTVA = dictvafacture[taxe1];
                            }
                            LocTVA["remisettc"] = (decimal)LocTVA["remisettc"] + data.DataReader.GetDecimal(4);
                            LocTVA["remiseht"] = (decimal)LocTVA["remiseht"] + data.DataReader.GetDecimal(5);
                            LocTVA["remiseartttc"] = (decimal)LocTVA["remiseartttc"] + data.DataReader.GetDecimal(6);
                            LocTVA["remiseartht"] = (decimal)LocTVA["remiseartht"] + data.DataReader.GetDecimal(7);
                            LocTVA["tva"] = (decimal)LocTVA["tva"] + data.DataReader.GetDecimal(8);
                            LocTVA["ecotaxeht"] = (decimal)LocTVA["ecotaxeht"] + data.DataReader.GetDecimal(9);
                            LocTVA["ecotaxettc"] = (decimal)LocTVA["ecotaxettc"] + data.DataReader.GetDecimal(10);
                            LocTVA["pvtttc"] = (decimal)LocTVA["pvtttc"] + data.DataReader.GetDecimal(1);
                            LocTVA["pvtht"] = (decimal)LocTVA["pvtht"] + data.DataReader.GetDecimal(0);
                        });
                        // n_ligne is the number of detail rows read. When both kinds of link
                        // exist, the movement count below replaces it.
                        _Facture["n_ligne"] = cpt;
                    }
                    if (_DicMvtMagasin.Count > 0)
                    {
                        int cpt = 0;
                        // Movement amounts are unit price × quantity × -t_sens; for example, pvht
                        // 10, qt_mvt 3 and t_sens -1 give 30. Discounts are set to 0 and no ecotax
                        // is read for movements.
                        e.ContexteMetier.SQLReader(string.Format(@"SELECT pvht * qt_mvt * -t_sens, pvttc * qt_mvt * -t_sens, t_taxe1, t_code_tva, t_tva * qt_mvt * -t_sens
                                        FROM mvtdet 
                                        LEFT JOIN mvtlig USING(no_mvtlig)                                         
                                        WHERE no_mvtmagasin IN({0})",
                            StringSQL.GenerationIN(_DicMvtMagasin.Keys)), delegate (SQLReaderResult data)
                        {
                            cpt++;
                            pvtht += data.DataReader.GetDecimal(0);
                            pvtttc += data.DataReader.GetDecimal(1);

                            TClassTable LocTVA = null;
                            decimal taxe1 = data.DataReader.GetDecimal(2);
                            if (!dictvafacture.ContainsKey(taxe1))
                            {
                                LocTVA = tvafactures.AddNewClassTable();
                                LocTVA["taxe1"] = taxe1;
                                LocTVA["code_tva"] = data.DataReader.GetInt32(3);

                                dictvafacture.Add(taxe1, LocTVA);
                            }
                            else
                            {
                                LocTVA = dictvafacture[taxe1];
                            }
                            LocTVA["remisettc"] = (decimal)0;
                            LocTVA["remiseht"] = (decimal)0;
                            LocTVA["remiseartttc"] = (decimal)0;
                            LocTVA["remiseartht"] = (decimal)0;
                            LocTVA["tva"] = (decimal)LocTVA["tva"] + data.DataReader.GetDecimal(4);
                            LocTVA["pvtttc"] = (decimal)LocTVA["pvtttc"] + data.DataReader.GetDecimal(1);
                            LocTVA["pvtht"] = (decimal)LocTVA["pvtht"] + data.DataReader.GetDecimal(0);
                        });
                        _Facture["n_ligne"] = cpt;
                    }
                    // Rates are sorted in ascending order, then numbered from 1 in display order
                    // (deleted rows are not shown).
                    tvafactures.Sort((TClassTable x, TClassTable y) => { return ((decimal)x["taxe1"]).CompareTo((decimal)y["taxe1"]); });
                    int code_ligne = 0;
                    StringBuilder montantpartaux = new StringBuilder();
                    foreach (TClassTable item in tvafactures.A_Afficher)
                    {
                        item["code_ligne"] = ++code_ligne;
                        // montantpartaux lists each shown rate as "<rate>:t<TTC total>", formatted
                        // by the NF525 helpers and joined by '|', with the trailing separator
                        // trimmed.
                        montantpartaux.AppendFormat("{0}:t{1}|", Signature.FormatNF525DocumentTaxe((decimal)item["taxe1"]), Signature.FormatNF525DocumentDecimal((decimal)item["pvtttc"]));
                    }

                    _Facture["pvtht"] = pvtht;
                    _Facture["pvtttc"] = pvtttc;
                    _Facture["ecotaxeht"] = ecotaxeht;
                    _Facture["ecotaxettc"] = ecotaxettc;
                    _Facture["montantpartaux"] = montantpartaux.ToString().TrimEnd('|');
                }
                // nolien is refreshed on every save, creation or not, from the links not marked
                // for deletion.
                _Facture["nolien"] = GetFactureNoLien();
            };

            base.EvApresSauvegardeAvantCommit += (object sender, ContexteMetierNoReturnsEnTransactionEventArgs e) =>
            {
                Instructions ins = new Instructions();
                // After the save and before commit, a signing instruction for this invoice row is
                // queued to the replicator at this object's priority.
                ins.Add(new InsSignerVente("facture", _Facture.GetMagicField("no_facture")));
                e.ContexteMetier.SendToReplicateur(ins, this.RepPriorities, JobTypes.Gestion, new string[0], false);
                return;
            };
        }

        public override void CloneNew()
        {
            // After the base clone, both indexes are rebuilt from the link tables the object now
            // holds, so a replacement invoice still addresses the original's items.
            base.CloneNew();

            _DicLigVte.Clear();
            _DicMvtMagasin.Clear();

            foreach (TClassTable item in _Facture.GetTables("mvtmagasinfacture"))
            {
                _DicMvtMagasin.Add(long.Parse(item["no_mvtmagasin"].ToString()), item.MagicNumber);
            }

            foreach (TClassTable item in _Facture.GetTables("ligvtefacture"))
            {
                _DicLigVte.Add(long.Parse(item["no_ligvte"].ToString()), item.MagicNumber);
            }
        }

        public void SetAcFromMembre(ContexteMetier ctx, string NoMembre)
        {
            // Copies the member's full name and address. The country is stored as the name loaded
            // from the pays table by id, not as an id.
            MetierClient MetierClient = MetierClient.LoadFromClient(ctx, Convert.ToInt64(NoMembre), null);

            _Facture["ac_nom"] = MetierClient.GetMembreFullName();
            _Facture["ac_adresse1"] = MetierClient.GetAdressesAdresse1();
            _Facture["ac_adresse2"] = MetierClient.GetAdressesAdresse2();
            _Facture["ac_adresse3"] = MetierClient.GetAdressesAdresse3();
            _Facture["ac_code_poste"] = MetierClient.GetAdressesCodePostal();
            _Facture["ac_raisonsociale"] = MetierClient.GetAdressesRaisonSociale();
            _Facture["ac_ville"] = MetierClient.GetAdressesVille();

            MetierPays MetierPays = MetierPays.LoadFromPays(ctx, MetierClient.GetAdressesNoPays().ToString());
            _Facture["ac_pays"] = MetierPays.GetPaysPays();
        }

        public void SetAcFromFamilleClient(ContexteMetier ctx, string NoFamilleClient)
        {
            // A family is billed at the address of its chef member.
            MetierClient MetierClient = MetierClient.LoadChefFromFamille(ctx, Convert.ToInt64(NoFamilleClient), null);

            _Facture["ac_nom"] = MetierClient.GetMembreFullName();
            _Facture["ac_adresse1"] = MetierClient.GetAdressesAdresse1();
            _Facture["ac_adresse2"] = MetierClient.GetAdressesAdresse2();
            _Facture["ac_adresse3"] = MetierClient.GetAdressesAdresse3();
            _Facture["ac_code_poste"] = MetierClient.GetAdressesCodePostal();
            _Facture["ac_raisonsociale"] = MetierClient.GetAdressesRaisonSociale();
            _Facture["ac_ville"] = MetierClient.GetAdressesVille();

            MetierPays MetierPays = MetierPays.LoadFromPays(ctx, MetierClient.GetAdressesNoPays().ToString());
            _Facture["ac_pays"] = MetierPays.GetPaysPays();
        }

        public void SetAcFromMagasin(ContexteMetier ctx, string NoMagasin)
        {
            MetierMagasin MetierMagasin = MetierMagasin.LoadFromMagasin(ctx, NoMagasin);

            // Store recipients also record the store's revision id in no_rev_client; the store's
            // company goes into the company-name field.
            _Facture["no_rev_client"] = MetierMagasin.GetMagasinNoRevEntiter();
            _Facture["ac_nom"] = MetierMagasin.GetMagasinNom();
            _Facture["ac_adresse1"] = MetierMagasin.GetMagasinAdresse1();
            _Facture["ac_adresse2"] = MetierMagasin.GetMagasinAdresse2();
            _Facture["ac_adresse3"] = MetierMagasin.GetMagasinAdresse3();
            _Facture["ac_code_poste"] = MetierMagasin.GetMagasinCodePostal();
            _Facture["ac_raisonsociale"] = MetierMagasin.GetMagasinSociete();
            _Facture["ac_ville"] = MetierMagasin.GetMagasinVille();

            MetierPays MetierPays = MetierPays.LoadFromPays(ctx, MetierMagasin.GetMagasinNoPays().ToString());
            _Facture["ac_pays"] = MetierPays.GetPaysPays();
        }

        public void SetAcFromSociete(ContexteMetier ctx, string NoSociete)
        {
            MetierSociete MetierSociete = MetierSociete.LoadFromSocietes(ctx, NoSociete);

            _Facture["no_rev_client"] = MetierSociete.GetSocietesNoRevEntiter();
            // Company recipients have no person name: ac_nom is emptied and the company name goes
            // into ac_raisonsociale.
            _Facture["ac_nom"] = "";
            _Facture["ac_adresse1"] = MetierSociete.GetSocietesAdresse1();
            _Facture["ac_adresse2"] = MetierSociete.GetSocietesAdresse2();
            _Facture["ac_adresse3"] = MetierSociete.GetSocietesAdresse3();
            _Facture["ac_code_poste"] = MetierSociete.GetSocietesCodePostal();
            _Facture["ac_raisonsociale"] = MetierSociete.GetSocietesNom();
            _Facture["ac_ville"] = MetierSociete.GetSocietesVille();

            MetierPays MetierPays = MetierPays.LoadFromPays(ctx, MetierSociete.GetSocietesNoPays().ToString());
            _Facture["ac_pays"] = MetierPays.GetPaysPays();
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            // Creates the root table and keeps it in _Facture, which every other member of the
            // class reads or writes.
            _Facture = new TClassTable(Parent, new Ref_Facture(), ContexteCMetier);
            return new TClassTable[] { _Facture };
        }

        public TypeRecepteurFacture GetFactureTypeRecepteur()
        {
            // In-memory kind (see _Type), not a column.
            return _Type;
        }

        public Int64? GetFactureNoRevEntite()
        {
            return (Int64?)_Facture["no_rev_entite"];
        }

        public Int64? GetFactureNoSociete()
        {
            return (Int64?)_Facture["no_societe"];
        }

        public Int64? GetFactureNoSocieteE()
        {
            return (Int64?)_Facture["no_societee"];
        }

        public Int64? GetFactureNoMembre()
        {
            return (Int64?)_Facture["no_membre"];
        }

        public Int64? GetFactureNoFamilleClient()
        {
            return (Int64?)_Facture["no_familleclient"];
        }

        public Int64? GetFactureNoMagasin()
        {
            return (Int64?)_Facture["no_magasin"];
        }

        public Int64? GetFactureNoMagasinE()
        {
            return (Int64?)_Facture["no_magasine"];
        }

        public Int64? GetFactureNoFacture()
        {
            return (Int64?)_Facture["no_facture"];
        }

        public Int64? GetFactureNoLastFacture()
        {
            return (Int64?)_Facture["no_last_facture"];
        }

        public Int64? GetFactureNoNewFacture()
        {
            return (Int64?)_Facture["t_no_new_facture"];
        }

        public DateTime GetFactureDate()
        {
            return (DateTime)_Facture["date"];
        }

        public DateTime GetFactureDateExigibilite()
        {
            return (DateTime)_Facture["dateexigibilite"];
        }

        public DateTime GetFactureDateCreation()
        {
            return (DateTime)_Facture["datecreation"];
        }

        public DateTime GetFactureDateImpression()
        {
            return (DateTime)_Facture["dateimpression"];
        }

        public Int64 GetFactureCodeFacture()
        {
            return (Int64)_Facture["codefacture"];
        }

        public string GetFactureNumero()
        {
            // For example, codefacture 81925 = 5 × 16384 + 5 gives "<year>-0005-000005": low 14
            // bits on 4 digits, high part on 6.
            return string.Format("{0}-{1:0000}-{2:000000}", GetFactureDateCreation().Year, GetFactureCodeFacture() & 0x3FFF, GetFactureCodeFacture() >> 14);
        }

        public int GetFactureNLigne()
        {
            return (int)_Facture["n_ligne"];
        }

        public string GetCodeCleFacture()
        {
            // signature holds tab-separated fields: index 0 is compared with "O" below, index 1 is
            // returned as the earlier signature and index 2 as this invoice's own. The CodeCle
            // getters pass one of them to Crypte.CodeCleDebit.
            string[] s = ((string)_Facture["signature"]).Split('\t');
            return Crypte.CodeCleDebit(s[2]);
        }

        public string GetCodeCleAvantFacturet()
        {
            string[] s = ((string)_Facture["signature"]).Split('\t');
            return Crypte.CodeCleDebit(s[1]);
        }

        public string GetSignatureFacture()
        {
            return ((string)_Facture["signature"]).Split('\t')[2];
        }

        public string GetSignatureAvantFacture()
        {
            return ((string)_Facture["signature"]).Split('\t')[1];
        }

        public bool GetCodeCleFirstFacture()
        {
            string[] s = ((string)_Facture["signature"]).Split('\t');
            // True only when the first tab-separated field is exactly "O".
            return s[0] == "O";
        }

        public string[] GetFactureNote()
        {
            // Carriage returns are removed before splitting, so CRLF and LF notes both give one
            // array entry per line.
            return ((string)_Facture["note"]).Replace("\r", "").Split('\n');
        }

        public decimal GetFacturePVTTC()
        {
            return (decimal)_Facture["pvtttc"];
        }

        public decimal GetFacturePVHT()
        {
            return (decimal)_Facture["pvtht"];
        }

        public bool GetFactureAnnulation()
        {
            return (bool)_Facture["t_annulation"];
        }

        public TypeFacture GetFactureType()
        {
            return (TypeFacture)_Facture["type"];
        }

        /// <summary>
        /// Links marked for deletion are excluded; EvAvantSauvegarde stores this count in nolien
        /// and ListCheckData requires it to be positive.
        /// </summary>
        public int GetFactureNoLien()
        {
            int Locret = 0;
            foreach (TClassTable item in _Facture.GetTables("mvtmagasinfacture"))
            {
                if (!item.A_Supprimer)
                    Locret++;
            }
            foreach (TClassTable item in _Facture.GetTables("ligvtefacture"))
            {
                if (!item.A_Supprimer)
                    Locret++;
            }
            return Locret;
        }

        public string GetFactureAcAddr1()
        {
            return (string)_Facture["ac_adresse1"];
        }

        public string GetFactureAcAddr2()
        {
            return (string)_Facture["ac_adresse2"];
        }

        public string GetFactureAcAddr3()
        {
            return (string)_Facture["ac_adresse3"];
        }

        public string GetFactureAcCodePoste()
        {
            return (string)_Facture["ac_code_poste"];
        }

        public string GetFactureAcPays()
        {
            return (string)_Facture["ac_pays"];
        }

        public string GetFactureAcVille()
        {
            return (string)_Facture["ac_ville"];
        }

        public string GetFactureAcNom()
        {
            return (string)_Facture["ac_nom"];
        }

        public string GetFactureAcRaisonSociale()
        {
            return (string)_Facture["ac_raisonsociale"];
        }

        public string GetFactureVdRaisonSociale()
        {
            // Emitter (Vd) fields come from the read-only rev_entite snapshot loaded with the
            // invoice.
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["raisonsociale"];

        }

        public string GetFactureVdCodeNaf()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["code_naf"];
        }

        public string GetFactureVdCodeApe()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["code_ape"];
        }

        public string GetFactureVdTvaintra()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["tva_intra"];
        }

        public string GetFactureVdSiret()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["siret"];
        }

        public string GetFactureVdAddr1()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["adresse1"];
        }

        public string GetFactureVdAddr2()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["adresse2"];
        }

        public string GetFactureVdAddr3()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["adresse3"];
        }

        public string GetFactureVdCodePoste()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["code_poste"];
        }

        public string GetFactureVdPays()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["pays"];
        }

        public string GetFactureVdVille()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["ville"];
        }

        public string GetFactureVdNom()
        {
            TClassTable Rev_Entite = _Facture.GetTable("rev_entite");
            return (string)Rev_Entite["nom"];
        }

        public bool IsFactureAllLien()
        {
            // Compares the stored link count with t_nolien; both start at 0 on a new row.
            return (int)_Facture["nolien"] == (int)_Facture["t_nolien"];
        }

        public void SetFactureNoMagasinE(object No_Magasin)
        {
            // A null argument is ignored, and a value that is not a boxed Int64 throws. Setting
            // the store clears the company emitter. On a new invoice, replacing an already-set
            // store drops every link; on a saved invoice, any change throws.
            if (No_Magasin != null)
            {
                if (No_Magasin is Int64)
                {
                    _Facture["no_societee"] = null;
                    if (_Facture["no_magasine"] == null || (Int64)_Facture["no_magasine"] != (Int64)No_Magasin)
                    {
                        if (IsCreation())
                        {
                            if (_Facture["no_magasine"] != null)
                            {
                                ClearLigVte();
                                ClearMvtMagasin();
                            }
                            _Facture["no_magasine"] = No_Magasin;
                        }
                        else
                        {
                            throw new UEG_Exception(0x02000017, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                        }
                    }
                }
                else
                {
                    throw new UEG_Exception(0x010000A2, LoadPack.Translate("Le numéro de magasin doit être un long ou null"));
                }
            }
        }

        public void SetFactureNoSocieteE(object No_Societe)
        {
            // Mirror of SetFactureNoMagasinE for the emitting company, which clears the store
            // emitter.
            if (No_Societe != null)
            {
                if (No_Societe is Int64)
                {
                    _Facture["no_magasine"] = null;
                    if (_Facture["no_societee"] == null || (Int64)_Facture["no_societee"] != (Int64)No_Societe)
                    {
                        if (IsCreation())
                        {
                            if (_Facture["no_societee"] != null)
                            {
                                ClearLigVte();
                                ClearMvtMagasin();
                            }
                            _Facture["no_societee"] = No_Societe;
                        }
                        else
                        {
                            throw new UEG_Exception(0x02000017, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                        }
                    }
                }
                else
                {
                    throw new UEG_Exception(0x010000A2, LoadPack.Translate("Le numéro de société doit être un long ou null"));
                }
            }
        }

        public void SetTypeRecepteurFacture(TypeRecepteurFacture Type)
        {
            // A change of kind is accepted only on a new invoice that is not a replacement;
            // setting the same kind is always a no-op.
            if (Type != _Type)
            {
                if (!IsCreation()) throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en modification !"));
                if (_Annulation) throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en annulation !"));
                this._Type = Type;
            }
        }

        public void SetTypeFacture(TypeFacture Type)
        {
            // Same rules as SetTypeRecepteurFacture, applied to the stored type column.
            if (_Facture["type"] == null || _Facture["type"] != null && (int)_Facture["type"] != (int)(Type))
            {
                if (!IsCreation()) throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en modification !"));
                if (_Annulation) throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en annulation !"));
                _Facture["type"] = (int)Type;
            }
        }

        public void SetFactureNoSociete(object No_Societe)
        {
            // Recipient setters first clear the other three recipient columns. For example,
            // SetFactureNoMembre(5L) and then SetFactureNoFamilleClient(7L) keeps the links, since
            // no family was set before. SetFactureNoMembre(5L) and then SetFactureNoMembre(6L)
            // drops them.
            if (No_Societe != null)
            {
                if (No_Societe is Int64)
                {
                    _Facture["no_magasin"] = null;
                    _Facture["no_familleclient"] = null;
                    _Facture["no_membre"] = null;
                    if (_Facture["no_societe"] == null || (Int64)_Facture["no_societe"] != (Int64)No_Societe)
                    {
                        if (IsCreation())
                        {
                            if (_Facture["no_societe"] != null)
                            {
                                ClearLigVte();
                                ClearMvtMagasin();
                            }
                            _Facture["no_societe"] = No_Societe;
                            SetTypeRecepteurFacture(TypeRecepteurFacture.Societe);
                        }
                        else
                        {
                            throw new UEG_Exception(0x02000017, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                        }
                    }
                }
                else
                {
                    throw new UEG_Exception(0x010000A2, LoadPack.Translate("Le numéro de société doit être un long ou null"));
                }
            }
        }

        public void SetFactureNoMagasin(object No_Magasin)
        {
            if (No_Magasin != null)
            {
                if (No_Magasin is Int64)
                {
                    _Facture["no_societe"] = null;
                    _Facture["no_familleclient"] = null;
                    _Facture["no_membre"] = null;
                    if (_Facture["no_magasin"] == null || (Int64)_Facture["no_magasin"] != (Int64)No_Magasin)
                    {
                        if (IsCreation())
                        {
                            if (_Facture["no_magasin"] != null)
                            {
                                ClearLigVte();
                                ClearMvtMagasin();
                            }
                            _Facture["no_magasin"] = No_Magasin;
                            SetTypeRecepteurFacture(TypeRecepteurFacture.Magasin);
                        }
                        else
                        {
                            throw new UEG_Exception(0x02000017, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                        }
                    }
                }
                else
                {
                    throw new UEG_Exception(0x010000A2, LoadPack.Translate("Le numéro de magasin doit être un long ou null"));
                }
            }
        }

        public void SetFactureNoFamilleClient(object No_FamilleClient)
        {
            if (No_FamilleClient != null)
            {
                if (No_FamilleClient is Int64)
                {
                    _Facture["no_societe"] = null;
                    _Facture["no_magasin"] = null;
                    _Facture["no_membre"] = null;
                    if (_Facture["no_familleclient"] == null || (Int64)_Facture["no_familleclient"] != (Int64)No_FamilleClient)
                    {
                        if (IsCreation())
                        {
                            if (_Facture["no_familleclient"] != null)
                            {
                                ClearLigVte();
                                ClearMvtMagasin();
                            }
                            _Facture["no_familleclient"] = No_FamilleClient;
                            SetTypeRecepteurFacture(TypeRecepteurFacture.Famille);
                        }
                        else
                        {
                            throw new UEG_Exception(0x02000017, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                        }
                    }
                }
                else
                {
                    throw new UEG_Exception(0x010000A2, LoadPack.Translate("Le numéro de familleclient doit être un long ou null"));
                }
            }
        }

        public void SetFactureNoMembre(object No_Membre)
        {
            if (No_Membre != null)
            {
                if (No_Membre is Int64)
                {
                    _Facture["no_societe"] = null;
                    _Facture["no_magasin"] = null;
                    _Facture["no_familleclient"] = null;
                    if (_Facture["no_membre"] == null || (Int64)_Facture["no_membre"] != (Int64)No_Membre)
                    {
                        if (IsCreation())
                        {
                            if (_Facture["no_membre"] != null)
                            {
                                ClearLigVte();
                                ClearMvtMagasin();
                            }
                            _Facture["no_membre"] = No_Membre;
                            SetTypeRecepteurFacture(TypeRecepteurFacture.Client);
                        }
                        else
                        {
                            throw new UEG_Exception(0x02000017, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                        }
                    }
                }
                else
                {
                    throw new UEG_Exception(0x010000A2, LoadPack.Translate("Le numéro de membre doit être un long ou null"));
                }
            }
        }

        public void SetFactureNoLastFacture(object No_LastFacture)
        {
            // A boxed Int64 records the replaced invoice and marks this object as a replacement.
            // Null only clears the flag and leaves the column as it was.
            if (No_LastFacture != null)
            {
                if (No_LastFacture is Int64)
                {
                    _Facture["no_last_facture"] = No_LastFacture;
                    _Annulation = true;
                }
                else
                {
                    throw new UEG_Exception(0x010000A2, LoadPack.Translate("Le numéro de dernière facture doit être un long ou null"));
                }
            }
            else
            {
                this._Annulation = false;
            }
        }

        public void SetFactureDateExigibilite(DateTime Date)
        {
            // Only the date part is stored.
            _Facture["dateexigibilite"] = Date.Date;
        }

        public void SetFactureDateImpression(DateTime Date)
        {
            _Facture["dateimpression"] = Date.Date;
        }

        public void SetFactureNote(string Note)
        {
            // Trim is called on the argument, so a null note throws.
            _Facture["note"] = Note.Trim();
        }

        public void SetFactureAcNom(string Nom)
        {
            // Name, postcode, company name and city are stored trimmed and lower-cased; address
            // lines and country are only trimmed. Null values are stored as null.
            if (Nom != null)
                Nom = Nom.ToLower().Trim();
            _Facture["ac_nom"] = Nom;
        }

        public void SetFactureAcAddr1(string Addr1)
        {
            if (Addr1 != null)
                Addr1 = Addr1.Trim();
            _Facture["ac_adresse1"] = Addr1;
        }

        public void SetFactureAcAddr2(string Addr2)
        {
            if (Addr2 != null)
                Addr2 = Addr2.Trim();
            _Facture["ac_adresse2"] = Addr2;
        }

        public void SetFactureAcAddr3(string Addr3)
        {
            if (Addr3 != null)
                Addr3 = Addr3.Trim();
            _Facture["ac_adresse3"] = Addr3;
        }

        public void SetFactureAcCodePoste(string CodePoste)
        {
            if (CodePoste != null)
                CodePoste = CodePoste.ToLower().Trim();
            _Facture["ac_code_poste"] = CodePoste;
        }

        public void SetFactureAcRaisonSociale(string AcRaisonSociale)
        {
            if (AcRaisonSociale != null)
                AcRaisonSociale = AcRaisonSociale.ToLower().Trim();
            _Facture["ac_raisonsociale"] = AcRaisonSociale;
        }

        public void SetFactureAcVille(string Ville)
        {
            if (Ville != null)
                Ville = Ville.ToLower().Trim();
            _Facture["ac_ville"] = Ville;
        }

        public void SetFactureAcPays(string Pays)
        {
            if (Pays != null)
                Pays = Pays.Trim();
            _Facture["ac_pays"] = Pays;
        }

        public MagicNumber AddMvtMagasin(ContexteMetier ContexteMetier, Int64 No_MvtMagasin)
        {
            // Returns the new or restored link key, or null when the movement is already billed or
            // is not billable.
            long Export = 0;
            string sqlfiltrelastfact = "";
            // A replacement invoice excludes the invoice it replaces, so its movements can be
            // linked again.
            if (GetFactureNoLastFacture() != null)
            {
                sqlfiltrelastfact = "AND facture.no_facture != " + GetFactureNoLastFacture();
            }

            // Counts live invoices that already hold the movement; any such invoice refuses it.
            SQLDirectReader readerCount = new SQLDirectReader(ContexteMetier.Pool, string.Format("SELECT count(*) FROM mvtmagasinfacture LEFT JOIN facture ON (mvtmagasinfacture.no_facture = facture.no_facture) WHERE no_mvtmagasin = {0} AND facture.t_annulation = false {1}", No_MvtMagasin, sqlfiltrelastfact));
            readerCount.DatasTraitment += (Reader, SqlDataResult) => { if (SqlDataResult.DataReader.Read()) Export = SqlDataResult.DataReader.GetInt64(0); };
            readerCount.Execute(ContexteMetier.ProgressTraitment);

            if (Export > 0)
            {
                return null;
            }

            TClassTables MvtMagasinFacture = _Facture.GetTables("mvtmagasinfacture");

            // A movement already indexed is restored instead of getting a second row.
            if (_DicMvtMagasin.ContainsKey(No_MvtMagasin))
            {
                MvtMagasinFacture[_DicMvtMagasin[No_MvtMagasin]].Restore();
                return _DicMvtMagasin[No_MvtMagasin];
            }
            else
            {
                MetierMvt.TypeRealMvt typerealmvt = MetierMvt.TypeRealMvt.Aucune;
                MetierMvt.TypeUniversalMvt typeuniversalmvt = MetierMvt.TypeUniversalMvt.Aucun;
                OpMaj opmaj = 0;
                long nomagasin = 0;
                // Reads store, movement kind, maj and soustype (as a universal subtype). An
                // unknown number throws from inside the reader callback.
                SQLDirectReader readerMvt = new SQLDirectReader(ContexteMetier.Pool, string.Format("SELECT no_magasin, typeent, maj, soustype FROM mvtmagasin WHERE no_mvtmagasin = {0}", No_MvtMagasin));
                readerMvt.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    if (SqlDataResult.DataReader.Read())
                    {
                        nomagasin = SqlDataResult.DataReader.GetInt64(0);
                        typerealmvt = (MetierMvt.TypeRealMvt)SqlDataResult.DataReader.GetInt32(1);
                        opmaj = (OpMaj)SqlDataResult.DataReader.GetInt32(2);
                        typeuniversalmvt = (MetierMvt.TypeUniversalMvt)SqlDataResult.DataReader.GetInt32(3);
                    }
                    else
                    {
                        throw new UEG_Exception(0x010000A2, LoadPack.Translate("La ligne MvtMagasin n'existe pas ou n'est pas compatible"));
                    }
                };
                readerMvt.Execute(ContexteMetier.ProgressTraitment);


                TClassTable LocMvtMagasinFacture = null;
                MetierMvt.TypeRealMvt lRealType = typerealmvt;
                // Only creation rows of client sales and stock emissions get a link here; other
                // kinds are handled in the default branch.
                switch (lRealType)
                {
                    case MetierMvt.TypeRealMvt.VenteClient:
                    case MetierMvt.TypeRealMvt.EmissionStock:
                        OpMaj lMaj = opmaj;
                        switch (lMaj)
                        {
                            case OpMaj.Create:
                                LocMvtMagasinFacture = MvtMagasinFacture.AddNewClassTable();
                                LocMvtMagasinFacture["no_mvtmagasin"] = No_MvtMagasin;
                                LocMvtMagasinFacture["no_magasin"] = nomagasin;
                                _DicMvtMagasin.Add(No_MvtMagasin, LocMvtMagasinFacture.MagicNumber);
                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        // Other kinds get a link only for the ReceptionRet universal subtype,
                        // again only for creation rows.
                        if (typeuniversalmvt == MetierMvt.TypeUniversalMvt.ReceptionRet)
                        {
                            OpMaj lMajRet = opmaj;
                            switch (lMajRet)
                            {
                                case OpMaj.Create:
                                    LocMvtMagasinFacture = MvtMagasinFacture.AddNewClassTable();
                                    LocMvtMagasinFacture["no_mvtmagasin"] = No_MvtMagasin;
                                    LocMvtMagasinFacture["no_magasin"] = nomagasin;
                                    _DicMvtMagasin.Add(No_MvtMagasin, LocMvtMagasinFacture.MagicNumber);
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                }
                // Null means no row was added, which callers use to decide whether the invoice is
                // worth saving.
                return (LocMvtMagasinFacture == null) ? null : LocMvtMagasinFacture.MagicNumber;
            }
        }

        public void DeleteMvtMagasin(Int64 No_MvtMagasin)
        {
            // Unknown numbers are ignored. The row is marked deleted, so GetFactureNoLien and the
            // totals no longer count it, and its index entry is dropped.
            if (_DicMvtMagasin.ContainsKey(No_MvtMagasin))
            {
                TClassTables MvtMagasinFacture = _Facture.GetTables("mvtmagasinfacture");
                MvtMagasinFacture[_DicMvtMagasin[No_MvtMagasin]].Delete();
                _DicMvtMagasin.Remove(No_MvtMagasin);
            }
        }

        public void ClearMvtMagasin()
        {
            // Marks every movement link deleted and empties the index; the recipient and emitter
            // setters call it when the party changes.
            foreach (TClassTable item in _Facture.GetTables("mvtmagasinfacture"))
            {
                item.Delete();
            }
            _DicMvtMagasin.Clear();
        }

        public MagicNumber AddLigVte(ContexteMetier ContexteMetier, Int64 No_LigVte)
        {
            long Export = 0;
            string sqlfiltrelastfact = "";
            // A replacement invoice excludes the invoice it replaces, so its lines can be linked
            // again.
            if (GetFactureNoLastFacture() != null)
            {
                sqlfiltrelastfact = "AND facture.no_facture != " + GetFactureNoLastFacture();
            }
            // The two counts add up: live invoices holding the line, plus 1 when the line is
            // cancelled or cancels another line. Either one refuses the line with null.
            Export += (long)ContexteMetier.SQLReader(string.Format("SELECT count(*) FROM ligvtefacture LEFT JOIN facture ON (ligvtefacture.no_facture = facture.no_facture) WHERE no_ligvte = {0} AND facture.t_annulation = false {1}", No_LigVte, sqlfiltrelastfact));
            Export += (long)ContexteMetier.SQLReader(string.Format("SELECT count(*) FROM ligvte WHERE no_ligvte = {0} AND (annulation or no_ligvteann IS NOT null)", No_LigVte));

            if (Export > 0)
            {
                return null;
            }

            TClassTables LigVteFacture = _Facture.GetTables("ligvtefacture");

            // A line already indexed is restored instead of getting a second row.
            if (_DicLigVte.ContainsKey(No_LigVte))
            {
                LigVteFacture[_DicLigVte[No_LigVte]].Restore();
                return _DicLigVte[No_LigVte];
            }
            else
            {
                // The row is added before the line is validated; its store is filled from the
                // query below.
                TClassTable LocLigVteFacture = LigVteFacture.AddNewClassTable();
                LocLigVteFacture["no_ligvte"] = No_LigVte;
                string msg = "";
                SQLDirectReader readerLigVte = new SQLDirectReader(ContexteMetier.Pool,
                        string.Format("SELECT e.no_magasin, COUNT(d.no_detvte) FROM ligvte AS l LEFT JOIN detvte AS d ON (l.no_ligvte = d.no_ligvte) LEFT JOIN entvte AS e ON(l.no_entvte = e.no_entvte) WHERE l.no_ligvte = {0} AND l.flag & 1 = 0 AND d.quarantaine = 0 GROUP BY e.no_magasin ", No_LigVte));
                readerLigVte.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    if (SqlDataResult.DataReader.Read())
                    {
                        LocLigVteFacture["no_magasin"] = SqlDataResult.DataReader.GetInt64(0);

                        if (SqlDataResult.DataReader.GetInt32(1) <= 0)
                        {
                            msg = LoadPack.Translate("La ligne LigVte n'existe pas ou n'est pas compatible");
                        }
                    }
                    else
                    {
                        msg = LoadPack.Translate("Le débit sélectionné ne peut pas être facturé !");
                    }
                };
                readerLigVte.Execute(ContexteMetier.ProgressTraitment);
                if (msg != "")
                {
                    throw new UEG_Exception(0x010000A2, msg);
                }
                _DicLigVte.Add(No_LigVte, LocLigVteFacture.MagicNumber);
                return LocLigVteFacture.MagicNumber;
            }
        }

        public void DeleteLigVte(Int64 No_LigVte)
        {
            if (_DicLigVte.ContainsKey(No_LigVte))
            {
                TClassTables LigVteFacture = _Facture.GetTables("ligvtefacture");
                // The row is marked deleted, so it leaves the totals and the link count, and the
                // index entry is dropped.
                LigVteFacture[_DicLigVte[No_LigVte]].Delete();
                _DicLigVte.Remove(No_LigVte);
            }
        }

        public void ClearLigVte()
        {
            foreach (TClassTable item in _Facture.GetTables("ligvtefacture"))
            {
                // Marks every sale-line link deleted and empties the index.
                item.Delete();
            }
            _DicLigVte.Clear();
        }

        public void ClearAc()
        {
            // Blanks the buyer address fields. If no recipient id is set either, ListCheckData
            // then reports code 4.
            SetFactureAcAddr1("");
            SetFactureAcAddr2("");
            SetFactureAcAddr3("");
            SetFactureAcCodePoste("");
            SetFactureAcNom("");
            SetFactureAcPays("");
            SetFactureAcVille("");

            SetFactureNoMembre(null);
            SetFactureNoSociete(null);
        }

        public List<MvtMagasinFacture> GetMvtMagasinFactures()
        {
            // Rows marked for deletion are skipped, so the list matches what a save would keep.
            List<MvtMagasinFacture> Locret = new List<MvtMagasinFacture>();
            foreach (var item in _Facture.GetTables("mvtmagasinfacture"))
            {
                if (!item.A_Supprimer)
                    Locret.Add(new MvtMagasinFacture(item));
            }
            return Locret;
        }

        public List<LigVteFacture> GetLigVteFactures()
        {
            List<LigVteFacture> Locret = new List<LigVteFacture>();
            foreach (var item in _Facture.GetTables("ligvtefacture"))
            {
                if (!item.A_Supprimer)
                    Locret.Add(new LigVteFacture(item));
            }
            return Locret;
        }

        [ErreurAttribut("1 : Il n'est pas possible de modifier une facture\r\n                         2 : Vous devez définir une Date Exigibilité\r\n                         3 : La facture doit être lier à une vente ou à un mouvement\r\n                         4 : Il n'y pas de destinataire\r\n                         5 : Il a trop de destinataire\r\n                         6 : Il n'y pas d'emetteur\r\n                         7 : Il a trop d'emetteur\r\n                         8 : La facture ne peut comporter les avoirs")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            // Returns the code numbers described in the attribute above; an empty list means the
            // invoice may be saved.
            List<int> liste = new List<int>();

            // On an existing invoice, only a change limited to the note passes. Editing note and
            // dateexigibilite together, or nothing but dateexigibilite, gives code 1.
            if (!IsCreation() && IsModification())
            {
                HashSet<string> modifs = _Facture.GetModifiedFields();
                if (modifs.Count == 1)
                {
                    if (modifs.First() != "note")
                    {
                        liste.Add(1);
                    }
                }
                else
                {
                    liste.Add(1);
                }
            }

            // Code 2 when no due date was ever set.
            if (_Facture["dateexigibilite"] == null)
            {
                liste.Add(2);
            }

            // A replacement invoice may have no links; any other invoice needs at least one link
            // not marked for deletion.
            if (!_Annulation)
            {
                if (GetFactureNoLien() <= 0)
                {
                    liste.Add(3);
                }
            }

            //Destinataire
            int cpt = 0;
            if (_Facture["no_societe"] != null)
            {
                cpt++;
            }
            if (_Facture["no_magasin"] != null)
            {
                cpt++;
            }
            if (_Facture["no_familleclient"] != null)
            {
                cpt++;
            }
            if (_Facture["no_membre"] != null)
            {
                cpt++;
            }

            // Without a recipient id, the typed address must stand in for one: a name or company
            // name, plus postcode, city and country.
            if (cpt == 0)
            {
                int testAdresses = 0;
                if (_Facture["ac_nom"] == null || (string)_Facture["ac_nom"] == "")
                {
                    if (_Facture["ac_raisonsociale"] == null || (string)_Facture["ac_raisonsociale"] == "")
                    {
                        testAdresses++;
                    }
                }
                if (_Facture["ac_code_poste"] == null || (string)_Facture["ac_code_poste"] == "")
                {
                    testAdresses++;
                }
                if (_Facture["ac_ville"] == null || (string)_Facture["ac_ville"] == "")
                {
                    testAdresses++;
                };
                if (_Facture["ac_pays"] == null || (string)_Facture["ac_pays"] == "")
                {
                    testAdresses++;
                };
                if (testAdresses > 0)
                {
                    liste.Add(4);
                }
            }
            else if (cpt > 1)
            {
                liste.Add(5);
            }

            //Emetteur
            cpt = 0;
            // Exactly one emitter, store or company, is required; the emitter setters already keep
            // the two exclusive.
            if (_Facture["no_societee"] != null)
            {
                cpt++;
            }
            if (_Facture["no_magasine"] != null)
            {
                cpt++;
            }

            if (cpt == 0)
            {
                liste.Add(6);
            }
            else if (cpt > 1)
            {
                liste.Add(7);
            }

            // The sens check applies only to invoices that do not replace another.
            if (GetFactureNoLastFacture() == null)
            {
                List<long> noMvtmagasins = new List<long>();
                foreach (TClassTable item in _Facture.GetTables("mvtmagasinfacture"))
                {
                    if (!item.A_Supprimer)
                    {
                        noMvtmagasins.Add((long)item["no_mvtmagasin"]);
                    }
                }

                int? sens = null;
                // The invoice sens is the opposite of its movements' sens. For example, movements
                // of sens -1 and -1 give invoice sens 1, while -1 and 1 add code 8 once. Sale-line
                // invoices keep the default.
                ContexteMetier.SQLReader(string.Format("SELECT sens FROM mvtmagasin WHERE no_mvtmagasin IN({0})", StringSQL.GenerationIN(noMvtmagasins)),
                    delegate (SQLReaderResult data)
                    {
                        if (sens != null)
                        {
                            if (sens != -data.DataReader.GetInt32(0) && !liste.Contains(8))
                            {
                                liste.Add(8);
                            }
                        }
                        sens = -data.DataReader.GetInt32(0);
                    });
                // Without movement rows, sens stays at its current value (1 for a new row).
                if (sens != null)
                {
                    _Facture["sens"] = sens;
                }
            }

            return liste;
        }

        public void SetVersionProgramme()
        {
            // Packs the product version into one long: Major in bits 56 and up, MajorRevision at
            // 48, Minor at 40, Revision in the low bits. For example, 2, 0, 3, 5 gives (2 << 56) +
            // (3 << 40) + 5.
            _Facture["version"] = ((long)LoadPack.ProductVersion.Major << 56)
                                  + ((long)LoadPack.ProductVersion.MajorRevision << 48)
                                  + ((long)LoadPack.ProductVersion.Minor << 40)
                                  + LoadPack.ProductVersion.Revision;
        }

        public Version GetVersionProgramme()
        {
            if (_Facture["version"] == null)
            {
                SetVersionProgramme();
            }
            long v = (long)_Facture["version"];
            // Unpacks the same layout, taking 8 bits for each of the first three parts and 31 bits
            // for Revision. The parts become Version(major, minor, build, revision) in that order,
            // so MajorRevision lands in Minor and Minor lands in Build.
            Version ver = new Version(((int)(v >> 56)) & 0xff, ((int)(v >> 48)) & 0xff, ((int)(v >> 40)) & 0xff, ((int)v) & 0x7fffffff);
            return ver;
        }

        public List<TVAFacture> GetTVAFactures()
        {
            var Locret = new List<TVAFacture>();
            // Only rows shown (not deleted) are returned, sorted by rate as in EvAvantSauvegarde.
            foreach (TClassTable item in _Facture.GetTables("tvafacture").A_Afficher)
            {
                TVAFacture t = new TVAFacture(this, item);
                Locret.Add(t);
            }
            Locret.Sort((TVAFacture x, TVAFacture y) => { return x.Taxe.CompareTo(y.Taxe); });
            return Locret;
        }

        public void AnnulationFacture(ContexteMetier ContexteMetier, bool reload = false)
        {
            // Acts only on objects being created. It drops all links and saves; for a replacement
            // built by ModifyFromNoFacture or ModifyFromNoLigVte, _Annulation lets that empty
            // invoice pass ListCheckData. reload then loads the saved row by its new number.
            if (IsCreation())
            {
                ClearLigVte();
                ClearMvtMagasin();
                this.Sauvegarde(ContexteMetier, true);

                if (reload)
                {
                    this.Load(ContexteMetier, new ChampWhere("facture", string.Format("facture.no_facture = {0}", GetFactureNoFacture())));
                }
            }
        }
    }
}
