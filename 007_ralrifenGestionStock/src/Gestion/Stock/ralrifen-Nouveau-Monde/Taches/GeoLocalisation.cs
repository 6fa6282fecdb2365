/*
 * Geocodes a city by building a query URL from its postal code, name and country, sending a GET,
 * and reading the JSON reply. The constructor turns null parts into empty strings. LocaliseVille
 * reads the service address and optional key from environment variables on each call, so changing
 * them takes effect without rebuilding the object. The coordinates of the first result are
 * returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using LoadResources;

namespace torbeZo
{
    /// <summary>Coordonnées géographiques d'une ville (degrés décimaux) ; 0, 0 si elle n'a pas été trouvée.</summary>
    public class Localisation
    {
        public double lat;
        public double lng;
    }

    /// <summary>
    /// Localisation d'une ville par le service de géocodage (API « geocode/json » : address=…&amp;components=country:XX, réponse
    /// status / results[0].geometry.location.lat/lng). L'adresse du service est le réglage RALRIFEN_GEOCODAGE du programme
    /// (sur cette machine : le remplaçant stubs/Geocodage), la clé éventuelle RALRIFEN_GEOCODAGE_CLE.
    /// </summary>
    public class GeoLocalisation
    {
        /// <summary>
        /// Used when RALRIFEN_GEOCODAGE is unset or empty.
        /// </summary>
        public const string ServiceParDefaut = "http://127.0.0.1:8095/maps/api/geocode/json";

        private readonly string _CodePostal;
        private readonly string _Ville;
        private readonly string _Pays;
        private readonly string _IsoPays;

        /// <summary>
        /// Nulls become "" so that the join and the empty-string checks in LocaliseVille can rely
        /// on non-null values.
        /// </summary>
        public GeoLocalisation(string CodePostal, string Ville, string Pays, string IsoPays)
        {
            _CodePostal = CodePostal ?? "";
            _Ville = Ville ?? "";
            _Pays = Pays ?? "";
            _IsoPays = IsoPays ?? "";
        }

        /// <summary>
        /// These nested classes copy the reply's shape only as far as status and the first
        /// location's lat/lng.
        /// </summary>
        [DataContract]
        private class Reponse
        {
            [DataMember(Name = "status")] public string Status = "";
            [DataMember(Name = "results")] public Resultat[] Resultats = new Resultat[0];
        }

        [DataContract]
        private class Resultat
        {
            [DataMember(Name = "geometry")] public Geometrie Geometrie;
        }

        [DataContract]
        private class Geometrie
        {
            [DataMember(Name = "location")] public Position Position;
        }

        [DataContract]
        private class Position
        {
            [DataMember(Name = "lat")] public double Lat;
            [DataMember(Name = "lng")] public double Lng;
        }

        /// <summary>Interroge le service pour la ville ; lève une exception si le service est injoignable ou refuse la demande.</summary>
        public Localisation LocaliseVille()
        {
            string Service = Environment.GetEnvironmentVariable("RALRIFEN_GEOCODAGE");
            if (string.IsNullOrEmpty(Service))
                Service = ServiceParDefaut;

            StringBuilder Url = new StringBuilder(Service);
            // A service address that already holds a query string gets its parameters appended
            // after "&".
            Url.Append(Service.Contains("?") ? "&" : "?");
            // ("75001", "Lyon", "France") gives "75001 Lyon France", escaped as
            // "75001%20Lyon%20France"; Trim drops spaces left by empty outer parts.
            Url.Append("address=").Append(Uri.EscapeDataString(string.Join(" ", new[] { _CodePostal, _Ville, _Pays }).Trim()));
            // The country filter is added only when an ISO code is known, upper-cased: "fr"
            // becomes "country:FR".
            if (_IsoPays != "")
                Url.Append("&components=").Append(Uri.EscapeDataString("country:" + _IsoPays.ToUpperInvariant()));
            string Cle = Environment.GetEnvironmentVariable("RALRIFEN_GEOCODAGE_CLE");
            if (!string.IsNullOrEmpty(Cle))
                Url.Append("&key=").Append(Uri.EscapeDataString(Cle));

            HttpWebRequest Requete = (HttpWebRequest)WebRequest.Create(Url.ToString());
            Requete.Method = "GET";
            Requete.Timeout = 30000;
            Reponse Lue;
            using (WebResponse R = Requete.GetResponse())
            using (Stream Flux = R.GetResponseStream())
                Lue = (Reponse)new DataContractJsonSerializer(typeof(Reponse)).ReadObject(Flux);

            Localisation Loc = new Localisation();
            // OK and ZERO_RESULTS both return a Localisation, which stays at 0, 0 when nothing is
            // usable; any other status throws.
            switch (Lue.Status)
            {
                case "OK":
                    // An OK reply with no first result, geometry or location still returns 0, 0.
                    if (Lue.Resultats != null && Lue.Resultats.Length > 0 && Lue.Resultats[0].Geometrie != null && Lue.Resultats[0].Geometrie.Position != null)
                    {
                        Loc.lat = Lue.Resultats[0].Geometrie.Position.Lat;
                        Loc.lng = Lue.Resultats[0].Geometrie.Position.Lng;
                    }
                    return Loc;
                case "ZERO_RESULTS":
                    return Loc;
                default:
                    // The message names the status, postal code and city, so a failing lookup can
                    // be traced.
                    throw new WebException(LoadPack.StringFormat("Le service de géocodage a répondu {0} pour {1} {2}", Lue.Status, _CodePostal, _Ville));
            }
        }
    }
}
