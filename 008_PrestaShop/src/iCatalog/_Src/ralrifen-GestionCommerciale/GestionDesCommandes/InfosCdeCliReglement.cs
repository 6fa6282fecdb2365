using TemplateObjet;
using LoadResources;
using System;
using RepGestionSQL;
using System.Data;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;

namespace sydaZo.GestionCdes
{
    /// <summary>
    /// Fiche de réglement d'une fiche de commande client
    /// </summary>
    public class InfosCdeCliReglement
    {
        /// <summary>
        /// Fiche existe déjà
        /// </summary>
        private bool _Exists;
        
        /// <summary>
        /// N° du modreg
        /// </summary>
        private string _NoSiModReg = "";
        
        /// <summary>
        /// Réferénce du mode de réglement
        /// </summary>
        private string _NoReglement = "";
        
        /// <summary>
        /// Libelle du mode de réglement
        /// </summary>
        private string _Libelle = "";
        
        /// <summary>
        /// Libelle court
        /// </summary>
        private string _ShortLibelle = "";
        
        /// <summary>
        /// N° de transaction associé au versement de l'argent
        /// </summary>
        private string _TransacID = "";
        
        /// <summary>
        /// Montant à régler
        /// </summary>
        private decimal _Rg;
        
        /// <summary>
        /// Valeur de la devise au jour de la transaction
        /// </summary>
        private decimal _ValeurDevise;
        
        /// <summary>
        /// Bon associé lors de paiements CVA
        /// </summary>
        private string _NoBon;
        
        /// <summary>
        /// Est ce que la fiche a déjà été prise en compte ?
        /// </summary>
        // ReSharper disable once InconsistentNaming
        internal bool _DejaPrisEnCompte = false;

        /// <summary>
        /// Original prise en compte
        /// </summary>
        public bool _OriginalDejaPrisEnCompte = false;
        
        /// <summary>
        /// N° de la commande associé
        /// </summary>
        internal string _NoSiCde = "";

        /// <summary>
        /// Flag d'état afin de savoir si besoin support anti arnaque via le code
        /// </summary>
        // ReSharper disable once InconsistentNaming
        private ComportementReglement _Flag;

        /// <summary>
        /// Date du réglement
        /// </summary>
        private DateTime _DateReg = DateTime.Now;
        #region Accesseurs
        /// <summary>
        /// N° de la fiche de modreg
        /// </summary>
        public string NoSiModReg => _NoSiModReg;

        /// <summary>
        /// Libelle du Moyen de paiement
        /// </summary>
        public string Libelle => _Libelle;

        /// <summary>
        /// Donne la référence du mode de réglement
        /// </summary>
        public string NoReglement => _NoReglement;

        /// <summary>
        /// Le libellé coutr
        /// </summary>
        public string ShortLibelle => _ShortLibelle;

        /// <summary>
        /// N° de transaction
        /// </summary>
        public string TransacID => _TransacID;

        /// <summary>
        /// Montant à régler
        /// </summary>
        public decimal Montant => _Rg;

        /// <summary>
        /// Valeur de la devise
        /// </summary>
        public decimal ValeurDevise => _ValeurDevise;

        /// <summary>
        /// Bon associé aux paiement CVA
        /// </summary>
        public string NoBon => _NoBon;

        /// <summary>
        /// Si la fiche a été prise en compte
        /// </summary>
        public bool DejaPrisEnCompte => _DejaPrisEnCompte;

        /// <summary>
        /// N° de la commande du client
        /// </summary>
        public string NoSiCde => _NoSiCde;

        /// <summary>
        /// Flag Comportement du réglement
        /// </summary>
        public ComportementReglement Flag => _Flag;

        /// <summary>
        /// Date du règlement
        /// </summary>
        public DateTime DateReg => _DateReg;

        /// <summary>
        /// Création vide
        /// </summary>
        public static InfosCdeCliReglement Empty => new InfosCdeCliReglement();
        #endregion

        /// <summary>
        /// Constructeur
        /// </summary>
        private InfosCdeCliReglement() { }

