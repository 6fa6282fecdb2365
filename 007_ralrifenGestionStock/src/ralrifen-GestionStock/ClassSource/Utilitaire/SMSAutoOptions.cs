/*
 * Options for automatic SMS sending, serialized as XML and also usable as an IMetierFiltreMailing.
 * CheckData validates MailingParams. GetInfoMailing turns MailingParams' filters into a cached
 * list of clients. Sauvegarde records discount bons, the mailing and its recipients through the
 * replicator and writes the returned ids back onto the cached InfoMailing objects.
 * SetEnvoiPublicPostage sends the text and marks the recipients reached. Calling Sauvegarde before
 * an automatic send lets recipients be marked, because marking needs NoMailingMembre. _InfoMailing
 * and _NoMailing are shared between these calls, and _NoMailing blocks a second mailing insert
 * until the selection is recomputed.
 */
using GestionBase;
using norteRo;
using norteRo.Metier.Client;
using static norteRo.Metier.Client.MetierMailing;
using norteRo.Utilitaire;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using LoadResources;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace norteRo.Utilitaire
{
    public class SMSAutoOptions : TemplateObjet.SerializableXml<SMSAutoOptions>, IMetierFiltreMailing
    {
        /// <summary>
        /// When true, Sauvegarde also writes the mailing row and one mailingmembre row per client.
        /// </summary>
        public bool GenererMailing;
        /// <summary>
        /// Stored as mailing.type by Sauvegarde.
        /// </summary>
        public int TypeFiltre = 1;
        /// <summary>
        /// Holds the filters, the AllClient switch, the bon settings and the message text read by
        /// every method here.
        /// </summary>
        public MailingParams MailingParams = new MailingParams();

        /// <summary>
        /// Created by InitSMS, or on first use by SetEnvoiPublicPostage.
        /// </summary>
        private ralrifen_Systeme.Utilitaire.SendSMS _SendSMS;

        public void AddFilters(bool Add, Filters.FilterComponent FilterComponent, IParamsValues ParamsValues)
        {
            // The filter's Add flag decides whether GetInfoMailing adds its clients or removes
            // them.
            MailingFilter Filter = MailingFilter.CreateMailingFilter(Add, FilterComponent, ParamsValues);

            this.GetMailingParams().Filters.Add(Filter);
        }

        /// <summary>
        /// Codes 3, 4 and 5 are the ones ListCheckData can return.
        /// </summary>
        [ErreurAttribut(@"3 La Monnais du bon n'est pas définie
                         4 Le montant du bon est incorrecte 
                         5 aucune client de sélectionné")]

        public bool CheckData(RepGestionBase.ContexteMetier ContexteMetier, EventHandler<CMetier.CheckDataEventArgs> EvCheckData)
        {
            // The handler is attached only for this call and detached in finally, even when
            // validation throws.
            this.EvCheckData += EvCheckData;
            try
            {
                List<int> ListErreur = null;

                return this.CheckData(ContexteMetier, out ListErreur);
            }
            finally
            {
                this.EvCheckData -= EvCheckData;
            }
        }

        public bool CheckData(RepGestionBase.ContexteMetier ContexteMetier, out List<int> ListErreur)
        {
            List<int> _ListErreur = new List<int>();
            // The caller receives the same list instance that is filled below.
            ListErreur = _ListErreur;
            try
            {
                _ListErreur.AddRange(this.ListCheckData(ContexteMetier));
            }
            catch (Exception ex)
            {
                // Any failure while checking is rethrown as a DEVMessage UEG_Exception.
                throw new logger.UEG_Exception(ex, (int)logger.ErrorType.DEVMessage, new object[] { LoadResources.LoadPack.Translate("Donnée incompatible avec l'objet") });
            }

            if (this.EvCheckData != null)
            {
                bool ValidationOK = true;

                // Each error is raised to the handlers, and validation is forced only if every
                // error was forced. With errors 3 and 5 and only 3 forced, ValidationOK ends false
                // and the result falls back to the error count.
                foreach (int numErreur in _ListErreur)
                {
                    CMetier.CheckDataEventArgs eventArgs = new CMetier.CheckDataEventArgs(numErreur);

                    this.EvCheckData(this, eventArgs);

                    ValidationOK &= eventArgs.ForceValidation;
                }

                if (ValidationOK)
                    return true;
            }

            // Without handlers, or without forcing, the options are valid only when no error was
            // found.
            return _ListErreur.Count == 0;
        }

        public List<int> ListCheckData(RepGestionBase.ContexteMetier ContexteMetier)
        {
            List<int> listErreurs = new List<int>();

            // A null MailingParams yields no error at all.
            if (GetMailingParams() != null)
            {
                if (GetMailingParams().Bons != null && GetMailingParams().Bons.GenerationBon)
                {
                    if (!GetMailingParams().Bons.NoMonnaies.HasValue)
                        listErreurs.Add(3);

                    // Error 4 is only for an amount of exactly 0; other amounts pass.
                    if (GetMailingParams().Bons.Montant == 0) // Invalider le montant du bon pour 0,00 €
                        listErreurs.Add(4);
                }

                // Error 5 means no client can be selected: not all clients and no filter.
                if (!GetMailingParams().AllClient && GetMailingParams().Filters.Count == 0)
                    listErreurs.Add(5);
            }

            return listErreurs;
        }

        /// <summary>
        /// Cached client selection, reused by Sauvegarde and SetEnvoiPublicPostage until recomputed
        /// or cleared by Sauvegarde with reload.
        /// </summary>
        private List<InfoMailing> _InfoMailing;
        /// <summary>
        /// Id of the mailing saved for the current selection. It is null until Sauvegarde inserts
        /// one and reset whenever the selection is rebuilt.
        /// </summary>
        private long? _NoMailing;

        /// <summary>
        /// Les clients choisis (actifs et joignables par SMS) : tous ou ceux des filtres qui ajoutent, moins ceux des filtres qui retirent.
        /// La sélection est gardée jusqu'à ReCalculSelection. DateCloture : fin de validité des bons du mailing (par défaut aujourd'hui
        /// plus le nombre de jours de validité des bons de remise, ParamsBonscadeauxJour).
        /// </summary>
        public List<InfoMailing> GetInfoMailing(RepGestionBase.ContexteMetier ContexteMetier, bool ReCalculSelection = false, DateTime? DateCloture = default(DateTime?))
        {
            // The cached list is returned unchanged unless a recomputation is asked for.
            if (_InfoMailing != null && !ReCalculSelection)
                return _InfoMailing;

            // Each filter's SQL is generated against this FROM clause with aliases m, f and ad.
            // The same text then starts the final query.
            const string Requete = "SELECT m.no_membre, m.tel, m.no_magasin FROM membre AS m " +
                "LEFT JOIN familleclient AS f ON (f.no_familleclient = m.no_familleclient) LEFT JOIN adresses AS ad ON (ad.no_adresses = f.no_adresses) ";
            List<string> Ajouts = new List<string>();
            List<string> Retraits = new List<string>();
            // AllClient contributes an always-true condition to the added side.
            if (GetMailingParams().AllClient)
                Ajouts.Add("TRUE");
            foreach (MailingFilter Filtre in GetMailingFilters())
            {
                Filters.UserFilterComponent Composant = ContexteMetier.CreateFilter();
                Composant.XMLFilter = Filtre.XMLFilter;
                Composant.FilterQuery(Requete);
                string Condition = Composant.SQLFilter;
                (Filtre.Add ? Ajouts : Retraits).Add(Condition == "" ? "TRUE" : "(" + Condition + ")");
            }

            // Bon validity is DateCloture when given, else today plus ParamsBonscadeauxJour days
            // (30 gives today + 30), with the time dropped.
            DateTime Validite = (DateCloture ?? DateTime.Today.AddDays(ContexteMetier.UserParams.GetInt32("ParamsBonscadeauxJour"))).Date;
            StringBuilder Sql = new StringBuilder(Requete);
            Sql.Append("WHERE m.quarantaine = 0 AND m.tel <> '' ");
            // Added conditions are ORed and removed ones are excluded together. With add A, add B
            // and remove C the clause is AND ((A) OR (B)) AND NOT ((C)). With no add at all, FALSE
            // selects nobody.
            Sql.AppendFormat("AND ({0}) ", Ajouts.Count == 0 ? "FALSE" : string.Join(" OR ", Ajouts));
            if (Retraits.Count > 0)
                Sql.AppendFormat("AND NOT ({0}) ", string.Join(" OR ", Retraits));
            Sql.Append("ORDER BY m.no_membre");

            List<InfoMailing> Infos = new List<InfoMailing>();
            // A null store gives NoMagasin null. Only clients outside quarantine with a non-empty
            // phone reach this reader.
            ContexteMetier.SQLReader(Sql.ToString(), data => Infos.Add(new InfoMailing
            {
                NoMembre = data.DataReader.GetInt64(0),
                Telephone = data.DataReader.GetString(1) ?? "",
                NoMagasin = data.DataReader.IsDBNull(2) ? (long?)null : data.DataReader.GetInt64(2),
                ValiditeBon = Validite,
            }));
            _InfoMailing = Infos;
            // A new selection has no saved mailing yet, so the next Sauvegarde inserts one.
            _NoMailing = null;
            return _InfoMailing;
        }

        public List<MailingFilter> GetMailingFilters()
        {
            return this.GetMailingParams().Filters;
        }

        public MailingParams GetMailingParams()
        {
            return this.MailingParams;
        }

        public void RemoveFilters(MailingFilter MailingFilter)
        {
            this.GetMailingParams().Filters.Remove(MailingFilter);
        }

        public event EventHandler<CMetier.CheckDataEventArgs> EvCheckData;

        public bool SupportEnvoie
        {
            get { return false; }
        }

        public void InitSMS(ContexteMetier ContexteMetier)
        {
            _SendSMS = new ralrifen_Systeme.Utilitaire.SendSMS(ContexteMetier);
        }

        public ralrifen_Systeme.Utilitaire.SendSMS SendSMS { get { return _SendSMS; } }

        /// <summary>
        /// Enregistre l'envoi des clients choisis : un bon de remise par client qui n'en a pas encore (Bons.GenerationBon : son code
        /// barres, son montant, sa monnaie, sa validité), et avec GenererMailing le mailing (mailing : type TypeFiltre, paramètres, texte) et ses
        /// destinataires (mailingmembre). reload : la sélection sera relue au prochain GetInfoMailing.
        /// </summary>
        public void Sauvegarde(ContexteMetier ContexteMetier, bool reload = false)
        {
            List<InfoMailing> Infos = GetInfoMailing(ContexteMetier);
            MailingParams Params = GetMailingParams();
            // Bons are generated only when the bon settings exist and have GenerationBon set.
            bool Bons = Params.Bons != null && Params.Bons.GenerationBon;
            Instructions Ins = new Instructions();
            Dictionary<InfoMailing, MagicNumber> MagicBons = new Dictionary<InfoMailing, MagicNumber>();
            Dictionary<InfoMailing, MagicNumber> MagicLignes = new Dictionary<InfoMailing, MagicNumber>();
            string Horodatage = DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
            if (Bons)
            {
                // Clients already holding a bon id are skipped. Ids written back after a save stop
                // repeated saves on the same cached selection from issuing second bons.
                foreach (InfoMailing Info in Infos.Where(i => i.NoBon == null))
                {
                    // Bar code is the 12-digit yyMMddHHmmss timestamp followed by the member
                    // number, for example the timestamp then "42" for member 42.
                    Info.CodeBon = Horodatage + Info.NoMembre.ToString(CultureInfo.InvariantCulture);
                    // The same Code magic number is the key of the code row and the no_code of the
                    // bon row, so the bon refers to the code inserted in the same batch before
                    // real ids exist.
                    MagicNumber Code = MagicNumber.CreateMagic(), Bon = MagicNumber.CreateMagic();
                    Ins.Add(new InsInsertMagic("code", new MagicField("no_code", "", Code), new Field("code", Info.CodeBon), new Field("type", TypeCodeBon)));
                    Ins.Add(new InsInsertMagic("bon",
                        new MagicField("no_bon", "", Bon),
                        new MagicField("no_code", "", Code),
                        new Field("no_membre", Info.NoMembre),
                        new Field("no_magasin", Info.NoMagasin),
                        new Field("no_monnaies", Params.Bons.NoMonnaies),
                        new Field("montant", Params.Bons.Montant),
                        new Field("type_bon", TemplateObjet.TType_Bon.Remise),
                        new Field("date_emis", DateTime.Today),
                        new Field("date_validite", Info.ValiditeBon)));
                    MagicBons.Add(Info, Bon);
                }
            }
            MagicNumber Mailing = null;
            // At most one mailing per selection: once _NoMailing holds an id, later saves add no
            // mailing or recipients.
            if (GenererMailing && _NoMailing == null)
            {
                Mailing = MagicNumber.CreateMagic();
                string ParamsXml;
                using (StringWriter Ecrit = new StringWriter(CultureInfo.InvariantCulture))
                {
                    // MailingParams is stored as invariant-culture XML in mailing.params.
                    new XmlSerializer(typeof(MailingParams)).Serialize(Ecrit, Params);
                    ParamsXml = Ecrit.ToString();
                }
                Ins.Add(new InsInsertMagic("mailing",
                    new MagicField("no_mailing", "", Mailing),
                    new Field("libelle", LoadPack.StringFormat("SMS automatique du {0:g}", DateTime.Now)),
                    new Field("date", DateTime.Now),
                    new Field("type", TypeFiltre),
                    new Field("params", ParamsXml),
                    new Field("message", Params.Message ?? "")));
                foreach (InfoMailing Info in Infos)
                {
                    MagicNumber Ligne = MagicNumber.CreateMagic();
                    MagicNumber Bon;
                    Ins.Add(new InsInsertMagic("mailingmembre",
                        new MagicField("no_mailingmembre", "", Ligne),
                        new MagicField("no_mailing", "", Mailing),
                        new Field("no_membre", Info.NoMembre),
                        MagicBons.TryGetValue(Info, out Bon) ? new MagicField("no_bon", "", Bon) : new Field("no_bon", Info.NoBon)));
                    MagicLignes.Add(Info, Ligne);
                }
            }
            // The replicator is contacted only when at least one insert was built.
            if (Ins.Count > 0)
            {
                NoReturns Retours = ContexteMetier.SendToReplicateur(Ins);
                Func<MagicNumber, long?> Numero = m =>
                {
                    // Finds the returned entry whose IDMagic matches. A magic number with no
                    // returned entry gives null.
                    NoReturns.IDRetour Id = Retours.ListMagic.FirstOrDefault(r => r.IDMagic == m.Magic);
                    return Id == null ? (long?)null : Convert.ToInt64(Id.Valeur, CultureInfo.InvariantCulture);
                };
                // Real ids are written back onto the cached client objects, so later calls see
                // NoBon and NoMailingMembre.
                foreach (KeyValuePair<InfoMailing, MagicNumber> kv in MagicBons)
                    kv.Key.NoBon = Numero(kv.Value);
                foreach (KeyValuePair<InfoMailing, MagicNumber> kv in MagicLignes)
                    kv.Key.NoMailingMembre = Numero(kv.Value);
                if (Mailing != null)
                    _NoMailing = Numero(Mailing);
            }
            // The bon count covers only bons created in this call, not bons clients already held.
            ContexteMetier.Logs.Info(LoadPack.StringFormat("{0} client(s) choisi(s), {1} bon(s) généré(s){2}", Infos.Count, MagicBons.Count,
                _NoMailing == null ? "" : LoadPack.StringFormat(", mailing n°{0}", _NoMailing)));
            if (reload)
                _InfoMailing = null;
        }

        /// <summary>Type (code.type) du code barres d'un bon.</summary>
        private const int TypeCodeBon = 2;

        /// <summary>
        /// L'envoi du texte aux clients choisis (leur téléphone) par la passerelle SMS (InitSMS, sinon celle du contexte) ; EnvoiAuto :
        /// envoyé tout de suite, et les destinataires du mailing enregistré à qui il est parti sont marqués envoyés.
        /// </summary>
        public ralrifen_Systeme.Utilitaire.SendSMS.Travail SetEnvoiPublicPostage(ContexteMetier ContexteMetier, string Corps, bool EnvoiAuto = false)
        {
            // Falls back to a gateway built from the given context when InitSMS was not called.
            if (_SendSMS == null)
                InitSMS(ContexteMetier);
            List<InfoMailing> Infos = GetInfoMailing(ContexteMetier);
            ralrifen_Systeme.Utilitaire.SendSMS.Travail Travail = _SendSMS.CreateTravail(Corps);
            foreach (InfoMailing Info in Infos)
                Travail.AddDestinataire(Info.Telephone);
            // Without EnvoiAuto the job is returned unsent and nothing is recorded.
            if (!EnvoiAuto)
                return Travail;

            _SendSMS.Envoyer(Travail);
            Instructions Ins = new Instructions();
            foreach (InfoMailing Info in Infos)
            {
                // A one-recipient job turns the phone into a recipient entry the same way as the
                // real job, so that entry can be looked up in Travail.Envoyes.
                ralrifen_Systeme.Utilitaire.SendSMS.Travail Seul = _SendSMS.CreateTravail(Corps);
                Seul.AddDestinataire(Info.Telephone);
                // A number the job did not accept (no recipient entry) counts as not sent.
                Info.Envoye = Seul.Destinataires.Count > 0 && Travail.Envoyes.ContainsKey(Seul.Destinataires[0]);
                // Only recipients saved by Sauvegarde (NoMailingMembre set) can be marked envoye
                // in mailingmembre.
                if (Info.Envoye && Info.NoMailingMembre != null)
                    Ins.Add(new InsUpdateMagic("mailingmembre", new Field[] { new Field("envoye", true) }, Info.NoMailingMembre.Value.ToString(CultureInfo.InvariantCulture)));
            }
            if (Ins.Count > 0)
                ContexteMetier.SendToReplicateur(Ins);
            return Travail;
        }
    }
}
