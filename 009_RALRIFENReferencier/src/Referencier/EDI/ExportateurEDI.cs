using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LoadResources;
using mellaNia.EDI.Block;
using mellaNia.TacheCron;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace mellaNia.ExportationEDI
{
    /// <summary>
    /// Un exportateur EDIFACT : il lit les données de l'échange (Query), crée l'échange (UNB de l'émetteur au destinataire des arguments,
    /// daté de _Date) et lève EvUNB pour que l'exportateur y ajoute son groupe ; Enregistrement y écrit les messages, puis le fichier
    /// (NameFile) est écrit dans le dossier temporaire du serveur avec UNZ, UNE et UNT qui comptent groupes, messages et segments.
    /// Les magasins (_Magasin, _DMagasin) et les marques (_Marque, _DMarque) exportés sont ceux des arguments ; sans marque donnée,
    /// toutes celles du fournisseur (lienfourmarque), identifiées par le destinataire ; sans magasin donné, tous les magasins actifs,
    /// identifiés par leur code. Les numéros de référence (CalCulNoEdi) suivent le compteur « referencieredi » de params_base.
    /// </summary>
    abstract class ExportateurEDI
    {
        public class DonneesMarque
        {
            public string IdentificationDuFournisseur = "";
        }

        public class DonneesMagasin
        {
            public string IdentificationDuMagasin = "";
            public string CodeVte_FG = "";
            public string Code_X47 = "";
        }

        const string CleCompteur = "referencieredi";

        protected readonly ParamExportEdi _ParamExportEdi;
        /// <summary>La date de l'export : la fin de la période des données.</summary>
        protected DateTime _Date;
        protected readonly Dictionary<string, DonneesMarque> _DMarque = new Dictionary<string, DonneesMarque>();
        protected readonly Dictionary<string, DonneesMagasin> _DMagasin = new Dictionary<string, DonneesMagasin>();
        protected readonly List<string> _Magasin = new List<string>();
        protected readonly List<string> _Marque = new List<string>();
        long _Compteur;

        /// <summary>Levé quand l'échange est créé : l'exportateur y ajoute son groupe fonctionnel.</summary>
        public event EventHandler<UNBEventArgs> EvUNB;

        protected ExportateurEDI(ParamExportEdi ParamExportEdi)
        {
            _ParamExportEdi = ParamExportEdi;
            _Date = DateTime.Now;
        }

        /// <summary>Le nom du fichier de l'échange.</summary>
        public virtual string NameFile(params object[] infos)
        {
            return string.Format("EDI_{0:yyyyMMdd}_{0:HHmmssfff}.edi", DateTime.UtcNow);
        }

        /// <summary>Écrit les messages de l'échange à partir des lignes lues par Query.</summary>
        protected abstract void Enregistrement(ProgressTraitment Traitement, UNB UNB, List<UNB> UNBs, List<object[]> ListDonnee);

        /// <summary>La requête des données de l'échange.</summary>
        protected abstract string Query();

        /// <summary>Le numéro de référence suivant (échange, groupe, message).</summary>
        protected long CalCulNoEdi()
        {
            return ++_Compteur;
        }

        /// <summary>Exporte : le chemin du fichier écrit, ou null s'il n'y a aucune donnée à envoyer.</summary>
        public string Exporter()
        {
            ProgressTraitment Traitement = _ParamExportEdi.CronTraitment;
            CronArgsExportEDI Args = _ParamExportEdi.CronArgsExportEDI;
            ChargerMagasinsEtMarques(Traitement, Args);
            if (_Magasin.Count == 0 || _Marque.Count == 0)
            {
                _ParamExportEdi.IEReplicateur.Warning(LoadPack.Translate("Aucun magasin ou aucune marque à exporter"));
                return null;
            }

            string Compteur = _ParamExportEdi.IEReplicateur.DonneeMoiLeNoDe(Traitement, "SELECT params_value FROM params_base WHERE params_key = '" + CleCompteur + "'");
            long.TryParse(Compteur, NumberStyles.Integer, CultureInfo.InvariantCulture, out _Compteur);

            List<object[]> Donnees = new List<object[]>();
            SQLDirectReader Lecteur = new SQLDirectReader(_ParamExportEdi.SqlConnection, Query());
            Lecteur.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Resultat)
            {
                while (Resultat.DataReader.Read())
                {
                    Reader.CancelCheck();
                    object[] Ligne = new object[Resultat.DataReader.FieldCount];
                    Resultat.DataReader.GetValues(Ligne);
                    Donnees.Add(Ligne);
                }
            };
            Lecteur.Execute(Traitement);
            if (Donnees.Count == 0)
            {
                _ParamExportEdi.IEReplicateur.Message(LoadPack.StringFormat("Aucune vente du {0:d} au {1:d} à exporter", _Date.AddDays(-Args.XJouDebut), _Date));
                return null;
            }

            UNB Echange = new UNB(new UNA());
            Echange.IdentificationDeLEmetteur = Args.IdentificationDeLEmetteur;
            Echange.IdentificationDuDestinataire = Args.IdentificationDuDestinataire;
            Echange.DateDePreparation = string.Format("{0:yyMMdd}", _Date);
            Echange.HeureDePreparation = string.Format("{0:HHmm}", _Date);
            Echange.ReferenceDeControle = CalCulNoEdi().ToString(CultureInfo.InvariantCulture);
            EventHandler<UNBEventArgs> Handler = EvUNB;
            if (Handler != null) Handler(this, new UNBEventArgs(Echange));
            List<UNB> Echanges = new List<UNB> { Echange };
            Enregistrement(Traitement, Echange, Echanges, Donnees);

            string Fichier = Path.Combine(_ParamExportEdi.RepEnvironment.Daemon.Config.TmpPath, "edi");
            Directory.CreateDirectory(Fichier);
            Fichier = Path.Combine(Fichier, NameFile());
            StringBuilder Texte = new StringBuilder();
            foreach (UNB e in Echanges) Texte.Append(e.ToEDI());
            File.WriteAllText(Fichier, Texte.ToString(), new UTF8Encoding(false));

            _ParamExportEdi.IEReplicateur.SendToReplicateur(Traitement, new InstInsToUpdate("params_base",
                new Field("params_key", CleCompteur), new Field("params_value", _Compteur.ToString(CultureInfo.InvariantCulture))));
            _ParamExportEdi.IEReplicateur.Message(LoadPack.StringFormat("Fichier {0} : {1} ligne(s) de ventes", Path.GetFileName(Fichier), Donnees.Count));
            return Fichier;
        }

        void ChargerMagasinsEtMarques(ProgressTraitment Traitement, CronArgsExportEDI Args)
        {
            if (Args.Magasins != null && Args.Magasins.Count > 0)
            {
                foreach (CronArgsExportEDI.MagasinEDI m in Args.Magasins)
                {
                    if (_DMagasin.ContainsKey(m.No_Magasin)) continue;
                    _Magasin.Add(m.No_Magasin);
                    _DMagasin.Add(m.No_Magasin, new DonneesMagasin { IdentificationDuMagasin = m.IdentificationDuMagasin ?? "", CodeVte_FG = m.CodeVte_FG ?? "", Code_X47 = m.Code_X47 ?? "" });
                }
            }
            else
            {
                SQLDirectReader Lecteur = new SQLDirectReader(_ParamExportEdi.SqlConnection, "SELECT no_magasin, code_magasin FROM magasin WHERE quarantaine = 0 AND no_magasin <> 16384");
                Lecteur.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Resultat)
                {
                    while (Resultat.DataReader.Read())
                    {
                        string No = Resultat.DataReader.GetString(0);
                        _Magasin.Add(No);
                        _DMagasin.Add(No, new DonneesMagasin { IdentificationDuMagasin = Resultat.DataReader.GetString(1) });
                    }
                };
                Lecteur.Execute(Traitement);
            }

            if (Args.Marques != null && Args.Marques.Count > 0)
            {
                foreach (CronArgsExportEDI.MarqueEDI m in Args.Marques)
                {
                    if (_DMarque.ContainsKey(m.No_Marque)) continue;
                    _Marque.Add(m.No_Marque);
                    _DMarque.Add(m.No_Marque, new DonneesMarque { IdentificationDuFournisseur = string.IsNullOrEmpty(m.IdentificationDuFournisseur) ? Args.IdentificationDuDestinataire : m.IdentificationDuFournisseur });
                }
            }
            else
            {
                SQLDirectReader Lecteur = new SQLDirectReader(_ParamExportEdi.SqlConnection, string.Format("SELECT no_marque FROM lienfourmarque WHERE no_fournisseur = '{0}'", (Args.No_Fournisseur ?? "").Replace("'", "''")));
                Lecteur.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Resultat)
                {
                    while (Resultat.DataReader.Read())
                    {
                        string No = Resultat.DataReader.GetString(0);
                        _Marque.Add(No);
                        _DMarque.Add(No, new DonneesMarque { IdentificationDuFournisseur = Args.IdentificationDuDestinataire });
                    }
                };
                Lecteur.Execute(Traitement);
            }
        }
    }
}