        /// <summary>
        /// Infos de règlement client
        /// </summary>
        /// <param name="ctx">Contexte de manipulation</param>
        /// <param name="No_Reglement">N° du mode de réglement</param>
        /// <param name="NoSiCde">N° de la fiche de commande client</param>
        /// <param name="NoBon">Bon associé lors de paiements CVA</param>
        /// <param name="Montant">Montant de la transaction</param>
        /// <param name="TransacID">N° de la transaction</param>
        public InfosCdeCliReglement(ContexteMetier ctx, string No_Reglement, string NoSiCde, string NoBon, decimal Montant, string TransacID)
        {
            // A null No_Reglement is looked up as "". If no row is found, _NoReglement stays ""
            // and the constructor throws. _Exists stays false and _NoSiModReg empty, so
            // GetInstructionSave builds an insert. _ValeurDevise stays 0.
            SQLDirectReader reader = new SQLDirectReader(ctx.Pool, "SELECT * FROM reglement WHERE no_reglement IN (" + StringSQL.GenerationIN(new[] { No_Reglement ?? "" }) + ")");
            reader.DatasTraitment += readReg_DatasTraitment;
            reader.Execute(ctx.UserParams);
            if (_NoReglement == "")
                throw new Exception(LoadPack.Translate("Type de règlement introuvable !"));
            _Rg = Montant;
            _NoSiCde = NoSiCde;
            _TransacID = TransacID;
            _NoBon = NoBon;
        }

