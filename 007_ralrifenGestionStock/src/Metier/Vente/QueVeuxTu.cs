using System;
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using TemplateObjet.API;
using RepGestionBase;

namespace norteRo
{
    /// <summary>
    /// L'interprète de ce que la caisse tape ou scanne dans sa zone de recherche : un code est cherché dans la base et rend une ou
    /// plusieurs informations (Informations) que la vente applique (Ventes.OVentesNF525.Add(RetourRecherche)). Dans l'ordre :
    ///   « x3 », « *3 » : multiplicateur de la quantité de la ligne choisie (AchatArticle) ;
    ///   « 20% » : remise de 20 % sur la ligne choisie (VentesQteNormal) ;
    ///   « es50 », « re10% » : le mode de règlement de ce code pour ce montant (EspecesAuto) ou ce pourcentage (VentesQteAuto) ;
    ///   le code d'un mode de règlement (reglement.type_reg : « es », « cb », « ft »…) ;
    ///   « v12 » : le vendeur de code 12 du magasin ;
    ///   un code barre (code, type 1) : les articles de ses déclinaisons et tailles (RechercheCode) ;
    ///   « -code » : le même article repris (Avoirs, quantité négative) ;
    ///   le code d'un bon (code, type 2), d'une carte prépayée (cpcarte), d'une carte client (carte) ;
    ///   le code d'une sous-famille (sous_famille.code_rfs) ;
    ///   le code d'un modèle (ReferenceAlpha) : ses articles dans le magasin.
    /// Action dit ce qui a été cherché ; rien de trouvé sur un code cherché (RechercheCode, ReferenceAlpha) : code barre inconnu.
    /// </summary>
    public class QueVeuxTu
    {
        /// <summary>
        /// Ce qui a été cherché (EmetteurExiste, RechercheCode, ReferenceAlpha) et ce que la vente doit faire d'une information
        /// (les autres valeurs) ; gardé dans detvte.action.
        /// </summary>
        [Flags]
        public enum TAction : long
        {
            /// <summary>
            /// The aliases below are zero. They set no bit, so masking with them always gives 0.
            /// </summary>
            Aucune = 0,
            /// <summary>Vente simple de l'article (aucune action particulière).</summary>
            Add = Aucune,
            /// <summary>Vente de l'article (vente à distance importée d'un site : aucune action particulière).</summary>
            A_VENDRE = Aucune,
            /// <summary>Sortie d'un article du catalogue (expédition d'un colis de commande à distance : aucune action particulière).</summary>
            SORTIE_ARTICLE_CATALOGUE = Aucune,
            /// <summary>Prestation sans stock vendue sur une sous-famille (frais de port d'une expédition : aucune action particulière).</summary>
            PRESTATION_SANS_STOCK = Aucune,
            /// <summary>Un code d'émetteur (bon, carte) a été cherché.</summary>
            EmetteurExiste = 1L << 0,
            /// <summary>Un code barre d'article a été cherché.</summary>
            RechercheCode = 1L << 1,
            /// <summary>Une référence alphanumérique (modèle) a été cherchée.</summary>
            ReferenceAlpha = 1L << 2,
            /// <summary>Saisir la quantité de la ligne ajoutée.</summary>
            Qte = 1L << 3,
            /// <summary>Saisir la remise de la ligne ajoutée.</summary>
            Remise = 1L << 4,
            Desactive = 1L << 5,
            AutoFT = 1L << 6,
            Option = 1L << 7,
            ModifHeure = 1L << 8,
            RetourHeure = 1L << 9,
            AutoFTOption = 1L << 10,
            ModifQte = 1L << 11,
            ReductionQte = 1L << 12,
            Ajustement = 1L << 13,
            AjMultiple = 1L << 14,
            /// <summary>Article offert (prix nul).</summary>
            Offerts = 1L << 15,
            /// <summary>Ligne d'une commande client reprise dans la vente.</summary>
            Commande = 1L << 16,
            /// <summary>Article repris (quantité négative) ; avec un facteur : reprise de N articles de la ligne.</summary>
            Avoirs = 1L << 17,
            FondDeCaisse = 1L << 18,
            Especes = 1L << 19,
            /// <summary>Remise en pourcentage de la ligne choisie.</summary>
            VentesQteNormal = 1L << 20,
            ARembourserCarteClient = 1L << 21,
            /// <summary>Multiplicateur de quantité de la ligne choisie.</summary>
            AchatArticle = 1L << 22,
            /// <summary>Règlement d'un montant donné.</summary>
            EspecesAuto = 1L << 23,
            /// <summary>Règlement d'un pourcentage du débit.</summary>
            VentesQteAuto = 1L << 24,
            /// <summary>Réimpression des débits d'une commande.</summary>
            ReimprimeDebit = 1L << 25,
        }

