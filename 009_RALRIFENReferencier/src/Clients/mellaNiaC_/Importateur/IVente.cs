/*
 * Imports a sales file line by line into an in-memory tree and then writes that tree to the
 * database as sales days, debits, sale lines and payments. TraitmentEntete routes each line to the
 * header, debit, detail and payment routines. The fields _Key, _Caisse and _Tag remember the
 * current header, register and debit, so detail and payment lines attach to the last debit read.
 * Init must run before any line, because it creates the _EntVente tree. Enregistrement walks the
 * tree, creates or reuses each sales day, skips debits already in the database, builds the rest
 * through MetierDebit and sends the result to replication.
 */
using System;
using System.Collections.Generic;
using GestionBase;
using RepCommon;
using LoadResources;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using RepMetier;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;
using logger;
using ralrifen_Ventes;
using torbeZo;
using norteRo;
using mellaNia.Common;

namespace mellaNia.Importateur
{
    /// <summary>
    /// Classe utulisée en temps que fichier d'import
    /// </summary>
    public class IVente : mellaNia.Utilitaire.Extracteur
    {
        /// <summary>
        /// One sales header: a store and a sale date, with its registers. It is keyed in _EntVente
        /// by the store number and the short-date form of the date.
        /// </summary>
        private class EntVente
        {
            /// <summary>
            /// Read from the magasin table once No_Magasin passes _AModifier, and read again in
            /// Enregistrement.
            /// </summary>
            public int Code_Magasin;
            public DateTime Date_Vte = DateTime.MinValue;
            /// <summary>
            /// Resolved store number; Enregistrement tries to resolve it again when _AModifier
            /// rejects it.
            /// </summary>
            public string No_Magasin = "";
            /// <summary>
            /// Filled by reference from _CalculNo; Enregistrement uses it for the second lookup and
            /// in the error message.
            /// </summary>
            public string Magasin = "";

            /// <summary>
            /// Registers of this header, keyed by register number.
            /// </summary>
            public Dictionary<int, EntCaisse> DCaisse = new Dictionary<int, EntCaisse>();
        }

        /// <summary>
        /// One register of a header, holding its debits keyed by tag.
        /// </summary>
        private class EntCaisse
        {
            public int Caisse;
            /// <summary>
            /// Set only in Enregistrement, when the sales day is found or created.
            /// </summary>
            public MetierJourneeVente MetierJourneeVente;
            /// <summary>
            /// Keyed by the debit tag, so a second debit line with the same tag adds to the
            /// existing debit instead of creating one.
            /// </summary>
            public Dictionary<string, DebitVente> ListDebit = new Dictionary<string, DebitVente>();
        }

        /// <summary>
        /// One sales ticket with its lines and payments, as read from the file.
        /// </summary>
        private class DebitVente
        {
            /// <summary>
            /// Composite number: low 14 bits hold the sub-number and higher bits the debit number
            /// (see _ImportDebit); null when no Code_debit field is read.
            /// </summary>
            public long? N_Debit = 0;
            public List<DetailVente> ListDetail = new List<DetailVente>();
            public List<RegVente> ListReg = new List<RegVente>();
            public string CodeClient = "";
            public string Nom = "";
            public string Prenom = "";
            public string No_Caissier = "";
            public string Libelle = "";
            /// <summary>
            /// Tag of the ticket; Enregistrement also uses it to find a debit already stored in
            /// ligvte.
            /// </summary>
            public string tagvte = "";
        }

        /// <summary>
        /// One sold line; prices are already divided by 100 when the TypeDePrix option is set.
        /// </summary>
        private class DetailVente
        {
            public string Ean13 = "";
            public decimal Pamp;
            public decimal PVU;
            public decimal PVT;
            public int Qte;
            /// <summary>
            /// Stays MinValue when no Heure field is active; copied to the sale line as it is.
            /// </summary>
            public DateTime Heure = DateTime.MinValue;
            public string No_Sous_Famille = "";
            public string Sous_Famille = "";
            public string No_CritMod = "%nil%";
            public string No_Article = "%nil%";
            public string No_Groupe_Taxe = "";
            public string No_Vendeur = "";
        }

        /// <summary>
        /// One payment of a debit; amounts are already divided by 100 under TypeDePrix.
        /// </summary>
        private class RegVente
        {
            public decimal Rg;
            public decimal Devise;
            public RepCommon.ComportementReglement OReg;
            public string NomDevise = "";
            /// <summary>
            /// MinValue means no deferred date and is written as null in Enregistrement.
            /// </summary>
            public DateTime DateDif = DateTime.MinValue;
            public string TypeReg = "";
        }

        /// <summary>
        /// Register of the current header or debit; _ImportDebit may change it through the
        /// CaisseDebit field.
        /// </summary>
        private int _Caisse;

        /// <summary>
        /// Key of the current header in _EntVente; empty until a header is read, and detail, debit
        /// and payment lines are refused while it is empty.
        /// </summary>
        private string _Key = "";
        /// <summary>
        /// Tag of the current debit; reset by each debit line, and detail or payment lines are
        /// refused while it is empty.
        /// </summary>
        private string _Tag = "";
        /// <summary>
        /// Default sub-family number, used when no group fields are read or a code cannot be
        /// resolved.
        /// </summary>
        private string _No_Sous_Famille = "";
        /// <summary>
        /// Default vendor number, used for cashier and line vendor when the file gives none.
        /// </summary>
        private string _No_Vendeur = "";