        private void readReg_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                // If several rows come back, the last one read wins for every field.
                _Flag = (ComportementReglement)(SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("flag")));
                _Libelle = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("libelle"));
                _NoReglement = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_reglement"));
                _ShortLibelle = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("libellecourt"));
            }
        }

        /// <summary>
        /// Champs SQL à lire
        /// </summary>
        /// <param name="reg_alias">Alias du mode de règlement</param>
        /// <param name="modreg_alias">Alias du modreg</param>
        public static string GetSqlFields(string reg_alias, string modreg_alias)
        {
            // Columns are aliased "{alias}_{column}" (with "simr", rg becomes "simr.rg AS
            // simr_rg"). CreateFromDataReader reads them back by those names.
            return modreg_alias + ".no_si_modreg AS " + modreg_alias + "_no_si_modreg"
                + ", " + modreg_alias + ".rg AS " + modreg_alias + "_rg"
                + ", " + modreg_alias + ".prisencompte AS " + modreg_alias + "_prisencompte"
                + ", " + modreg_alias + ".no_si_entcdecli AS " + modreg_alias + "_no_si_entcdecli"
                + ", " + modreg_alias + ".no_bon AS " + modreg_alias + "_no_bon"
                + ", " + modreg_alias + ".valeurdevise AS " + modreg_alias + "_valeurdevise"
                + ", " + modreg_alias + ".date_reg AS " + modreg_alias + "_date_reg"
                + ", " + modreg_alias + ".transacid AS " + modreg_alias + "_transacid"
                + ", " + modreg_alias + ".prisencompte AS " + modreg_alias + "_prisencompte"
                + ", " + reg_alias + ".no_reglement AS " + reg_alias + "_no_reglement"
                + ", " + reg_alias + ".libelle AS " + reg_alias + "_libelle"
                + ",  " + reg_alias + ".libellecourt AS " + reg_alias + "_libellecourt"
                + ", " + reg_alias + ".flag AS " + reg_alias + "_flag";
        }

        /// <summary>
        /// Création d'un règlement client
        /// </summary>
        /// <param name="LoadingTraitment">Traitement I/O</param>
        /// <param name="SqlPool">Pool de connexions SQL</param>
        /// <param name="No">N° de la fiche de modreg</param>
        public static InfosCdeCliReglement CreateFromNo(
          ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string No)
        {
            // Returns null when no line matches, so callers must test for it.
            InfosCdeCliReglement[] modregs = CreateFromNos(LoadingTraitment, SqlPool, No);
            if (modregs.Length < 1)
                return null;
            return modregs[0];
        }

        /// <summary>
        /// Création multiple de règlement client
        /// </summary>
        /// <param name="LoadingTraitment">Traitement I/O</param>
        /// <param name="SqlPool">Pool de connexions SQL</param>
        /// <param name="Nos">N° des fiches</param>
        public static InfosCdeCliReglement[] CreateFromNos(
          ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, params string[] Nos)
        {
            // The LEFT JOIN keeps a payment line whose mode is missing from reglement. This path
            // does not filter on quarantaine, unlike CreateFromNoCde.
            SQLDirectReader reader = new SQLDirectReader(SqlPool, "SELECT " + GetSqlFields("r", "simr")
                + " FROM si_modreg AS simr"
                + " LEFT JOIN reglement AS r ON (r.no_reglement = simr.no_reglement)"
                + " WHERE simr.no_si_modreg IN (" + StringSQL.GenerationIN(Nos) + ")");

            System.Collections.Generic.List<InfosCdeCliReglement> list = new System.Collections.Generic.List<InfosCdeCliReglement>();
            reader.ContextData = list;
            reader.DatasTraitment += loadFromNo_DatasTraitment;
            reader.Execute(LoadingTraitment);

            return list.ToArray();
        }

        /// <summary>
        /// Chargement des règlements d'une commande client
        /// </summary>
        /// <param name="LoadingTraitment">Traitement I/O</param>
        /// <param name="SqlPool">Pool de connexions SQL</param>
        /// <param name="NoCde">N° de la fiche de commande client</param>
        public static InfosCdeCliReglement[] CreateFromNoCde(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string NoCde)
        {

            // Only the order's non-quarantined payment lines are loaded. A null NoCde is searched
            // as "".
            SQLDirectReader reader = new SQLDirectReader(SqlPool, "SELECT " + GetSqlFields("r", "simr")
                + " FROM si_modreg AS simr"
                + " LEFT JOIN reglement AS r ON (r.no_reglement = simr.no_reglement)"
                + " WHERE simr.no_si_entcdecli IN (" + StringSQL.GenerationIN(new[] { NoCde ?? "" }) + ") AND simr.quarantaine = '0'");

            System.Collections.Generic.List<InfosCdeCliReglement> list = new System.Collections.Generic.List<InfosCdeCliReglement>();
            reader.ContextData = list;
            reader.DatasTraitment += loadFromNo_DatasTraitment;
            reader.Execute(LoadingTraitment);

            return list.ToArray();
        }

        /// <summary>
        /// Shared by both loaders. The target list arrives through ContextData, and lines are
        /// appended in read order.
        /// </summary>
        static void loadFromNo_DatasTraitment(SQLDirectReader reader, SQLReaderResult sqlDataResult)
        {
            System.Collections.Generic.List<InfosCdeCliReglement> list = (System.Collections.Generic.List<InfosCdeCliReglement>)reader.ContextData;
            while (sqlDataResult.DataReader.Read())
            {
                reader.CancelCheck();
                list.Add(CreateFromDataReader("r", "simr", sqlDataResult.DataReader));
            }
        }

        /// <summary>
        /// Méthode associée à l'alimentation manuelle d'un réglement
        /// </summary>
        /// <param name="reg_alias">Alias du mode de règlement</param>
        /// <param name="modreg_alias">Alias du modreg</param>
        /// <param name="DataReader">Source de la donnée</param>
        public static InfosCdeCliReglement CreateFromDataReader(string reg_alias, string modreg_alias, IDataReader DataReader)
        {
            InfosCdeCliReglement item = new InfosCdeCliReglement();
            // Marks the line as already stored, so GetInstructionSave will at most update
            // prisencompte instead of inserting.
            item._Exists = true;
            // The date is read as text and parsed back. GetInstructionSave writes it with
            // StringSQL.FormatSQLDate.
            item._DateReg = StringSQL.FromSQLDateTime(DataReader.GetString(DataReader.GetOrdinal(modreg_alias + "_date_reg")));
            item._Flag = (ComportementReglement)DataReader.GetInt32(DataReader.GetOrdinal(reg_alias + "_flag"));
            item._Libelle = DataReader.GetString(DataReader.GetOrdinal(reg_alias + "_libelle"));
            item._NoBon = DataReader.GetString(DataReader.GetOrdinal(modreg_alias + "_no_bon"));
            // Normalised to "" so the empty-bon test in GetInstructionSave applies to loaded
            // lines.
            if (item._NoBon == null)
                item._NoBon = "";
            // prisencompte is stored as an int. Any non-zero value reads as true.
            item._DejaPrisEnCompte = Convert.ToBoolean(DataReader.GetInt32(DataReader.GetOrdinal(modreg_alias + "_prisencompte")));
            item._NoReglement = DataReader.GetString(DataReader.GetOrdinal(reg_alias + "_no_reglement"));
            item._NoSiCde = DataReader.GetString(DataReader.GetOrdinal(modreg_alias + "_no_si_entcdecli"));
            item._NoSiModReg = DataReader.GetString(DataReader.GetOrdinal(modreg_alias + "_no_si_modreg"));
            item._Rg = DataReader.GetDecimal(DataReader.GetOrdinal(modreg_alias + "_rg"));
            item._ShortLibelle = DataReader.GetString(DataReader.GetOrdinal(reg_alias + "_libellecourt"));
            item._TransacID = DataReader.GetString(DataReader.GetOrdinal(modreg_alias + "_transacid"));
            item._ValeurDevise = DataReader.GetDecimal(DataReader.GetOrdinal(modreg_alias + "_valeurdevise"));
            // This snapshot lets GetInstructionSave tell whether prisencompte changed since
            // loading.
            item._OriginalDejaPrisEnCompte = item._DejaPrisEnCompte;
            return item;
        }

        /// <summary>
        /// Changement de l'identifiant
        /// </summary>
        /// <param name="No">N° d'identifiant des modreg</param>
        public void FixeNoSiModReg(string No)
        {
            // Setting a number also marks the line as not stored. The next save therefore inserts
            // it with this explicit no_si_modreg instead of updating.
            _NoSiModReg = No;
            _Exists = false;
        }

        /// <summary>
        /// Sauvegatdre en bundle d'instructions
        /// </summary>
        public Instructions GetInstructionSave()
        {
            Instructions instructions = new Instructions();
            // A stored line can only have prisencompte written back. If that is unchanged the
            // method returns null rather than an empty Instructions, so callers must handle null.
            if (_NoSiModReg != "" && _Exists)
            {
                if (_OriginalDejaPrisEnCompte != _DejaPrisEnCompte)
                    instructions.Add(new InstUpdateNoInterne("si_modreg", new Field[] {
            new Field("prisencompte", Convert.ToInt32(_DejaPrisEnCompte))
            }, _NoSiModReg));
                else
                    return null;
            }
            else
            {
                string sNoBon = _NoBon;
                // An empty bon is sent as the "%nil%" token rather than as an empty string.
                if (sNoBon == "")
                    sNoBon = "%nil%";
                Fields fs = new Fields();
                // no_si_modreg is only sent when FixeNoSiModReg set it. Otherwise the column is
                // left out of the insert.
                if (_NoSiModReg != "")
                    fs.Add(new Field("no_si_modreg", _NoSiModReg));
                fs.Add(new Field[] {
          new Field("date_reg", StringSQL.FormatSQLDate(_DateReg)),
          new Field("no_bon", sNoBon),
          new Field("prisencompte", Convert.ToInt32(_DejaPrisEnCompte)),
          new Field("no_reglement", _NoReglement),
          new Field("no_si_entcdecli", _NoSiCde),
          new Field("rg", _Rg),
          new Field("transacid", _TransacID),
          new Field("valeurdevise", _ValeurDevise)
        });
                instructions.Add(new InstructionInsert("si_modreg", fs));
            }
            return instructions;
        }
    }
}