        /// <summary>Genre d'une information trouvée.</summary>
        public enum TypeInformation
        {
            Article,
            SousFamille,
            Bon,
            CarteInterne,
            Client,
            Reglement,
            Vendeur,
            Action,
        }

        /// <summary>Une information trouvée par la recherche.</summary>
        public class RetourRecherche
        {
            public TypeInformation TypeInformation;
            /// <summary>Ce que l'information est, pour la choisir parmi plusieurs (fenêtre d'ambiguïté).</summary>
            public string Libelle = "";

            public override string ToString()
            {
                return Libelle;
            }
        }

        /// <summary>Un article (déclinaison et taille), ou un code inconnu (No_CritMod nul) vendu sans article.</summary>
        public class RetourArticle : RetourRecherche
        {
            public TAction Action;
            public long? No_CritMod;
            public long? No_LibTaille;
            public string Code = "";
            public int Stock;
            public TypeQuarantaine Quarantaine = TypeQuarantaine.Actif;
            public RetourArticle() { TypeInformation = TypeInformation.Article; }
        }

        public class RetourSousFamille : RetourRecherche
        {
            public long? No_Sous_Famille;
            public RetourSousFamille() { TypeInformation = TypeInformation.SousFamille; }
        }

        public class RetourBon : RetourRecherche
        {
            public long No_Bon;
            public RetourBon() { TypeInformation = TypeInformation.Bon; }
        }

        /// <summary>Une carte prépayée : vendue (on paie avec) ou non (on la vend).</summary>
        public class RetourCarteInterne : RetourRecherche
        {
            public long? No_CP_Carte;
            public long? No_CPParam;
            public string Code = "";
            public bool Vendue;
            public decimal Valeur;
            public DateTime Date_Depart = DateTime.MinValue;
            /// <summary>DateTime.MinValue : sans fin.</summary>
            public DateTime Date_Validite = DateTime.MinValue;
            public bool Verrou;
            public string PW = "";
            public long? No_Membre;
            /// <summary>Les magasins où la carte vaut (tous ceux de la base si son type n'en nomme pas).</summary>
            public List<string> No_Magasins = new List<string>();
            public RetourCarteInterne() { TypeInformation = TypeInformation.CarteInterne; }
        }

        public class RetourClient : RetourRecherche
        {
            public long? No_Membre;
            public long? No_Carte;
            public RetourClient() { TypeInformation = TypeInformation.Client; }
        }

        public class RetourReglement : RetourRecherche
        {
            public long No_Reglement;
            public RetourReglement() { TypeInformation = TypeInformation.Reglement; }
        }

        public class RetourVendeur : RetourRecherche
        {
            public long No_Vendeur;
            public RetourVendeur() { TypeInformation = TypeInformation.Vendeur; }
        }

        /// <summary>Une commande de la caisse (Action) sans autre donnée.</summary>
        public class RetourAction : RetourRecherche
        {
            public TAction Action;
            public RetourAction() { TypeInformation = TypeInformation.Action; }
        }

        /// <summary>Un facteur (quantité ou pourcentage) appliqué à la ligne choisie.</summary>
        public class RetourMultiplicateur : RetourAction
        {
            public int Facteur;
        }