        /// <summary>
        /// Tree of everything read since Init, walked by Enregistrement.
        /// </summary>
        private Dictionary<string, EntVente> _EntVente;

        /// <summary>
        /// When true, sale lines are written with OpMaj.Aucune, so stock is left unchanged.
        /// </summary>
        private bool _SansModifStock;

        /// <summary>
        /// Number of distinct debits added, used as the total of the progress step in
        /// Enregistrement.
        /// </summary>
        private int _CptDebit;

        /// <summary>
        /// The base class receives an empty string in the fifth position; the sub-family, vendor
        /// and stock options are kept here.
        /// </summary>
        public IVente(mellaNia.Utilitaire.IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Sous_Famille, string No_Vendeur, bool ForcerMonnaies, string No_Monnaies, bool SansModifStock)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", ForcerMonnaies, No_Monnaies)
        {
            _No_Sous_Famille = No_Sous_Famille;
            _No_Vendeur = No_Vendeur;
            _SansModifStock = SansModifStock;
        }

        public override TImp TypeImport
        {
            get { return TImp.Vente; }
        }

        /// <summary>
        /// Left empty: line handling happens in TraitmentEntete.
        /// </summary>
        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {

        }

        /// <summary>
        /// Each record kind has its own type field. When that field is active, the routine runs
        /// only if the field equals the configured type value, lowercased. When the field is
        /// inactive or missing, the routine runs for every line, so one line can carry a header, a
        /// debit, a detail and a payment at once. The order header, debit, detail, payment matters,
        /// because each routine relies on the _Key and _Tag set by the one before.
        /// </summary>
        protected override void TraitmentEntete(ProgressTraitment Source, string Ligne)
        {
            InfoChamp ch2 = _InfoImportation[ChampDImportation.EntVte];
            if (ch2 != null && ch2.Actif)
            {
                if (ch2.Champ == _InfoImportation[OptionImportion.TypeEntVte].String.ToLower())
                {
                    _ImportEntete(Source, Ligne);
                }
            }
            else
            {
                _ImportEntete(Source, Ligne);
            }

            //Debit
            InfoChamp ch3 = _InfoImportation[ChampDImportation.DebVte];
            if (ch3 != null && ch3.Actif)
            {
                if (ch3.Champ == _InfoImportation[OptionImportion.TypeDebVte].String.ToLower())
                {
                    _ImportDebit(Source, Ligne);
                }
            }
            else
            {
                _ImportDebit(Source, Ligne);
            }

            //Detail
            InfoChamp ch4 = _InfoImportation[ChampDImportation.DetVte];
            if (ch4 != null && ch4.Actif)
            {
                if (ch4.Champ == _InfoImportation[OptionImportion.TypeDetVte].String.ToLower())
                {
                    _ImportDetail(Source, Ligne);
                }
            }
            else
            {
                _ImportDetail(Source, Ligne);
            }

            //Règlement
            InfoChamp ch5 = _InfoImportation[ChampDImportation.RegVte];
            if (ch5 != null && ch5.Actif)
            {
                if (ch5.Champ == _InfoImportation[OptionImportion.TypeRegVte].String.ToLower())
                {
                    _ImportReglement(Source, Ligne);
                }
            }
            else
            {
                _ImportReglement(Source, Ligne);
            }
        }

