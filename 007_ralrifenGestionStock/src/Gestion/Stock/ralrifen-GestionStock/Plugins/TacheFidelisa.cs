/*
 * Picks the loyalty cards to sync, sends them to the mobile-card provider as JSON, and writes back
 * any points balance the provider reports differently. Run reads the FidelisaHost parameter,
 * builds one SQL query from _Configuration (Full, NbJ, DateRef, Magasins), and loads each row into
 * a CarteMobile. It POSTs the whole list and reads the reply as an array of the same type. Reply
 * entries are matched to sent cards by code, and the changed balances are sent to the replicator
 * as a single batch of carte updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using LoadResources;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using torbeZo;

namespace ralrifen_Gestion.Taches
{
    /// <summary>
    /// Tâche « Gestion des cartes sur mobiles » : synchronise les cartes de fidélité avec le fournisseur de cartes sur mobiles
    /// (paramètres FidelisaProvider, FidelisaProviderKey, FidelisaHost). Elle envoie (POST {FidelisaHost}/cartes, JSON) les cartes
    /// utilisées en caisse dans les NbJ jours avant DateRef (toutes avec Full), des magasins choisis (tous si aucun), avec leur porteur
    /// et leurs points ; le fournisseur répond les points qu'il tient pour chaque carte, qui sont repris dans carte.points.
    /// </summary>
    public class TacheFidelisa : CronTacheWithArgs<CronArgsFidelisa>
    {
        /// <summary>
        /// The same type serves as request element and response element; No_Carte is left out of
        /// the JSON, so a reply's card number is found through its code.
        /// </summary>
        [DataContract]
        private class CarteMobile
        {
            [DataMember(Name = "code")] public string Code = "";
            [DataMember(Name = "nom")] public string Nom = "";
            [DataMember(Name = "prenom")] public string Prenom = "";
            [DataMember(Name = "mail")] public string Mail = "";
            [DataMember(Name = "points")] public int Points;
            [DataMember(Name = "carte")] public string NomCarte = "";
            [IgnoreDataMember] public long No_Carte;
        }

        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            string Hote = ctx.UserParams.GetString("FidelisaHost").Trim().TrimEnd('/');
            if (Hote == "")
                throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD, LoadPack.Translate("Le serveur des cartes sur mobiles (FidelisaHost) n'est pas paramétré"));

            // With no DateRef the window ends today; .Date drops the time, so both bounds fall on
            // whole days.
            DateTime Reference = (_Configuration.DateRef ?? DateTime.Now).Date;
            StringBuilder Sql = new StringBuilder("SELECT c.no_carte, c.code, c.points, m.nom, m.prenom, m.mail FROM carte AS c JOIN membre AS m ON (m.no_membre = c.no_membre) WHERE c.quarantaine = 0 AND m.quarantaine = 0");
            List<long> Magasins = new List<long>();
            foreach (string NoMagasin in _Configuration.Magasins)
            {
                long No;
                // Entries that do not parse as integers are skipped; if none parse, no store
                // filter is added.
                if (long.TryParse(NoMagasin, NumberStyles.Integer, CultureInfo.InvariantCulture, out No))
                    Magasins.Add(No);
            }
            // The subquery is added unless Full is set with no stores; Full with stores still
            // keeps only cards used in those stores, at any date.
            if (!_Configuration.Full || Magasins.Count > 0)
            {
                Sql.Append(" AND c.no_carte IN (SELECT l.no_carte FROM ligvte AS l JOIN entvte AS e ON (e.no_entvte = l.no_entvte) WHERE l.no_carte IS NOT NULL");
                // The lower bound is excluded and the upper one included: with NbJ = 7, sales
                // dated after Reference minus seven days, up to Reference, count.
                if (!_Configuration.Full)
                    Sql.AppendFormat(" AND e.date_vte > '{0}' AND e.date_vte <= '{1}'", StringSQL.FormatSQLDate(Reference.AddDays(-_Configuration.NbJ)), StringSQL.FormatSQLDate(Reference));
                if (Magasins.Count > 0)
                    Sql.AppendFormat(" AND e.no_magasin IN ({0})", StringSQL.GenerationIN(Magasins));
                Sql.Append(")");
            }

            // The same card name parameter is put on every card sent.
            string NomCarte = ctx.UserParams.GetString("FidelisaCodeNomCarte");
            List<CarteMobile> Cartes = new List<CarteMobile>();
            // Columns are read by position, so they must keep the order of the SELECT list; "??
            // """ turns a null string into empty.
            ctx.SQLReader(Sql.ToString(), data => Cartes.Add(new CarteMobile
            {
                No_Carte = data.DataReader.GetInt64(0),
                Code = data.DataReader.GetString(1) ?? "",
                Points = data.DataReader.GetInt32(2),
                Nom = data.DataReader.GetString(3) ?? "",
                Prenom = data.DataReader.GetString(4) ?? "",
                Mail = data.DataReader.GetString(5) ?? "",
                NomCarte = NomCarte,
            }));
            ctx.Logs.Info(LoadPack.StringFormat("{0} carte(s) à synchroniser avec {1}", Cartes.Count, Hote));
            // With nothing to send, no HTTP call is made.
            if (Cartes.Count == 0)
            {
                OutArgs.Message = LoadPack.Translate("Aucune carte à synchroniser.");
                return;
            }

            DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(CarteMobile[]));
            HttpWebRequest Requete = (HttpWebRequest)WebRequest.Create(Hote + "/cartes");
            Requete.Method = "POST";
            Requete.ContentType = "application/json";
            // 60000 ms, so 60 seconds.
            Requete.Timeout = 60000;
            Requete.Headers["X-Provider"] = ctx.UserParams.GetString("FidelisaProvider");
            Requete.Headers["X-Provider-Key"] = ctx.UserParams.GetString("FidelisaProviderKey");
            // The body is fully written and its stream closed before GetResponse, which then sends
            // the request.
            using (Stream Flux = Requete.GetRequestStream())
                Serializer.WriteObject(Flux, Cartes.ToArray());
            CarteMobile[] Retours;
            using (WebResponse R = Requete.GetResponse())
            using (Stream Flux = R.GetResponseStream())
                Retours = (CarteMobile[])Serializer.ReadObject(Flux);

            // Keyed by card code; if two cards share a code, the later one wins and only its
            // number gets updated.
            Dictionary<string, CarteMobile> ParCode = new Dictionary<string, CarteMobile>();
            foreach (CarteMobile C in Cartes)
                ParCode[C.Code] = C;
            Instructions Ins = new Instructions();
            int NbPoints = 0;
            foreach (CarteMobile Retour in Retours ?? new CarteMobile[0])
            {
                CarteMobile Envoyee;
                // A reply entry is skipped when its code is missing, was not sent, or carries the
                // balance already stored, so only real changes are written.
                if (Retour.Code == null || !ParCode.TryGetValue(Retour.Code, out Envoyee) || Envoyee.Points == Retour.Points)
                    continue;
                // The row to update is found through the sent card's no_carte, which the reply
                // does not carry.
                Ins.Add(new InsUpdateMagic("carte", new Fields { new NumField("points", Retour.Points.ToString(CultureInfo.InvariantCulture)) }, Envoyee.No_Carte.ToString(CultureInfo.InvariantCulture)));
                NbPoints++;
            }
            // The replicator is called only when at least one balance changed.
            if (Ins.Count > 0)
                ctx.SendToReplicateur(Ins);
            OutArgs.Message = LoadPack.StringFormat("{0} carte(s) envoyée(s), {1} solde(s) de points mis à jour.", Cartes.Count, NbPoints);
        }
    }
}