        /// <summary>Un règlement (code du mode de règlement) d'un montant ou d'un pourcentage (en fraction : 0,10 pour 10 %).</summary>
        public class RetourRegAuto : RetourAction
        {
            public string CodeReglement = "";
            public decimal Montant;
            public decimal Pourcentage;
        }

        public class RetourCommandeCaisse : RetourAction
        {
            public string CodeCommande = "";
        }

        /// <summary>Un paramètre que la journée de ventes donne à la recherche (date des ventes, monnaie…).</summary>
        public class ParamPlug
        {
            public readonly string Nom;
            public readonly object Valeur;

            public ParamPlug(string Nom, object Valeur)
            {
                this.Nom = Nom;
                this.Valeur = Valeur;
            }
        }

        /// <summary>Ce que la recherche a fait (voir TAction).</summary>
        public TAction Action;
        /// <summary>Le code cherché.</summary>
        public string ChampRecherche = "";
        /// <summary>Ce qui a été trouvé.</summary>
        public List<RetourRecherche> Informations = new List<RetourRecherche>();
        /// <summary>Remise (%) demandée avec le code : l'article est alors offert.</summary>
        public decimal P100;
        /// <summary>Le magasin où l'on vend.</summary>
        public long No_Magasin;
        /// <summary>Mesure de la ligne choisie (articles vendus à la mesure).</summary>
        public SystemeMetrique SystemeMetrique;
        public int Taille;
        /// <summary>Paramètres de la journée de ventes.</summary>
        public List<ParamPlug> ParamsPlug = new List<ParamPlug>();

        static string Sql(string Texte)
        {
            return StringSQL.AddSlash(Texte);
        }

        /// <summary>Cherche ce que veut dire le code tapé et range ce qui est trouvé dans Informations.</summary>
        public void Interpreter(ContexteMetier Contexte, string Recherche)
        {
            // Each call starts from empty results. A null or blank search finds nothing.
            Informations.Clear();
            Action = TAction.Aucune;
            ChampRecherche = (Recherche ?? "").Trim();
            string Code = ChampRecherche;
            if (Code == "") return;
            string Bas = Code.ToLowerInvariant();

            // Multiplicateur de la ligne choisie.
            int Facteur;
            // "x3" and "*3" give 3. A sign is accepted, so "x-2" gives -2. A bare "x" falls
            // through to the later searches.
            if ((Bas.StartsWith("x") || Bas.StartsWith("*")) && int.TryParse(Bas.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out Facteur))
            {
                Action = TAction.AchatArticle;
                Informations.Add(new RetourMultiplicateur { Action = TAction.AchatArticle, Facteur = Facteur, Libelle = Code });
                return;
            }
            // Remise (%) de la ligne choisie.
            if (Bas.EndsWith("%") && int.TryParse(Bas.TrimEnd('%'), NumberStyles.Integer, CultureInfo.InvariantCulture, out Facteur))
            {
                Action = TAction.VentesQteNormal;
                Informations.Add(new RetourMultiplicateur { Action = TAction.VentesQteNormal, Facteur = Facteur, Libelle = Code });
                return;
            }

            // Modes de règlement : le code seul, ou suivi d'un montant ou d'un pourcentage.
            Dictionary<string, long> Reglements = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> Libelles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Codes are trimmed and compared ignoring case. Only the first payment for each code
            // (by ordre, then number) is kept.
            Contexte.SQLReader("SELECT type_reg, no_reglement, libelle FROM reglement WHERE quarantaine = 0 AND type_reg <> '' ORDER BY ordre, no_reglement", Ligne =>
            {
                string TypeReg = Ligne.DataReader.GetString(0).Trim();
                if (!Reglements.ContainsKey(TypeReg))
                {
                    Reglements.Add(TypeReg, Ligne.DataReader.GetInt64(1));
                    Libelles.Add(TypeReg, Ligne.DataReader.GetString(2));
                }
            });
            // An exact payment code wins over the forms with an amount.
            if (Reglements.ContainsKey(Bas))
            {
                Informations.Add(new RetourReglement { No_Reglement = Reglements[Bas], Libelle = Libelles[Bas] });
                return;
            }
            foreach (string TypeReg in Reglements.Keys)
            {
                // The code must be followed by something. When one code starts another, the first
                // matching key whose remainder parses wins.
                if (!Bas.StartsWith(TypeReg.ToLowerInvariant()) || Bas.Length == TypeReg.Length) continue;
                // A comma reads as a decimal point. "es12,50" pays 12.50, and "re10%" gives
                // Pourcentage 0.10.
                string Reste = Bas.Substring(TypeReg.Length).Replace(',', '.');
                bool Pourcent = Reste.EndsWith("%");
                decimal Valeur;
                if (decimal.TryParse(Reste.TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out Valeur))
                {
                    Action = Pourcent ? TAction.VentesQteAuto : TAction.EspecesAuto;
                    Informations.Add(new RetourRegAuto
                    {
                        Action = Action,
                        CodeReglement = TypeReg,
                        Montant = Pourcent ? 0m : Valeur,
                        Pourcentage = Pourcent ? Valeur / 100m : 0m,
                        Libelle = Libelles[TypeReg] + " " + Reste,
                    });
                    return;
                }
            }

            // Vendeur.
            int CodeVendeur;
            // NumberStyles.None takes digits only, so "v-1" and "v 12" are not seller codes. The
            // store's own seller sorts before one with no store, and only the first row is kept.
            if (Bas.StartsWith("v") && int.TryParse(Bas.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out CodeVendeur))
            {
                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT no_vendeur, nom, prenom FROM vendeur WHERE code_vendeur = {0} AND quarantaine = 0 AND (no_magasin IS NULL OR no_magasin = {1}) ORDER BY no_magasin NULLS LAST",
                    CodeVendeur, No_Magasin), Ligne =>
                {
                    if (Informations.Count == 0)
                        Informations.Add(new RetourVendeur { No_Vendeur = Ligne.DataReader.GetInt64(0), Libelle = Ligne.DataReader.GetString(1) + " " + Ligne.DataReader.GetString(2) });
                });
                // When no seller is found, the same text goes on to the article search.
                if (Informations.Count > 0) return;
            }

