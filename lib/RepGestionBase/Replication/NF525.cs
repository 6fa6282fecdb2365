using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LoadResources;
using logger;
using RepCommon;
using RepGestionSQL;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Signature NF525 d'une facture ou d'un duplicata (loi de finances 2016, art. 88), faite dans la transaction qui l'écrit.
    ///
    /// Les documents d'une table signés sur un nœud forment une chaîne (« facture:&lt;NUR&gt; », « duplicata:&lt;NUR&gt; ») dont la dernière
    /// signature est gardée dans nf525_chaine, verrouillée (SELECT … FOR UPDATE) le temps de la signature : deux documents ne
    /// peuvent pas prendre la même précédente. La colonne signature du document reçoit « O|N \t précédente \t signature » :
    /// O pour le premier document de la chaîne (précédente vide), N ensuite.
    ///
    /// Données signées (séparées par des virgules, montants en centimes, taux en centièmes de %, dates aaaaMMjjHHmmss) :
    ///   facture :   montantpartaux, pvtttc, datecreation, numéro « année-NUR-compteur » (année de datecreation, codefacture &amp; 0x3FFF,
    ///               codefacture &gt;&gt; 14), type, sens, n_ligne, O|N, signature précédente ;
    ///   duplicata : numéro de la facture dupliquée, type_impression, ticket (rang de la réimpression), no_rev_user, heure, O|N,
    ///               signature précédente.
    /// Signature : RSA 2048, PKCS#1 v1.5, SHA-256 des données en UTF-8, écrite en base64url sans remplissage. La clé privée est dans
    /// le fichier désigné par la variable d'environnement RALRIFEN_NF525_CLE, sinon ~/.config/ralrifen/nf525-&lt;base&gt;-&lt;NUR&gt;.xml,
    /// créée au premier document signé ; sa clé publique est écrite dans nf525_cle (empreinte SHA-256, NUR) : toute signature se
    /// vérifie avec elle et les données relues du document.
    ///
    /// Un document déjà signé ne l'est pas une deuxième fois : sa signature est vérifiée sur ses données actuelles (une
    /// facture dont seule la note change est réenregistrée) ; si elle ne correspond plus, l'écriture est refusée. Un document
    /// inséré dans cette transaction (son numéro donné par le réplicateur : la copie d'une facture modifiée ou annulée) est signé, quelle
    /// que soit la signature copiée.
    /// SQL : INSERT INTO nf525_chaine (chaine) VALUES (…) ON CONFLICT DO NOTHING ; SELECT derniere_signature FROM nf525_chaine
    /// WHERE chaine = … FOR UPDATE ; INSERT INTO nf525_cle … ON CONFLICT DO NOTHING ; lecture du document ;
    /// UPDATE facture SET signature = … WHERE no_facture = n ; UPDATE nf525_chaine SET derniere_signature = …, nombre = nombre + 1.
    /// </summary>
    public class InsSignerVente : Instruction
    {
        public readonly MagicField Document;

        public InsSignerVente(string Table, MagicField Document) : base(Table)
        {
            if (Table != "facture" && Table != "duplicata")
                throw new ArgumentException(LoadPack.StringFormat("La table {0} n'a pas de signature NF525", Table));
            this.Document = Document;
        }

        public override void Executer(Replicateur Replicateur)
        {
            string No = Document.ValeurSQL(Replicateur);
            CleNF525 Cle = CleNF525.Obtenir(Replicateur);
            string Chaine = Table + ":" + Replicateur.NURCode.ToString(CultureInfo.InvariantCulture);
            Replicateur.NonQuery("INSERT INTO nf525_chaine (chaine) VALUES ('" + StringSQL.AddSlash(Chaine) + "') ON CONFLICT (chaine) DO NOTHING");
            string Precedente = Convert.ToString(Replicateur.Scalar("SELECT derniere_signature FROM nf525_chaine WHERE chaine = '" + StringSQL.AddSlash(Chaine) + "' FOR UPDATE"), CultureInfo.InvariantCulture) ?? "";

            string Signee;
            string Donnees = DonneesDocument(Replicateur, No, out Signee);
            if (!string.IsNullOrEmpty(Signee) && !Replicateur.IsMagicConnu(Document.MagicID))
            {
                string[] Parties = Signee.Split('\t');
                if (Parties.Length != 3 || !Cle.Verifier(Replicateur, Donnees + "," + Parties[0] + "," + Parties[1], Parties[2]))
                    throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("La signature NF525 du document {0} {1} ne correspond plus à ses données : il ne peut pas être enregistré", Table, No));
                return;
            }
            string Premier = Precedente == "" ? "O" : "N";
            string Valeur = Cle.Signer(Donnees + "," + Premier + "," + Precedente);
            Modifier(Replicateur, string.Format("UPDATE {0} SET signature = '{1}' WHERE {2} = {3}", Table, StringSQL.AddSlash(Premier + "\t" + Precedente + "\t" + Valeur), NomNo_Interne, No));
            Replicateur.NonQuery("UPDATE nf525_chaine SET derniere_signature = '" + StringSQL.AddSlash(Valeur) + "', nombre = nombre + 1 WHERE chaine = '" + StringSQL.AddSlash(Chaine) + "'");
        }

        static string Date(IDataRecord Ligne, int i)
        {
            return Ligne.IsDBNull(i) ? "" : Ligne.GetDateTime(i).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        static string Numero(IDataRecord Ligne, int iDate, int iAnnee, int iCode)
        {
            int Annee = !Ligne.IsDBNull(iDate) ? Ligne.GetDateTime(iDate).Year : Ligne.IsDBNull(iAnnee) ? 0 : Convert.ToInt32(Ligne.GetValue(iAnnee), CultureInfo.InvariantCulture);
            long Code = Ligne.IsDBNull(iCode) ? 0 : Convert.ToInt64(Ligne.GetValue(iCode), CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:0000}-{2:000000}", Annee, Code & 0x3FFF, Code >> 14);
        }

        static string Texte(IDataRecord Ligne, int i)
        {
            return Ligne.IsDBNull(i) ? "" : Convert.ToString(Ligne.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>Les données signées du document, sans la partie chaîne ; Signee : sa signature actuelle.</summary>
        string DonneesDocument(Replicateur Replicateur, string No, out string Signee)
        {
            string Sql = Table == "facture"
                ? "SELECT f.montantpartaux, f.pvtttc, f.datecreation, f.annee, f.codefacture, f.type, f.sens, f.n_ligne, f.signature FROM facture AS f WHERE f.no_facture = " + No
                : "SELECT f.datecreation, f.annee, f.codefacture, d.type_impression, d.ticket, d.no_rev_user, d.heure, d.signature FROM duplicata AS d LEFT JOIN facture AS f ON (f.no_facture = d.no_facture) WHERE d.no_duplicata = " + No;
            string Donnees = null, Signature = null;
            Replicateur.Lire(Sql, Ligne =>
            {
                if (Table == "facture")
                {
                    Donnees = string.Join(",", Texte(Ligne, 0), RepGestionBase.Signature.FormatNF525DocumentDecimal(Ligne.IsDBNull(1) ? 0m : Convert.ToDecimal(Ligne.GetValue(1), CultureInfo.InvariantCulture)),
                        Date(Ligne, 2), Numero(Ligne, 2, 3, 4), Texte(Ligne, 5), Texte(Ligne, 6), Texte(Ligne, 7));
                    Signature = Texte(Ligne, 8);
                }
                else
                {
                    Donnees = string.Join(",", Numero(Ligne, 0, 1, 2), Texte(Ligne, 3), Texte(Ligne, 4), Texte(Ligne, 5), Date(Ligne, 6));
                    Signature = Texte(Ligne, 7);
                }
            });
            if (Donnees == null)
                throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le document {0} {1} à signer n'existe pas", Table, No));
            Signee = Signature;
            return Donnees;
        }
    }

    /// <summary>La clé RSA qui signe les documents NF525 d'une base sur un nœud (voir InsSignerVente).</summary>
    internal class CleNF525
    {
        static readonly object _Sync = new object();
        static readonly Dictionary<string, CleNF525> _Cles = new Dictionary<string, CleNF525>();

        readonly RSACryptoServiceProvider _Rsa;
        readonly string _Publique;
        readonly string _Empreinte;

        CleNF525(RSACryptoServiceProvider Rsa)
        {
            _Rsa = Rsa;
            _Publique = Rsa.ToXmlString(false);
            using (SHA256 Sha = SHA256.Create())
                _Empreinte = BitConverter.ToString(Sha.ComputeHash(Encoding.UTF8.GetBytes(_Publique))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Le fichier de la clé privée : RALRIFEN_NF525_CLE, sinon ~/.config/ralrifen/nf525-&lt;base&gt;-&lt;NUR&gt;.xml.</summary>
        static string Chemin(Replicateur Replicateur)
        {
            string Chemin = Environment.GetEnvironmentVariable("RALRIFEN_NF525_CLE");
            if (!string.IsNullOrEmpty(Chemin)) return Chemin;
            SqlConnectionsPool Pool = Replicateur.Contexte.PoolOrigine;
            string Base = Pool == null || string.IsNullOrEmpty(Pool.BDD_UID) ? "base" : Pool.BDD_UID;
            foreach (char c in Path.GetInvalidFileNameChars()) Base = Base.Replace(c, '_');
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ralrifen",
                string.Format(CultureInfo.InvariantCulture, "nf525-{0}-{1}.xml", Base, Replicateur.NURCode));
        }

        /// <summary>La clé du nœud (lue, ou créée au premier document) ; sa clé publique est écrite dans nf525_cle.</summary>
        public static CleNF525 Obtenir(Replicateur Replicateur)
        {
            string Fichier = Chemin(Replicateur);
            CleNF525 Cle;
            lock (_Sync)
            {
                if (!_Cles.TryGetValue(Fichier, out Cle))
                {
                    RSACryptoServiceProvider Rsa;
                    if (File.Exists(Fichier))
                    {
                        Rsa = new RSACryptoServiceProvider();
                        Rsa.FromXmlString(File.ReadAllText(Fichier));
                    }
                    else
                    {
                        Rsa = new RSACryptoServiceProvider(2048);
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Fichier)));
                        File.WriteAllText(Fichier, Rsa.ToXmlString(true));
                        Replicateur.Contexte.Logs.Info(LoadPack.StringFormat("Clé de signature NF525 créée : {0}", Fichier));
                    }
                    if (Rsa.PublicOnly)
                        throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le fichier {0} ne contient pas de clé privée de signature NF525", Fichier));
                    Cle = new CleNF525(Rsa);
                    _Cles[Fichier] = Cle;
                }
            }
            Replicateur.NonQuery(string.Format(CultureInfo.InvariantCulture, "INSERT INTO nf525_cle (empreinte, nur, cle_publique) VALUES ('{0}', {1}, '{2}') ON CONFLICT (empreinte) DO NOTHING",
                Cle._Empreinte, Replicateur.NURCode, StringSQL.AddSlash(Cle._Publique)));
            return Cle;
        }

        static string Base64Url(byte[] Octets)
        {
            return Convert.ToBase64String(Octets).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] DepuisBase64Url(string Texte)
        {
            string B = Texte.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(B + new string('=', (4 - B.Length % 4) % 4));
        }

        public string Signer(string Donnees)
        {
            lock (_Rsa)
                return Base64Url(_Rsa.SignData(Encoding.UTF8.GetBytes(Donnees), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>Vrai si la signature est celle des données par l'une des clés publiques du nœud (nf525_cle).</summary>
        public bool Verifier(Replicateur Replicateur, string Donnees, string Valeur)
        {
            byte[] Octets;
            try { Octets = DepuisBase64Url(Valeur); }
            catch (FormatException) { return false; }
            byte[] Texte = Encoding.UTF8.GetBytes(Donnees);
            List<string> Publiques = new List<string> { _Publique };
            Replicateur.Lire(string.Format(CultureInfo.InvariantCulture, "SELECT cle_publique FROM nf525_cle WHERE nur = {0} AND empreinte <> '{1}'", Replicateur.NURCode, _Empreinte),
                Ligne => Publiques.Add(Ligne.GetString(0)));
            foreach (string Publique in Publiques)
                using (RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider())
                {
                    Rsa.FromXmlString(Publique);
                    if (Rsa.VerifyData(Texte, Octets, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return true;
                }
            return false;
        }
    }
}
