/*
 * Edits one store row (magasin) and its logo photos. When both a licence and a parameter set are
 * supplied, store-scoped parameters are attached through a MetierParametre plugin. Static
 * factories load a store by number, create a new one with the next free code_magasin and defaults
 * from the user's local settings, or clone an existing one with its address and contact fields
 * blanked. Save hooks compare the exterieur flag before and after each save and write an NF525
 * audit entry when it changes. The nested Magasin row adds entity revision instructions when
 * identity, address, currency or company columns change, and NextOpenDay turns the opening-day bit
 * mask into a date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IOLicence;
using RepGestionSQL;
using RepCommon;
using RepMetier;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet.API;
using logger;
using ralrifen_Systeme.Parametre;
using TemplateObjet.ParamsControl;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Metier Magasin
    /// </summary>
    public class MetierMagasin : CMetier
    {
        /// <summary>
        /// Root store row, set in NewClass. All getters and setters go through it.
        /// </summary>
        private TClassTable _Magasin;
        /// <summary>
        /// Null unless the constructor got both a licence and a set, which is why EvApresLoad and
        /// CloneFromMagasin check it before use.
        /// </summary>
        private MetierParametre _MetierParametre;
        public MetierParametre MetierParametre { get { return _MetierParametre; } }
        private IOLicence.IOLicence _Licence;
        private ParamsSet _Set;

        /// <summary>
        /// Forwards to the public constructor with PluginMetiers set to null.
        /// </summary>
        private MetierMagasin(IOLicence.IOLicence Licence, ParamsSet Set):this(Licence: Licence, Set: Set, PluginMetiers: null)
        {
        }

        /// <summary>
        /// New
        /// </summary>
        public MetierMagasin(List<PluginMetier> PluginMetiers = null, IOLicence.IOLicence Licence = null, ParamsSet Set = null) : base(PluginMetiers, false)
        {
            TransactionClient = true;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
            SegmentationMagasin = false;
            _Licence = Licence;
            _Set = Set;

            // The parameter plugin is added before NewMetier runs. It is tied to a store number
            // only after a load, through EvApresLoad below.
            if (Set != null && Licence != null)
            {
                _MetierParametre = new MetierParametre(Licence, Set, new MetierParametre.ParamLocationParam(ParamLocation.MAGASIN), "", "");
                AddPlugin(_MetierParametre.CreatePluginMetier("magasin"));
            }            

            NewMetier();

            // After each load, the parameter object receives the loaded store number as text.
            // CloneFromMagasin clears it again right after its load.
            EvApresLoad += (sender, e) =>
            {
                if (_MetierParametre != null)
                {
                    _MetierParametre.No_Magasin = Convert.ToString(_Magasin["no_magasin"]);
                }
            };

            // extold is shared by the two save handlers. The before-save handler stores the
            // previous exterieur value, and the after-save handler compares it with the current
            // one, so this relies on EvAvantSauvegarde running before EvApresSauvegarde on the
            // same save.
            bool extold = false;
            EvAvantSauvegarde += (sender, e) =>
            {
                extold = (bool)_Magasin.GetOldValue("exterieur");
            };

            EvApresSauvegarde += (sender, e) =>
            {
                if (extold != GetMagasinExterieur())
                {
                    // The audit entry names the store by code_magasin and records the old and new
                    // flag as text, for example "False" and "True".
                    e.ContexteMetier.Logs.NF525.Audit270_ModificationParametre(LoadResources.LoadPack.StringFormat("Magasin {0} de vente extérieur", GetMagasinCodeMagasin()), 
                                                                               extold.ToString(), 
                                                                               GetMagasinExterieur().ToString());
                }
            };

        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            // Uses the nested Magasin subclass rather than a plain TClassTable so that its
            // ConstructionWrite can append revision instructions.
            _Magasin = new Magasin(Parent, ContexteCMetier);
            return new TClassTable[] { _Magasin };
        }

        #region Get
        public short GetMagasinCodeMagasin() { return Convert.ToInt16(_Magasin["code_magasin"]); }
        public bool GetMagasinExterieur() { return (bool)_Magasin["exterieur"]; }
        public long GetMagasinNoRevEntiter() { return (long)_Magasin["no_rev_entite"]; }
        /// <summary>
        /// Null when the store has no depot; IsNoMagasinDepot tests the same column.
        /// </summary>
        public long? GetMagasinNoMagasinDepot() { return (long?)_Magasin["code_depot"]; }
        public long GetMagasinNoSociete() { return (long)_Magasin["no_societe"]; }
        public string GetMagasinNom() { return (string)_Magasin["nom"]; }
        public string GetMagasinSociete() { return (string)_Magasin["t_nomsociete"]; }
        public string GetMagasinAdresse1() { return (string)_Magasin["adresse1"]; }
        public string GetMagasinAdresse2() { return (string)_Magasin["adresse2"]; }
        public string GetMagasinAdresse3() { return (string)_Magasin["adresse3"]; }
        public string GetMagasinCodePostal() { return (string)_Magasin["code_postal"]; }
        public string GetMagasinVille() { return (string)_Magasin["ville"]; }
        public string GetMagasinTel1() { return (string)_Magasin["tel1"]; }
        public string GetMagasinTel2() { return (string)_Magasin["tel2"]; }
        public string GetMagasinTel3() { return (string)_Magasin["tel3"]; }
        public string GetMagasinFax() { return (string)_Magasin["fax"]; }
        public string GetMagasinMail1() { return (string)_Magasin["mail1"]; }
        public string GetMagasinWeb1() { return (string)_Magasin["web1"]; }
        public long GetMagasinNoPays() { return (long)_Magasin["no_pays"]; }
        public long GetMagasinNoMonnaies() { return (long)_Magasin["no_monnaies"]; }
        /// <summary>
        /// Returned as object because the secondary currency may be null; IsNoMonnaiesSD tests the
        /// same column.
        /// </summary>
        public object GetMagasinNoMonnaiesSD() { return _Magasin["no_double_monnaie"]; }
        public MagasinSituationsGeo GetMagasinSituationGeo() { return (MagasinSituationsGeo)_Magasin["situationgeo"]; }
        public long GetMagasinNoMagasin() { return (long)_Magasin["no_magasin"]; }
        /// <summary>
        /// Uses "as string", so a null or non-string value yields null instead of throwing.
        /// </summary>
        public string GetMagasinLibFacturation() { return _Magasin["fact_lib"] as string; }

        /// <summary>
        /// Jours d'ouverture, en valeur bitée
        /// </summary>
        /// <returns></returns>
        public FormatDate.JourBase GetMagasinJourOuverture() { return (FormatDate.JourBase)_Magasin["jourouverture"]; }
        /// <summary>
        /// Tailles du magasins
        /// </summary>
        /// <returns></returns>
        public MagasinTailles GetMagasinTaille() { return (MagasinTailles)_Magasin["taille"]; }
        public MagasinAttributes GetMagasinAttrs() { return (MagasinAttributes)_Magasin["attrs"]; }

        /// <summary>
        /// Returns the sequence number of the first photo row of the requested type, or 0 when
        /// there is none. The search stops at the first row of that type, and if that row is
        /// flagged A_Supprimer the result is 0. SetMagasinPhoto uses the same 0 to mean "remove".
        /// </summary>
        public long GetMagasinPhoto(LogoMagasin LogoMagasin)
        {
            foreach (TClassTable Client in _Magasin.GetTables("magasinphoto"))
                if ((LogoMagasin)Client["type"] == LogoMagasin)
                {
                    if (Client.A_Supprimer)
                        break;
                    else
                        return (long)Client["no_sequencephoto"];
                }
            return 0;
        }

        #endregion

        #region Set
        public void SetMagasinExterieur(bool Exterieur) { _Magasin["exterieur"] = Exterieur; }

        public void SetMagasinCodeMagasin(short CodeMagasin)
        {
            // Accepts 0 to 10000 inclusive; anything else throws UEG_Exception with
            // ValeurProhibee. CreateMetierMagasin and CloneFromMagasin go through this check, so
            // they throw once the highest existing code is 10000.
            if (CodeMagasin >= 0 && CodeMagasin <= 10000)
                _Magasin["code_magasin"] = CodeMagasin;
            else
                throw new UEG_Exception(ExceptionValues.ValeurProhibee, LoadResources.LoadPack.StringFormat("La valeur de code_magasin ne peut être : {0}. Elle doit être comprise entre 0 et 10 000", CodeMagasin));
        }
        /// <summary>
        /// /--- Magasin_depot : Pour pouvoir "Aliaser" un magasin (entrepot, atelier...)
        /// ** 01/12/2010 : Dans la base, code_depot est bien un long, mais si l'on inclut le type long du C#, les plugins ne le proposent pas!!!
        /// </summary>
        /// <param name="No_Magasin">doit être un long ou null </param>
        public void SetMagasinNoMagasinDepot(object No_Magasin)
        {
            // Only a boxed long or null passes the "is long" test, so an int such as 5 throws
            // while 5L is stored.
            if (No_Magasin == null || No_Magasin is long)
                _Magasin["code_depot"] = No_Magasin;
            else
                throw new UEG_Exception(ExceptionValues.ValeurProhibee, LoadResources.LoadPack.Translate("La valeur de no_magasin ne peut être qu'un long ou null"));
        }
        public void SetMagasinNoSociete(object No_Societe) { _Magasin["no_societe"] = No_Societe; }
        /// <summary>
        /// The text setters trim their input, and all but the address and billing label also
        /// lower-case it, so a null argument throws at Trim. CloneFromMagasin passes empty strings
        /// through them.
        /// </summary>
        public void SetMagasinNom(string Nom) { _Magasin["nom"] = Nom.Trim().ToLower(); }
        public void SetMagasinAdresse1(string Adresse1) { _Magasin["adresse1"] = Adresse1.Trim(); }
        public void SetMagasinAdresse2(string Adresse2) { _Magasin["adresse2"] = Adresse2.Trim(); }
        public void SetMagasinAdresse3(string Adresse3) { _Magasin["adresse3"] = Adresse3.Trim(); }
        public void SetMagasinCodePostal(string Code_Postal) { _Magasin["code_postal"] = Code_Postal.Trim().ToLower(); }
        public void SetMagasinVille(string Ville) { _Magasin["ville"] = Ville.Trim().ToLower(); }
        public void SetMagasinTel1(string Tel1) { _Magasin["tel1"] = Tel1.Trim().ToLower(); }
        public void SetMagasinTel2(string Tel2) { _Magasin["tel2"] = Tel2.Trim().ToLower(); }
        public void SetMagasinTel3(string Tel3) { _Magasin["tel3"] = Tel3.Trim().ToLower(); }
        public void SetMagasinFax(string Fax) { _Magasin["fax"] = Fax.Trim().ToLower(); }
        public void SetMagasinWeb1(string Web1) { _Magasin["web1"] = Web1.Trim().ToLower(); }
        public void SetMagasinMail1(string Mail1) { _Magasin["mail1"] = Mail1.Trim().ToLower(); }
        /// <summary>
        /// No_Pays du magasin
        /// </summary>
        /// <param name="No_Pays"></param>
        public void SetMagasinNoPays(Int64 No_Pays = 1949696) { _Magasin["no_pays"] = No_Pays; }
        public void SetMagasinNoMonnaies(Int64 No_Monnaies) { _Magasin["no_monnaies"] = No_Monnaies; }
        /// <summary>
        /// No_Monnaies doit être un long ou null
        /// </summary>
        public void SetMagasinNoMonnaiesSD(object No_Monnaies)
        {
            // Same rule as the depot setter: only a long or null is accepted, and anything else
            // throws.
            if (No_Monnaies == null || No_Monnaies is long)
                _Magasin["no_double_monnaie"] = No_Monnaies;
            else
                throw new UEG_Exception(ExceptionValues.ValeurProhibee, LoadResources.LoadPack.Translate("La valeur de No_Monnaies ne peut être qu'un long ou null"));
        }
        /// <summary>
        /// The enum setters store the int value, and the matching getters cast it back.
        /// </summary>
        public void SetMagasinSituationGeo(MagasinSituationsGeo MagasinSituationsGeo) { _Magasin["situationgeo"] = (int)MagasinSituationsGeo; }
        /// <summary>
        /// Jour doit être en valeur bitée, comme les jour de la charte avec l'objet BitArray
        /// </summary>
        /// <param name="Jour"></param>
        public void SetMagasinJourOuverture(FormatDate.JourBase Jour) { _Magasin["jourouverture"] = (int)Jour; }
        public void SetMagasinTaille(MagasinTailles MagasinTailles) { _Magasin["taille"] = (int)MagasinTailles; }
        public void SetMagasinAttrs(MagasinAttributes MagasinAttributes) { _Magasin["attrs"] = (int)MagasinAttributes; }

        /// <summary>
        /// Ajoute ou met à jour le type de photo pour un magasin
        /// </summary>
        public void SetMagasinPhoto(LogoMagasin LogoMagasin, long No_SequencePhoto)
        {
            // Only the first row of the given type is touched. A number of 0 deletes that row, and
            // any other number overwrites its sequence. A new row is added only when no row of
            // that type exists and the number is not 0. Example: with no logo row, passing 0 does
            // nothing, while passing 42 adds a row with that type and 42.
            bool Trouver = false;
            TClassTables ListImage = _Magasin.GetTables("magasinphoto");

            foreach (TClassTable Image in ListImage)
                if ((LogoMagasin)Image["type"] == LogoMagasin)
                {
                    Trouver = true;
                    if (No_SequencePhoto == 0)
                        Image.Delete();
                    else
                    {
                        // The matched row is restored before its number is overwritten, so a row
                        // deleted by an earlier call with 0 is reused.
                        Image.Restore();
                        Image["no_sequencephoto"] = No_SequencePhoto;
                    }
                    break;
                }

            if (Trouver == false && No_SequencePhoto != 0)
            {
                TClassTable Image = ListImage.AddNewClassTable();
                Image["type"] = (int)LogoMagasin;
                Image["no_sequencephoto"] = No_SequencePhoto;
            }
        }

        public void SetMagasinLibFacturation(string FactLib) { _Magasin["fact_lib"] = FactLib.Trim(); }
        #endregion

        #region Is
        public bool IsNoMagasinDepot() { return (_Magasin["code_depot"] != null); }
        public bool IsNoMonnaiesSD() { return (_Magasin["no_double_monnaie"] != null); }
        #endregion

        #region Delete

        /// <summary>
        /// Supprime la photo du type en paramètre
        /// </summary>
        /// <param name="LogoMagasin"></param>
        public void DeleteMagasinPhoto(LogoMagasin LogoMagasin)
        {
            // Unlike SetMagasinPhoto, this deletes every row of the given type, not only the
            // first.
            foreach (TClassTable Client in _Magasin.GetTables("magasinphoto"))
                if ((LogoMagasin)Client["type"] == LogoMagasin)
                    Client.Delete();
        }
        #endregion

        /// <summary>
        /// Turns the caller's text into an invariant integer literal, or NULL, for the WHERE
        /// clauses below. Since NULL never compares equal in SQL, an unparsable number selects no
        /// store. Example: "7" gives 7, while "" gives NULL.
        /// </summary>
        private static string SqlNoMagasin(string No_Magasin)
        {
            long Value;
            return long.TryParse(No_Magasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out Value) ? Value.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        /// <summary>
        /// Metier Magasin
        /// </summary>
        /// <param name="Contexte"></param>
        /// <param name="No_Magasin"></param>
        /// <returns></returns>
        public static MetierMagasin LoadFromMagasin(ContexteMetier Contexte, string No_Magasin, List<PluginMetier> PluginMetiers = null, IOLicence.IOLicence Licence = null, ParamsSet Set = null)
        {
            // The plugins, licence and set go to the constructor, so the parameter plugin already
            // exists when Load fires EvApresLoad.
            MetierMagasin Metier = new MetierMagasin(PluginMetiers, Licence, Set);
            Metier.Load(Contexte, new ChampWhere("magasin", string.Format("magasin.no_magasin = {0}", SqlNoMagasin(No_Magasin))));
            return Metier;
        }

        public static MetierMagasin CreateMetierMagasin(ContexteMetier Contexte, List<PluginMetier> PluginMetiers = null, IOLicence.IOLicence Licence = null, ParamsSet Set = null)
        {
            MetierMagasin Metier = new MetierMagasin(PluginMetiers, Licence, Set);
            // COALESCE makes an empty table yield 0, so the first store gets code 1; with a
            // highest code of 41, the new store gets 42. The value is set through
            // SetMagasinCodeMagasin, so its range check applies.
            SQLDirectReader Reader = new SQLDirectReader(Contexte.Pool, TypeQuery.SCALAR, "SELECT COALESCE(MAX(code_magasin), 0) FROM magasin");
            Reader.DatasTraitment += (_, DataResult) => Metier.SetMagasinCodeMagasin((short)(Convert.ToInt16(DataResult.ScalarResult) + 1));
            Reader.Execute(Contexte.ProgressTraitment);
            // Country, currency, company and depot come from the user's local defaults, each
            // converted to long. The depot passes SetMagasinNoMagasinDepot's type check because
            // Convert.ToInt64 returns a long.
            Metier.SetMagasinNoPays(Convert.ToInt64(Contexte.UserParams.LocalComportement.PaysDefaut));
            Metier.SetMagasinNoMonnaies(Convert.ToInt64(Contexte.UserParams.LocalComportement.MonnaieDefaut));
            Metier.SetMagasinNoSociete(Convert.ToInt64(Contexte.UserParams.LocalComportement.SocieteDefaut));
            Metier.SetMagasinNoMagasinDepot(Convert.ToInt64(Contexte.UserParams.LocalComportement.DepotDefaut));
            // The default opening days are Monday to Saturday, leaving Sunday out.
            Metier.SetMagasinJourOuverture(FormatDate.JourBase.Lundi | FormatDate.JourBase.Mardi | FormatDate.JourBase.Mercredi | FormatDate.JourBase.Jeudi | FormatDate.JourBase.Vendredi | FormatDate.JourBase.Samedi);
            return Metier;
        }
        /// <summary>
        /// Metier Magasin
        /// </summary>
        /// <param name="Contexte"></param>
        /// <param name="No_Magasin"></param>
        /// <returns></returns>
        public static MetierMagasin CloneFromMagasin(ContexteMetier Contexte, string No_Magasin, List<PluginMetier> PluginMetiers = null, IOLicence.IOLicence Licence = null, ParamsSet Set = null)
        {
            MetierMagasin Metier = new MetierMagasin(PluginMetiers, Licence, Set);
            // The source store is loaded first, and through EvApresLoad this ties the parameters
            // to its number; that link is cleared right after.
            Metier.Load(Contexte, new ChampWhere("magasin", string.Format("magasin.no_magasin = {0}", SqlNoMagasin(No_Magasin))));
            if (Metier._MetierParametre != null)
                Metier._MetierParametre.No_Magasin = "";
            // Name, address and contact fields are blanked through their setters. Country,
            // currency, company, depot, opening days and photos are not reset here.
            Metier.SetMagasinAdresse1("");
            Metier.SetMagasinAdresse2("");
            Metier.SetMagasinAdresse3("");
            Metier.SetMagasinCodePostal("");
            Metier.SetMagasinFax("");
            Metier.SetMagasinMail1("");
            Metier.SetMagasinNom("");
            Metier.SetMagasinTel1("");
            Metier.SetMagasinTel2("");
            Metier.SetMagasinTel3("");
            Metier.SetMagasinVille("");
            Metier.SetMagasinWeb1("");
            // CloneNew runs after the blanking and before the code is read. The new code then
            // follows the same MAX + 1 rule as CreateMetierMagasin.
            Metier.CloneNew();
            SQLDirectReader Reader = new SQLDirectReader(Contexte.Pool, TypeQuery.SCALAR, "SELECT COALESCE(MAX(code_magasin), 0) FROM magasin");
            Reader.DatasTraitment += (_, DataResult) => Metier.SetMagasinCodeMagasin((short)(Convert.ToInt16(DataResult.ScalarResult) + 1));
            Reader.Execute(Contexte.ProgressTraitment);
           
            return Metier;
        }

        /// <summary>
        /// Instructions de suppression d'un magasin
        /// </summary>
        /// <param name="No_Metier"></param>
        /// <returns></returns>
        public override Instructions InstructionDelete(string No_Metier, TypeQuarantaine Quarantaine)
        {
            // The store's own quarantine instruction comes first. The same quarantine mode is then
            // applied to its rows in params_magasin and params_magasin_profil, matched by
            // no_magasin.
            Instructions insts = new Instructions();

            insts.Add(new MagasinQuarantaine(No_Metier, Quarantaine));
            insts.Add(new InstQuanrantaineWithCondition("params_magasin", "no_magasin = {0}", Quarantaine, new Field("no_magasin", No_Metier)));
            insts.Add(new InstQuanrantaineWithCondition("params_magasin_profil", "no_magasin = {0}", Quarantaine, new Field("no_magasin", No_Metier)));

            return insts;
        }

        /// <summary>
        /// Counts open days starting with today. Each day whose bit (1 &lt;&lt; DayOfWeek, with
        /// Sunday as 0) is set in the mask increments the counter, and then the date moves on one
        /// day, so the result is the day after the nbDays-th open day, at the current time of day.
        /// Example: Monday to Saturday open, nbDays 2, starting on a Saturday. Saturday counts 1,
        /// Sunday is skipped, Monday counts 2, and Tuesday is returned. An nbDays of 0 or less
        /// returns now.
        /// </summary>
        public static DateTime NextOpenDay(FormatDate.JourBase ouverture, int nbDays)
        {
            DateTime now = DateTime.Now;

            /* if source is "never open", the nextopenday is aFtER nbDays without bonus */
            if (ouverture == FormatDate.JourBase.Vide)
                return now.AddDays(nbDays);

            int loop = 0;
            while (loop < nbDays)
            {
                if (((int)ouverture & (1 << (int)now.DayOfWeek)) > 0)
                    loop++;

                now = now.AddDays(1);
            }

            return now;
        }

        /// <summary>
        /// Instance form that uses the loaded store's opening mask.
        /// </summary>
        public DateTime NextOpenDay(int nbDays)
        {
            return NextOpenDay(GetMagasinJourOuverture(), nbDays);
        }

        /// <summary>
        /// Reads jourouverture for one store by number. If no row matches, including when the
        /// number is unparsable, the mask stays Vide and the result is simply now plus nbDays. If
        /// several rows came back, the last one read would win.
        /// </summary>
        public static DateTime NextOpenDay(ContexteMetier ctx, string no_magasin, int nbDays)
        {
            FormatDate.JourBase ouverture = FormatDate.JourBase.Vide;

            new SQLDirectReader(ctx.Pool, String.Format("SELECT jourouverture FROM magasin WHERE no_magasin = {0}", SqlNoMagasin(no_magasin)))
                .OnData((reader, result) =>
                {
                    while (result.DataReader.Read())
                    {
                        reader.CancelCheck();
                        ouverture = (FormatDate.JourBase)result.DataReader.GetInt32(0);
                    }
                })
                .Execute(ctx.ProgressTraitment);

            return NextOpenDay(ouverture, nbDays);
        }

        #region Controle des donnees
        [ErreurAttribut(
@"1 : Nom du magasin non défini
                         2 : Monnaies secondaire non définie
                         3 : Monnaies prinsipal non définie
                         4 : Pays non défini
                         5 : Société non défini
                         6 : Depôt non défini
                         7 : Un magasin ne peut pas être son propre dépôt")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            // Codes: 1 for an empty or null name; 2 for a secondary currency set to 0 (null is
            // allowed); 3, 4 and 5 for a main currency, country or company equal to 0; 6 for a
            // depot set to 0; 7 for a depot equal to the store's own number, checked only when
            // IsCreation is false. A store with no depot skips codes 6 and 7.
            List<int> Erreurs = new List<int>();

            if (GetMagasinNom() == "" || GetMagasinNom() == null) Erreurs.Add(1);
            if (GetMagasinNoMonnaiesSD() != null && (long)GetMagasinNoMonnaiesSD() == 0) Erreurs.Add(2);
            if (GetMagasinNoMonnaies() == 0) Erreurs.Add(3);
            if (GetMagasinNoPays() == 0) Erreurs.Add(4);
            if (GetMagasinNoSociete() == 0) Erreurs.Add(5);
            if (GetMagasinNoMagasinDepot() != null)
            {
                if (GetMagasinNoMagasinDepot() == 0) Erreurs.Add(6);
                if (IsCreation() == false)
                {
                    if (GetMagasinNoMagasinDepot() == GetMagasinNoMagasin()) Erreurs.Add(7);
                }
            }

            return Erreurs;
        }
        #endregion

        #region Ref
        // --- REF CLASS
        private class Ref_Magasin : TRefTable
        {
            public Ref_Magasin() : base("magasin")
            {
                // Every store row gets a magasinphoto collection and a read-only quarantaine
                // column. SetLecture is also applied to exterieur, the column whose old value the
                // save hooks compare.
                EvConstruction += (sender, e) =>
                    {
                        new TClassTables(e.Parent, new Ref_MagasinPhoto());
                        e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                        e.Parent.SetLecture("exterieur", false);
                    };
            }
        }

        // --- MAGASINPHOTO
        private class Ref_MagasinPhoto : TRefTable
        {
            public Ref_MagasinPhoto() : base("magasinphoto")
            {
                TypeInsWrite = TypeInsWrite.CASCADE_2;
                // Each magasinphoto row gets one related sequencephoto row.
                EvConstruction += (sender, e) =>
                    {
                        new TClassTable(e.Parent, new Ref_SequencePhoto());
                    };
            }
        }

        // --- SEQUENCEPHOTO
        private class Ref_SequencePhoto : TRefTable
        {
            public Ref_SequencePhoto() : base("sequencephoto")
            {
                TypeRW = TypeRW.ECRITURE;
                EvConstruction += (sender, e) =>
                    {
                        // Every sequencephoto column is forced read-only except no_sequencephoto,
                        // so a photo link writes only that number on this row.
                        e.Parent.Comportement.ForceAll(TypeRW.LECTURE);
                        e.Parent.Comportement.Force(TypeRW.ECRITURE, "no_sequencephoto");
                    };
            }
        }
        #endregion

        #region CLasses
        private class Magasin : TClassTable
        {
            public Magasin(TClassTable Parent, ContexteCMetier ContexteCMetier) : base(Parent, new Ref_Magasin(), ContexteCMetier) { }
            /// <summary>
            /// Base instructions come first. A revision for the store is appended when any listed
            /// column changed, using the store number from Fields.ReturnObject. A second revision
            /// for the company follows when no_societe or no_monnaies changed, so changing
            /// no_monnaies alone yields both. Changes to tel2, tel3, web1, code_depot or exterieur
            /// add none.
            /// </summary>
            protected override List<Instruction> ConstructionWrite(Fields Fields, ref int Pos)
            {
                List<Instruction> ListInst = new List<Instruction>();
                ListInst.AddRange(base.ConstructionWrite(Fields, ref Pos));

                if (GetIsModifDonnee("no_pays", "adresse1", "adresse2", "adresse3", "code_postal", "ville", "tel1", "fax", "mail1", "nom", "no_monnaies", "no_societe"))
                    ListInst.Add(new InsRevEntite(Fields.ReturnObject("no_magasin")));

                if (GetIsModifDonnee("no_societe", "no_monnaies"))
                    ListInst.Add(new InsRevEntite(new Field("no_societe", this["no_societe"])));

                return ListInst;
            }
        }
        #endregion
    }
}