            // Article repris.
            TAction ActionArticle = TAction.Aucune;
            // A lone "-" stays a code to search for.
            if (Code.StartsWith("-") && Code.Length > 1)
            {
                ActionArticle = TAction.Avoirs;
                Code = Code.Substring(1).Trim();
            }
            // A non-zero P100 marks every article found as offered.
            if (P100 != 0) ActionArticle |= TAction.Offerts;

            // Codes barres d'articles.
            Action |= TAction.RechercheCode;
            // Codes of type 2 are vouchers. They are matched only by the voucher query, on the
            // exact code including case. Stock and quarantine read 0 when the store has no article
            // row.
            Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT cc.no_critmod, cc.no_libtaille, c.code, COALESCE(a.stock, 0), COALESCE(a.quarantaine, 0), mo.libelle, lt.libelle " +
                "FROM code AS c JOIN critcode AS cc ON (cc.no_code = c.no_code AND cc.quarantaine = 0) " +
                "JOIN critmod AS cm ON (cm.no_critmod = cc.no_critmod) JOIN modele AS mo ON (mo.no_modele = cm.no_modele) " +
                "LEFT JOIN libtaille AS lt ON (lt.no_libtaille = cc.no_libtaille) " +
                "LEFT JOIN article AS a ON (a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = {0}) " +
                "WHERE c.code = '{1}' AND c.quarantaine = 0 AND c.type <> 2 ORDER BY cc.no_critmod, cc.no_libtaille",
                No_Magasin, Sql(Code)), Ligne =>
            {
                Informations.Add(new RetourArticle
                {
                    Action = ActionArticle,
                    No_CritMod = Ligne.DataReader.GetInt64(0),
                    No_LibTaille = Ligne.DataReader.IsDBNull(1) ? (long?)null : Ligne.DataReader.GetInt64(1),
                    Code = Ligne.DataReader.GetString(2),
                    Stock = Ligne.DataReader.GetInt32(3),
                    Quarantaine = Ligne.DataReader.GetInt32(4) == 0 ? TypeQuarantaine.Actif : TypeQuarantaine.Quarantaine,
                    Libelle = (Ligne.DataReader.GetString(5) + " " + (Ligne.DataReader.IsDBNull(6) ? "" : Ligne.DataReader.GetString(6))).Trim(),
                });
            });
            // Each step returns on a hit, so the order sets the priority: articles, vouchers,
            // prepaid cards, client cards, subfamilies, then models.
            if (Informations.Count > 0) return;

            // Bons, cartes prépayées, cartes clients.
            Action |= TAction.EmetteurExiste;
            Contexte.SQLReader(string.Format("SELECT b.no_bon, b.montant FROM bon AS b JOIN code AS c ON (c.no_code = b.no_code) WHERE c.code = '{0}' AND c.type = 2 AND b.quarantaine = 0", Sql(Code)), Ligne =>
                Informations.Add(new RetourBon { No_Bon = Ligne.DataReader.GetInt64(0), Libelle = LoadResources.LoadPack.StringFormat("Bon {0}", Code) }));
            if (Informations.Count > 0) return;

            RetourCarteInterne Carte = ChercheCarteInterne(Contexte, Code);
            if (Carte != null)
            {
                Informations.Add(Carte);
                return;
            }

            Contexte.SQLReader(string.Format("SELECT no_carte, no_membre FROM carte WHERE code = '{0}' AND quarantaine = 0 ORDER BY no_carte", Sql(Code)), Ligne =>
                Informations.Add(new RetourClient
                {
                    No_Carte = Ligne.DataReader.GetInt64(0),
                    No_Membre = Ligne.DataReader.IsDBNull(1) ? (long?)null : Ligne.DataReader.GetInt64(1),
                    Libelle = LoadResources.LoadPack.StringFormat("Carte {0}", Code),
                }));
            if (Informations.Count > 0) return;

            // Sous-famille.
            Contexte.SQLReader(string.Format("SELECT no_sous_famille, libelle FROM sous_famille WHERE lower(code_rfs) = '{0}' AND quarantaine = 0", Sql(Bas)), Ligne =>
                Informations.Add(new RetourSousFamille { No_Sous_Famille = Ligne.DataReader.GetInt64(0), Libelle = Ligne.DataReader.GetString(1) }));
            if (Informations.Count > 0) return;

            // Référence de modèle : ses articles du magasin.
            if (!Ean13.Numeric(Code))
            {
                Action |= TAction.ReferenceAlpha;
                Contexte.SQLReader(string.Format(CultureInfo.InvariantCulture,
                    "SELECT a.no_critmod, a.no_libtaille, a.stock, a.quarantaine, mo.libelle, lt.libelle, " +
                    "(SELECT MIN(c.code) FROM critcode AS cc JOIN code AS c ON (c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND cc.quarantaine = 0) " +
                    "FROM modele AS mo JOIN critmod AS cm ON (cm.no_modele = mo.no_modele) JOIN article AS a ON (a.no_critmod = cm.no_critmod AND a.no_magasin = {0}) " +
                    "LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) " +
                    "WHERE lower(mo.code_modele) = '{1}' AND mo.quarantaine = 0 AND cm.quarantaine = 0 ORDER BY a.no_critmod, lt.ordre, a.no_libtaille",
                    No_Magasin, Sql(Bas)), Ligne =>
                {
                    Informations.Add(new RetourArticle
                    {
                        Action = ActionArticle,
                        No_CritMod = Ligne.DataReader.GetInt64(0),
                        No_LibTaille = Ligne.DataReader.GetInt64(1),
                        Stock = Ligne.DataReader.GetInt32(2),
                        Quarantaine = Ligne.DataReader.GetInt32(3) == 0 ? TypeQuarantaine.Actif : TypeQuarantaine.Quarantaine,
                        Libelle = (Ligne.DataReader.GetString(4) + " " + (Ligne.DataReader.IsDBNull(5) ? "" : Ligne.DataReader.GetString(5))).Trim(),
                        Code = Ligne.DataReader.IsDBNull(6) ? Code : Ligne.DataReader.GetString(6),
                    });
                });
            }
        }

        /// <summary>La carte prépayée de ce code, avec son type (validité, magasins) ; null s'il n'y en a pas.</summary>
        public static RetourCarteInterne ChercheCarteInterne(ContexteMetier Contexte, string Code)
        {
            // When several cards match, the last row read wins.
            RetourCarteInterne Carte = null;
            string Magasins = "";
            Contexte.SQLReader(string.Format("SELECT c.no_cpcarte, c.no_cpparam, c.code, c.vendue, c.valeur, c.date_depart, c.date_validite, c.verrou, c.pw, c.no_membre, " +
                "COALESCE(p.magasins, ''), COALESCE(p.libelle, '') FROM cpcarte AS c LEFT JOIN cpparam AS p ON (p.no_cpparam = c.no_cpparam) WHERE c.code = '{0}' AND c.quarantaine = 0",
                Sql(Code)), Ligne =>
            {
                IDataRecordLecture L = new IDataRecordLecture(Ligne.DataReader);
                Carte = new RetourCarteInterne
                {
                    No_CP_Carte = L.Long(0),
                    No_CPParam = L.Long(1),
                    Code = L.Texte(2),
                    Vendue = L.Booleen(3),
                    Valeur = L.Decimal(4),
                    Date_Depart = L.Date(5) ?? DateTime.MinValue,
                    Date_Validite = L.Date(6) ?? DateTime.MinValue,
                    Verrou = L.Booleen(7),
                    PW = L.Texte(8),
                    No_Membre = L.Long(9),
                    Libelle = LoadResources.LoadPack.StringFormat("Carte prépayée {0} {1}", L.Texte(11), L.Texte(2)),
                };
                Magasins = L.Texte(10);
            });
            if (Carte == null) return null;
            // The type lists store numbers separated by commas. A blank list means every store not
            // in quarantine.
            if (Magasins.Trim() != "")
            {
                foreach (string M in Magasins.Split(','))
                    if (M.Trim() != "") Carte.No_Magasins.Add(M.Trim());
            }
            else
                Contexte.SQLReader("SELECT no_magasin FROM magasin WHERE quarantaine = 0", Ligne => Carte.No_Magasins.Add(Ligne.DataReader.GetInt64(0).ToString(CultureInfo.InvariantCulture)));
            return Carte;
        }

        /// <summary>Lecture des colonnes nulles d'une ligne.</summary>
        internal struct IDataRecordLecture
        {
            readonly System.Data.IDataRecord _R;
            public IDataRecordLecture(System.Data.IDataRecord R) { _R = R; }
            /// <summary>
            /// Convert accepts any compatible column type. NULL gives null, "", false, 0 or null.
            /// </summary>
            public long? Long(int i) { return _R.IsDBNull(i) ? (long?)null : Convert.ToInt64(_R.GetValue(i), CultureInfo.InvariantCulture); }
            public string Texte(int i) { return _R.IsDBNull(i) ? "" : Convert.ToString(_R.GetValue(i), CultureInfo.InvariantCulture); }
            public bool Booleen(int i) { return !_R.IsDBNull(i) && Convert.ToBoolean(_R.GetValue(i), CultureInfo.InvariantCulture); }
            public decimal Decimal(int i) { return _R.IsDBNull(i) ? 0m : Convert.ToDecimal(_R.GetValue(i), CultureInfo.InvariantCulture); }
            public DateTime? Date(int i) { return _R.IsDBNull(i) ? (DateTime?)null : Convert.ToDateTime(_R.GetValue(i), CultureInfo.InvariantCulture); }
        }
    }
}