        /// <summary>
        /// Reads a header line and makes its store/date entry and its register current. A missing
        /// store or date field throws. A repeated header with the same store and date reuses the
        /// first entry.
        /// </summary>
        private void _ImportEntete(ProgressTraitment Source, string Ligne)
        {
            EntVente vte = new EntVente();
            string NoMoisJour = "";

            DescriptionChamp descMagasin = this.IExtracteur.InfoTables.ReturnObject("ref_magasin").Champs.ReturnObject("code_magasin");
            InfoChamp ch2 = _InfoImportation[ChampDImportation.Magasin];
            if (ch2.Actif)
            {
                // With the MagasinPolaris option off, the store code is resolved through _CalculNo
                // and its lookup state; otherwise it is resolved by NoMagasin.
                if ((int)_InfoImportation[OptionImportion.MagasinPolaris].TBool == 0)
                {
                    vte.No_Magasin = _CalculNo(Source, ALaBonneTaille(ch2.Champ, descMagasin), _ErrMagasin, _RMagasin, ref _OpenMagasin, ref vte.Magasin, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref NoMoisJour, null);
                }
                else
                {
                    vte.No_Magasin = NoMagasin(Source, ALaBonneTaille(ch2.Champ, descMagasin));
                }
                // The numeric store code is read only when the resolved number passes _AModifier;
                // otherwise Code_Magasin stays 0 until Enregistrement.
                if (_AModifier(vte.No_Magasin))
                    vte.Code_Magasin = Convert.ToInt32(IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT code_magasin FROM magasin WHERE no_magasin = {0}", vte.No_Magasin)));
            }
            else
            {
                throw new UEG_Exception(ErrorSystem.BadValueImport, new object[] { LoadPack.Translate("Magasin") });
            }

            InfoChamp ch3 = _InfoImportation[ChampDImportation.DateVte];
            if (ch3.Actif)
            {
                vte.Date_Vte = DeFormatDate(ch3.Champ, OptionImportion.TypeDate);
            }
            else
            {
                throw new UEG_Exception(ErrorSystem.BadValueImport, new object[] { LoadPack.Translate("Date de ventes") });
            }

            // The short date format follows the current culture, so the same date always gives the
            // same key within one run.
            _Key = string.Format("{0}-{1:d}", vte.No_Magasin, vte.Date_Vte);
            // Only the first header for a key is kept; the new vte object is dropped when the key
            // already exists.
            if (!_EntVente.ContainsKey(_Key))
            {
                _EntVente.Add(_Key, vte);
            }

            // Without an active Caisse field, all debits go to register 0 unless a debit line
            // names another.
            InfoChamp ch4 = _InfoImportation[ChampDImportation.Caisse];
            if (ch4.Actif)
            {
                _Caisse = Convert.ToInt32(ch4.Champ);
                if (!_EntVente[_Key].DCaisse.ContainsKey(_Caisse))
                {
                    EntCaisse caisse = new EntCaisse();
                    caisse.Caisse = Convert.ToInt32(ch4.Champ);
                    _EntVente[_Key].DCaisse.Add(_Caisse, caisse);
                }
            }
            else
            {
                _Caisse = 0;
                if (!_EntVente[_Key].DCaisse.ContainsKey(_Caisse))
                {
                    EntCaisse caisse = new EntCaisse();
                    caisse.Caisse = 0;
                    _EntVente[_Key].DCaisse.Add(_Caisse, caisse);
                }
            }

            // Register numbers outside 0 to 9999 are rejected; the check runs after the register
            // has been added to the dictionary.
            if (_EntVente[_Key].DCaisse[_Caisse].Caisse < 0 || _EntVente[_Key].DCaisse[_Caisse].Caisse > 9999)
            {
                throw new UEG_Exception(ErrorSystem.BadValueImport, new object[] { LoadPack.StringFormat("Caisse {0} non supporté par le systéme", _EntVente[_Key].DCaisse[_Caisse].Caisse) });
            }
        }

        /// <summary>
        /// Reads a debit line, works out its number and tag, and adds a DebitVente to the current
        /// register unless one with that tag exists. The tag then becomes the target of the
        /// following detail and payment lines.
        /// </summary>
        private void _ImportDebit(ProgressTraitment Source, string Ligne)
        {
            if (_Key == "")
            {
                MessageErr(LoadPack.StringFormat("Entête de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            // An active CaisseDebit field moves the current register, creating it under the
            // current header if needed.
            InfoChamp caisse = _InfoImportation[ChampDImportation.CaisseDebit];
            if (caisse.Actif)
            {
                _Caisse = Convert.ToInt32(caisse.Champ);
                if (!_EntVente[_Key].DCaisse.ContainsKey(_Caisse))
                {
                    EntCaisse entCaisse = new EntCaisse();
                    entCaisse.Caisse = Convert.ToInt32(caisse.Champ);
                    _EntVente[_Key].DCaisse.Add(_Caisse, entCaisse);
                }
            }

            if (_EntVente[_Key].DCaisse[_Caisse].Caisse < 0 || _EntVente[_Key].DCaisse[_Caisse].Caisse > 9999)
            {
                throw new UEG_Exception(ErrorSystem.BadValueImport, new object[] { LoadPack.StringFormat("Caisse {0} non supporté par le systéme", _EntVente[_Key].DCaisse[_Caisse].Caisse) });
            }


            // The cashier defaults to the vendor given to the constructor. An unknown cashier code
            // reports an error and drops the line before _Tag is reset.
            string No_Vendeur = _No_Vendeur;
            InfoChamp ch2 = _InfoImportation[ChampDImportation.Caisier];
            if (ch2.Actif)
            {
                DescriptionChamp message_erreur = this.IExtracteur.InfoTables.ReturnObject("vendeur").Champs.ReturnObject("code_vendeur");
                // Single quotes are doubled before the code is placed in the _RVendeur query text.
                No_Vendeur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format(this._RVendeur, ALaBonneTaille(ch2.Champ, message_erreur).Replace("'", "''")));
                if (No_Vendeur == "")
                {
                    this.MessageErr(LoadPack.StringFormat("Le code vendeur {0} n'existe pas", ALaBonneTaille(ch2.Champ, message_erreur)));
                    return;
                }
            }

            string Code_Client = "";
            string Nom_Client = "";
            string Prenom_Client = "";
            string Libelle_vente = "";
            InfoTable membre = this.IExtracteur.InfoTables.ReturnObject("membre");
            InfoTable ligvte = this.IExtracteur.InfoTables.ReturnObject("ligvte");
            DescriptionChamp descNom_Client = membre.Champs.ReturnObject("nom");
            DescriptionChamp descPrenom_Client = membre.Champs.ReturnObject("prenom");
            DescriptionChamp descLigvte_Libelle = ligvte.Champs.ReturnObject("libelle");
            DescriptionChamp descLigvte_Tag = ligvte.Champs.ReturnObject("tag");

            InfoChamp chcode_client = _InfoImportation[ChampDImportation.CodeClient];
            if (chcode_client.Actif)
            {
                Code_Client = chcode_client.Champ;
            }

            InfoChamp chnom_client = _InfoImportation[ChampDImportation.NomClient];
            if (chnom_client.Actif)
            {
                Nom_Client = ALaBonneTaille(chnom_client.Champ, descNom_Client);
            }

            InfoChamp chprenom_client = _InfoImportation[ChampDImportation.PrenomClient];
            if (chprenom_client.Actif)
            {
                Prenom_Client = ALaBonneTaille(chprenom_client.Champ, descPrenom_Client);
            }

            InfoChamp chlibelle_vente = _InfoImportation[ChampDImportation.LibelleVente];
            if (chlibelle_vente.Actif)
            {
                Libelle_vente = ALaBonneTaille(chlibelle_vente.Champ, descLigvte_Libelle);
            }

            InfoChamp chLigvte_Tag = _InfoImportation[ChampDImportation.TagVente];
            InfoChamp chDebit_Tag = _InfoImportation[ChampDImportation.Code_debit];

            // Reset so a tag from the previous debit is never reused when this line yields none.
            _Tag = "";
            long? debitVente = null;

            DebitVente deboit = new DebitVente();
            if (chDebit_Tag.Actif)
            {
                // With DebFormat set, "a-b" becomes a + (b << 14): for "5-3" that is 5 + 3 × 16384
                // = 49157, and a single part is taken as it is. Without DebFormat, the value is
                // shifted, so 7 gives 114688 with a zero sub-number.
                if (_InfoImportation[OptionImportion.DebFormat].TBool == TBool.True)
                {
                    string[] split = chDebit_Tag.Champ.Split(new char[] { '-' });
                    if (split.Length > 1)
                    {
                        debitVente = Convert.ToInt64(split[0]) + (Convert.ToInt64(split[1]) << 14);
                    }
                    else
                    {
                        debitVente = Convert.ToInt64(split[0]);
                    }
                }
                else
                {
                    debitVente = Convert.ToInt64(chDebit_Tag.Champ) << 14;
                }

                // Built tag: sale date as yyyy-MM-dd, then store code, register and composite
                // debit number, joined by dashes, for example date-3-2-49157 for store 3, register
                // 2 and debit "5-3".
                _Tag = string.Format("{0:yyyy-MM-dd}-{1}-{2}-{3}", _EntVente[_Key].Date_Vte, _EntVente[_Key].Code_Magasin, _EntVente[_Key].DCaisse[_Caisse].Caisse, debitVente);// ChampDImportation.Code_debit
            }

            // An active TagVente field replaces the built tag, cut to the size of ligvte.tag.
            if (chLigvte_Tag.Actif)
            {
                _Tag = ALaBonneTaille(chLigvte_Tag.Champ, descLigvte_Tag);
            }
            // A debit already held under this tag keeps its first client, cashier and label; later
            // lines only add details or payments to it.
            if (!_EntVente[_Key].DCaisse[_Caisse].ListDebit.ContainsKey(_Tag))
            {

                // Leading zeros are removed from the client code: "00123" gives "123" and "000"
                // gives "".
                deboit.CodeClient = Code_Client.Trim().TrimStart('0');
                deboit.N_Debit = debitVente; 
                deboit.Nom = Nom_Client.Trim();
                deboit.Prenom = Prenom_Client.Trim();
                deboit.No_Caissier = No_Vendeur;
                deboit.Libelle = Libelle_vente;
                deboit.tagvte = _Tag;
                _EntVente[_Key].DCaisse[_Caisse].ListDebit.Add(_Tag, deboit);
                _CptDebit++;
            }

            // Neither a Code_debit nor a TagVente field gave a tag, so the line is rejected with
            // an exception.
            if (_Tag == "")
            {
                throw new UEG_Exception(ErrorSystem.BadValueImport, new object[] { LoadPack.Translate("Tag du ticket") });
            }
        }

        /// <summary>
        /// Reads a sale line and appends it to the current debit. It needs a current header and
        /// debit, resolves the EAN or sub-family and vendor, and scales prices under TypeDePrix.
        /// </summary>
        private void _ImportDetail(ProgressTraitment Source, string Ligne)
        {
            if (_Key == "")
            {
                MessageErr(LoadPack.StringFormat("Entête de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            if (_Tag == "")
            {
                MessageErr(LoadPack.StringFormat("Débit de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            DetailVente detail = new DetailVente();

            InfoChamp ch2 = _InfoImportation[ChampDImportation.Ean];
            if (ch2.Actif)
            {
                // The EAN is taken by Ean from the whole line, not from the field value; an empty
                // field means no EAN.
                if (ch2.Champ != "")
                {
                    detail.Ean13 = Ean(Ligne);
                }
                else
                {
                    detail.Ean13 = "";
                }
            }
            else
            {
                detail.Ean13 = "";
            }

            string NoSF = "";
            DescriptionChamp descSF = this.IExtracteur.InfoTables.ReturnObject("ref_sous_famille").Champs.ReturnObject("code_sous_famille");

            // The default sub-family holds unless group fields resolve to another.
            detail.No_Sous_Famille = _No_Sous_Famille;
            // Under RFSPolaris, only Groupe3 is used, resolved through _RSousFamilleNormal.
            if (_InfoImportation[OptionImportion.RFSPolaris].TBool == TBool.True)
            {
                InfoChamp chg3 = _InfoImportation[ChampDImportation.Groupe3];
                if (chg3.Actif)
                {
                    detail.No_Sous_Famille = _CalculNo(Source, chg3.Champ, _ErrSous_Famille, _RSousFamilleNormal, ref _OpenSous_Famille, ref detail.Sous_Famille, "ref_sous_famille", "code_sous_famille", LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref NoSF, null);
                }
                else
                {
                    detail.No_Sous_Famille = _No_Sous_Famille;
                }
            }
            else
            {
                InfoChamp chg0 = _InfoImportation[ChampDImportation.Groupe0];
                InfoChamp chg1 = _InfoImportation[ChampDImportation.Groupe1];
                InfoChamp chg2 = _InfoImportation[ChampDImportation.Groupe2];
                InfoChamp chg3 = _InfoImportation[ChampDImportation.Groupe3];

                // Otherwise active group fields 0 to 3 are joined with the SepRFS separator in
                // that order: Groupe0 "A" and Groupe2 "C" with "." give "A.C".
                string Sep = _InfoImportation[OptionImportion.SepRFS].String;

                string RFS = "";
                int nb = 0;

                if (chg0.Actif)
                {
                    RFS += chg0.Champ;
                    nb++;
                }

                if (chg1.Actif)
                {
                    if (nb > 0)
                    {
                        RFS += Sep;
                    }
                    RFS += chg1.Champ;
                    nb++;
                }

                if (chg2.Actif)
                {
                    if (nb > 0)
                    {
                        RFS += Sep;
                    }
                    RFS += chg2.Champ;
                    nb++;
                }

                if (chg3.Actif)
                {
                    if (nb > 0)
                    {
                        RFS += Sep;
                    }
                    RFS += chg3.Champ;
                    nb++;
                }

                // A joined code longer than the code_sous_famille column throws BadSizeImport.
                if (RFS.Length > descSF.Taille)
                {
                    throw new UEG_Exception(ErrorSystem.BadSizeImport, new object[] { });
                }

                if (RFS != "")
                {
                    detail.No_Sous_Famille = _CalculNo(Source, RFS, _ErrSous_Famille, _RSousFamille, ref _OpenSous_Famille, ref detail.Sous_Famille, "ref_sous_famille", "code_sous_famille", LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref NoSF, null);
                }
                else
                {
                    // Active group fields that are all empty give an empty code, which throws; no
                    // active groups keep the default.
                    if (nb != 0)
                    {
                        throw new UEG_Exception(ErrorSystem.BadValueImport, new object[] { LoadPack.Translate("Sous-Famille") });
                    }
                }
            }

            // An unknown line vendor reports an error and drops only this sale line.
            InfoChamp chVend = _InfoImportation[ChampDImportation.Vendeur];
            if (chVend.Actif)
            {
                DescriptionChamp message_erreur = this.IExtracteur.InfoTables.ReturnObject("vendeur").Champs.ReturnObject("code_vendeur");
                detail.No_Vendeur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format(this._RVendeur, ALaBonneTaille(chVend.Champ, message_erreur).Replace("'", "''")));
                if (detail.No_Vendeur == "")
                {
                    this.MessageErr(LoadPack.StringFormat("Le code vendeur {0} n'existe pas", ALaBonneTaille(chVend.Champ, message_erreur)));
                    return;
                }
            }

            // Quantity is required; an inactive Qte field throws.
            InfoChamp chQte = _InfoImportation[ChampDImportation.Qte];
            if (chQte.Actif)
            {
                detail.Qte = chQte.ChampInt;
            }
            else
            {
                throw new UEG_Exception(ErrorSystem.BadValueImport, new object[] { LoadPack.Translate("Quantité") });
            }

            InfoChamp chPA = _InfoImportation[ChampDImportation.PA];
            if (chPA.Actif)
            {
                detail.Pamp = chPA.ChampNumeric;
            }

            InfoChamp chPVU = _InfoImportation[ChampDImportation.PVU];
            if (chPVU.Actif)
            {
                detail.PVU = chPVU.ChampNumeric;
            }

            InfoChamp chPVT = _InfoImportation[ChampDImportation.PVT];
            if (chPVT.Actif)
            {
                detail.PVT = chPVT.ChampNumeric;
            }

            // TypeDePrix means amounts come in hundredths: 1250 becomes 12.50. Only active fields
            // are divided.
            if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
            {
                if (chPA.Actif)
                {
                    detail.Pamp = detail.Pamp / 100;
                }
                if (chPVU.Actif)
                {
                    detail.PVU = detail.PVU / 100;
                }
                if (chPVT.Actif)
                {
                    detail.PVT = detail.PVT / 100;
                }
            }

            InfoChamp chh = _InfoImportation[ChampDImportation.Heure];
            if (chh.Actif)
            {
                // Parsed with Convert.ToDateTime under the current culture; a bad value throws.
                detail.Heure = Convert.ToDateTime(chh.Champ);
            }

            // The detail is added to the debit named by _Tag in the current register.
            _EntVente[_Key].DCaisse[_Caisse].ListDebit[_Tag].ListDetail.Add(detail);
        }

        /// <summary>
        /// Reads a payment line and appends it to the current debit, with the same header and debit
        /// checks as sale lines.
        /// </summary>
        private void _ImportReglement(ProgressTraitment Source, string Ligne)
        {
            if (_Key == "")
            {
                MessageErr(LoadPack.StringFormat("Entête de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            if (_Tag == "")
            {
                MessageErr(LoadPack.StringFormat("Débit de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            RegVente reg = new RegVente();

            InfoChamp ch2 = _InfoImportation[ChampDImportation.MontantRg];
            if (ch2.Actif)
            {
                reg.Rg = ch2.ChampNumeric;
            }

            InfoChamp ch8 = _InfoImportation[ChampDImportation.DeviseRg];
            if (ch8.Actif)
            {
                reg.Devise = ch8.ChampNumeric;
            }

            // Amount and currency value are divided by 100 under TypeDePrix, as for prices.
            if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
            {
                if (ch8.Actif)
                {
                    reg.Devise = reg.Devise / 100;
                }
                if (ch2.Actif)
                {
                    reg.Rg = reg.Rg / 100;
                }
            }

            InfoChamp ch5 = _InfoImportation[ChampDImportation.Devise];
            if (ch5.Actif)
            {
                // Currency name and payment type are lowercased before storage.
                reg.NomDevise = ch5.Champ.ToLower();
            }

            InfoChamp ch3 = _InfoImportation[ChampDImportation.DateRg];
            // An empty date field leaves DateDif at MinValue, which Enregistrement writes as no
            // deferred date.
            if (ch3.Actif && ch3.Champ != "")
            {
                reg.DateDif = DeFormatDate(ch3.Champ, OptionImportion.TypeDate);
            }

            InfoChamp ch7 = _InfoImportation[ChampDImportation.Rg];
            if (ch7.Actif)
            {
                reg.TypeReg = ch7.Champ.ToLower();
            }

            InfoChamp ch9 = _InfoImportation[ChampDImportation.TypeRg];
            if (ch9.Actif)
            {
                // The field holds the integer value of the ComportementReglement enum.
                reg.OReg = (RepCommon.ComportementReglement)Convert.ToInt32(ch9.Champ);
            }

            // Payments go to the debit named by _Tag, after any earlier payments.
            _EntVente[_Key].DCaisse[_Caisse].ListDebit[_Tag].ListReg.Add(reg);
        }

        /// <summary>
        /// Prepares one progress step and empties the tree and debit counter; it must run before
        /// the first line.
        /// </summary>
        protected override void Init(ProgressTraitment Source)
        {
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des ventes"), LoadPack.Translate("Traitement du fichier"), false));

            Source.Stats.Invalidate();
            IExtracteur.Message(LoadPack.Translate("Traitement des ventes"));

            _EntVente = new Dictionary<string, EntVente>();
            _CptDebit = 0;
        }

        /// <summary>
        /// After any line error, nothing is written and processing is stopped through
        /// _ToBeContinue. Otherwise the write happens here only in graphical mode; Enregistrement
        /// is public for other callers.
        /// </summary>
        protected override void Fin(ProgressTraitment Source)
        {
            if (CptError != 0)
            {
                _ToBeContinue = false;
                return;
            }

            if (_IExtracteur.Graphique)
            {
                this.Enregistrement(Source);
            }
        }

        /// <summary>
        /// Writes the tree inside one SQLReader callback. For each register with debits it resolves
        /// the store, finds or creates the sales day, and skips debits already stored under the
        /// same tag or number. It builds the remaining debits with their lines and payments and
        /// saves each one separately. Replication is requested inside the callback with the reader
        /// and again afterwards with the progress source.
        /// </summary>
        public override void Enregistrement(ProgressTraitment Source)
        {
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des ventes"), LoadPack.Translate("Ecriture dans la base"), true));
            // Progress total is _CptDebit; it advances once per debit, whether written or skipped.
            Source.Stats.ChangeToStep(0, _CptDebit);
            Source.Stats.Invalidate();
            ContexteMetier contextemetier = _IExtracteur.CreateContexteMetier(Source);
            contextemetier.SQLReader((SQLDirectReader Reader) =>
                {
                    InfoChamp chMag = _InfoImportation[ChampDImportation.Magasin];
                    // NbTaux counts active group fields: all four normally, only Groupe3 under
                    // RFSPolaris. When zero, unresolved sub-families keep their value without a
                    // second lookup.
                    int NbTaux = 0;
                    InfoChamp chg0 = _InfoImportation[ChampDImportation.Groupe0];
                    InfoChamp chg1 = _InfoImportation[ChampDImportation.Groupe1];
                    InfoChamp chg2 = _InfoImportation[ChampDImportation.Groupe2];
                    InfoChamp chg3 = _InfoImportation[ChampDImportation.Groupe3];
                    if (_InfoImportation[OptionImportion.RFSPolaris].TBool == TBool.False)
                    {
                        if (chg0.Actif)
                        {
                            NbTaux++;
                        }
                        if (chg1.Actif)
                        {
                            NbTaux++;
                        }
                        if (chg2.Actif)
                        {
                            NbTaux++;
                        }
                        if (chg3.Actif)
                        {
                            NbTaux++;
                        }
                    }
                    else
                    {
                        if (chg3.Actif)
                        {
                            NbTaux++;
                        }
                    }

                    long? no_entvte;

                    foreach (EntVente entvte in _EntVente.Values)
                    {
                        foreach (EntCaisse ca in entvte.DCaisse.Values)
                        {
                            // Registers without debits are skipped, so no empty sales day is
                            // created.
                            if (ca.ListDebit.Count > 0)
                            {
                                // A store number still rejected by _AModifier is looked up again
                                // from the raw store code. If it still fails, the return leaves
                                // the whole callback, so later days and the replication call
                                // inside it are skipped.
                                if (!_AModifier(entvte.No_Magasin))
                                {
                                    if (chMag.Actif)
                                    {
                                        entvte.No_Magasin = NoMagasin(Source, entvte.Magasin.Replace("'", "''"));

                                        if (!_AModifier(entvte.No_Magasin))
                                        {
                                            MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", entvte.Magasin.ToUpper()));
                                            return;
                                        }
                                    }
                                }
                                // The store code is read again from the resolved number; here the
                                // number is quoted in the SQL text.
                                entvte.Code_Magasin = Convert.ToInt32(contextemetier.SQLReader(string.Format("SELECT code_magasin FROM magasin WHERE no_magasin = '{0}'", entvte.No_Magasin)));


                                //vérification de l'existence de la journée de vente, signalée si elle est déjà clôturée

                                no_entvte = null;
                                // Looks for the sales day of this store, register and date. A
                                // closed day is only reported; its debits are still processed
                                // below.
                                contextemetier.SQLReader(string.Format("SELECT no_entvte, cloture FROM entvte WHERE no_magasin = '{0}' AND caisse = '{1}' AND date_vte = '{2}' "
                                                                            , entvte.No_Magasin
                                                                            , ca.Caisse
                                                                            , StringSQL.FormatSQLDate(entvte.Date_Vte)), delegate(SQLReaderResult data)
                                    {
                                        no_entvte = data.DataReader.GetInt64(0);
                                        if (data.DataReader.GetBoolean(1))
                                        {
                                            MessageErr(LoadPack.StringFormat("Journée de vente du {0:d} du magasin {1} de la caisse {2} est clôturée ", entvte.Date_Vte, entvte.Code_Magasin, ca.Caisse));
                                        }
                                    });

                                // With no matching row, a new sales day is created and saved at
                                // once, so its number is available to the debit queries.
                                if (!no_entvte.HasValue)
                                {
                                    ca.MetierJourneeVente = MetierJourneeVente.CreateMetierJourneeVente(contextemetier, entvte.Date_Vte, Convert.ToInt64(entvte.No_Magasin), (short)ca.Caisse, true, true, false);
                                    ca.MetierJourneeVente.Sauvegarde(contextemetier, true);
                                    no_entvte = ca.MetierJourneeVente.GetEntVteNoEntVte();
                                }
                                else
                                {
                                    ca.MetierJourneeVente = MetierJourneeVente.LoadEntVte(contextemetier, no_entvte.Value, true, true);
                                }

                                foreach (DebitVente deb in ca.ListDebit.Values)
                                {
                                    int nbDetail = 0;
                                    int nbReg = 0;

                                    //detection présence de tag, pas de n_debit pour recherche, 
                                    //si aucun résultat, alors recherche avec pseudo n_debit (ancienne méthode recyclage tag fidélity)
                                    string requeteCount = "";
                                    long? count = null;
                                    // A debit counts as already stored when a ligvte row has the
                                    // same tag.
                                    if (deb.tagvte != "")
                                    {
                                        requeteCount = string.Format("SELECT no_ligvte FROM ligvte WHERE tag = '{0}'", deb.tagvte.Replace("'", "''"));
                                        count = (long?)contextemetier.SQLReader(requeteCount);
                                    }

                                    // Without a tag match, the debit number is searched inside
                                    // this sales day.
                                    if (!count.HasValue && deb.N_Debit.HasValue)
                                    {
                                        // With a zero sub-number, the mask ~16383 drops the low 14
                                        // bits of stored values: 114688 matches any n_debit from
                                        // 114688 to 131071.
                                        if ((deb.N_Debit.Value & 16383) == 0)
                                        {
                                            requeteCount = string.Format("SELECT no_ligvte FROM ligvte WHERE no_entvte = '{0}' AND n_debit & {2} = '{1}'", ca.MetierJourneeVente.GetEntVteNoEntVte(), deb.N_Debit, ~16383);
                                        }
                                        else
                                        {
                                            // With a sub-number present, only the exact composite
                                            // number matches.
                                            requeteCount = string.Format("SELECT no_ligvte FROM ligvte WHERE no_entvte = '{0}' AND n_debit = '{1}'", ca.MetierJourneeVente.GetEntVteNoEntVte(), deb.N_Debit, ~16383);
                                        }

                                        count = (long?)contextemetier.SQLReader(requeteCount);
                                    }

                                    // Only debits with no match are created; existing ones are
                                    // left unchanged.
                                    if (!count.HasValue)
                                    {
                                        // A debit without a cashier takes the default vendor; the
                                        // number must convert to Int64.
                                        if (deb.No_Caissier == "")
                                        {
                                            deb.No_Caissier = _No_Vendeur;
                                        }
                                        MetierDebit md = ca.MetierJourneeVente.CreateDebit(contextemetier, Convert.ToInt64(deb.No_Caissier));


                                        // For a client code other than "" or "0", the card is
                                        // looked up. When no card is attached, a client is created
                                        // with the file's name, the day's store and date, the
                                        // default country and the default card type if set, then
                                        // the card is attached again.
                                        if (deb.CodeClient != "" && deb.CodeClient != "0")
                                        {
                                            md.AddCarte(contextemetier, null, null, null, deb.CodeClient, null);
                                            if (!md.IsCarte())
                                            {
                                                MetierClient client = MetierClient.CreateClient(contextemetier);
                                                client.SetMembreNom(deb.Nom);
                                                client.SetMembrePrenom(deb.Prenom);
                                                client.SetFamilleClientNoMagasin(ca.MetierJourneeVente.GetEntVteNoMagasin());
                                                client.SetFamilleClientDateCreate(ca.MetierJourneeVente.GetEntVteDateVte());
                                                client.SetAdressesNoPays(Convert.ToInt64(_UserParams.LocalComportement.PaysDefaut));
                                                client.SetCodeBarre(deb.CodeClient);
                                                if (contextemetier.UserParams.LocalComportement.OptionClient.CarteDefaut != "")
                                                {
                                                    client.SetNoTypeCarte(Convert.ToInt64(contextemetier.UserParams.LocalComportement.OptionClient.CarteDefaut));
                                                }
                                                client.Sauvegarde(contextemetier, false);
                                                md.AddCarte(contextemetier, null, null, null, deb.CodeClient, null);
                                            }
                                        }


                                        if (deb.tagvte != "")
                                        {
                                            md.SetLigVteTag(deb.tagvte);
                                        }
                                        md.SetLigVteLibelle(deb.Libelle);
                                        // AddCarte is called again for every created debit, with
                                        // the client code even when it is empty.
                                        md.AddCarte(contextemetier, null, null, null, deb.CodeClient, null);
                                        foreach (DetailVente det in deb.ListDetail)
                                        {
                                            MetierDebit.DetVte mdv = null;
                                            // A line with an EAN is added by barcode; otherwise it
                                            // is added by sub-family number. Both use quantity 1,
                                            // then the real values are set below.
                                            if (det.Ean13 != "")
                                            {
                                                mdv = md.AddDetail(contextemetier, det.Ean13, QueVeuxTu.TAction.Add, 1, null);
                                            }
                                            else
                                            {
                                                // An unresolved sub-family is looked up by code
                                                // within the referencier, excluding quarantined
                                                // rows; under RFSPolaris no second lookup is made.
                                                if (!_AModifier(det.No_Sous_Famille) && NbTaux > 0)
                                                {
                                                    if (_InfoImportation[OptionImportion.RFSPolaris].TBool == TBool.False)
                                                    {
                                                        det.No_Sous_Famille = IExtracteur.DonneeMoiLeNoDe(Reader, string.Format("SELECT no_sous_famille FROM ref_sous_famille WHERE code_sous_famille = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0", det.Sous_Famille.Replace("'", "''"), _No_Param_Referencier));
                                                    }
                                                    if (!_AModifier(det.No_Sous_Famille))
                                                    {
                                                        MessageErr(LoadPack.StringFormat("Le code sous-famille ({0}) n'est pas défini", det.Sous_Famille.ToUpper()));
                                                        // Still unresolved, the line is reported and falls
                                                        // back to the default sub-family.
                                                        det.No_Sous_Famille = _No_Sous_Famille;
                                                    }
                                                }
                                                mdv = md.AddDetail(contextemetier, Convert.ToInt64(det.No_Sous_Famille), 1, null);
                                            }
                                            // Time, vendor, prices and quantity from the file
                                            // replace those set by AddDetail.
                                            mdv.Heure = det.Heure;
                                            if (det.No_Vendeur == "")
                                            {
                                                det.No_Vendeur = _No_Vendeur;
                                            }
                                            mdv.SetVendeur(contextemetier, Convert.ToInt64(det.No_Vendeur));
                                            mdv.PAMP = det.Pamp;
                                            mdv.PV = det.PVU;
                                            mdv.QT_Vte = det.Qte;
                                            mdv.PVT = det.PVT;
                                            // With SansModifStock, the line is saved without stock
                                            // update.
                                            if (_SansModifStock)
                                            {
                                                mdv.Maj = OpMaj.Aucune;
                                            }
                                            nbDetail++;
                                        }
                                        // Each payment is added by its lowercased type name, then
                                        // its currency value, deferred date and amount are set.
                                        foreach (RegVente reg in deb.ListReg)
                                        {
                                            MetierDebit.ModReg modReg = md.AddModReg(reg.TypeReg.ToLower(), reg.Rg, null, null);
                                            modReg.SetDevise(reg.Devise);
                                            modReg.Date_Dif = (reg.DateDif == DateTime.MinValue) ? null : new DateTime?(reg.DateDif);
                                            modReg.Rg = reg.Rg;
                                            nbReg++;
                                        }

                                        // A failed save is logged as a warning with the sale's
                                        // details when they can be read, and the loop moves on to
                                        // the next debit.
                                        try
                                        {
                                            md.Sauvegarde(contextemetier, true);
                                        }
                                        catch (Exception e)
                                        {
                                            // Any exception while reading the sale info is
                                            // ignored, so the warning is still logged.
                                            string vin = "";
                                            try
                                            {
                                                vin = md.InfoVente().ToString();
                                            }
                                            catch { 
                                            }

                                            contextemetier.Logs.Warning(e, "<br/>" + vin);
                                        }
                                    }
                                    Source.Stats.CurrentNbMade++;
                                }
                            }
                        }
                    }

                    // Replication is requested with the reader while the callback is still open.
                    _IExtracteur.SendToReplicateur(Reader, AddControlFile());
                }
            );
            // Replication is requested again with the progress source after the callback.
            _IExtracteur.SendToReplicateur(Source, AddControlFile());
        }
    }
}
