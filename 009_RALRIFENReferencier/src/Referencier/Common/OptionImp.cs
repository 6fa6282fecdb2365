using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using LoadResources;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Common
{
    /// <summary>
    /// Le paramétrage d'un fournisseur pour le Référencier (param_referencier.donneexml) : pour chaque genre d'importation, les
    /// colonnes de ses fichiers et ses options. Exemple :
    /// <code>
    /// &lt;OptionImp&gt;
    ///   &lt;Importation Type="Reception"&gt;
    ///     &lt;Champ Nom="Ean" Actif="true" Colonne="1" /&gt; &lt;Champ Nom="Qte" Actif="true" Colonne="2" /&gt;
    ///     &lt;Option Nom="Longueur" Valeur="PointVirgule" /&gt; &lt;Option Nom="TypeDate" Valeur="dd/MM/yyyy" /&gt;
    ///   &lt;/Importation&gt;
    /// &lt;/OptionImp&gt;
    /// </code>
    /// Un genre absent du paramétrage n'a aucune colonne et ses options ont leur valeur par défaut.
    /// </summary>
    [XmlRoot("OptionImp")]
    public class OptionImp : SerializableXml<OptionImp>
    {
        [XmlElement("Importation")]
        public List<InfoImportation> Importations = new List<InfoImportation>();

        /// <summary>Le paramétrage du genre d'importation.</summary>
        public InfoImportation this[TImp Type]
        {
            get
            {
                InfoImportation Info = Importations.Find(i => i.Type == Type);
                if (Info == null)
                {
                    Info = new InfoImportation { Type = Type };
                    Importations.Add(Info);
                }
                return Info;
            }
        }
    }

    /// <summary>Le paramétrage d'un genre d'importation : ses colonnes (Champ) et ses options (Option).</summary>
    public class InfoImportation
    {
        [XmlAttribute("Type")]
        public TImp Type;

        [XmlElement("Champ")]
        public List<InfoChamp> Champs = new List<InfoChamp>();

        [XmlElement("Option")]
        public List<InfoOption> Options = new List<InfoOption>();

        readonly Dictionary<ChampDImportation, InfoChamp> _Absents = new Dictionary<ChampDImportation, InfoChamp>();
        readonly Dictionary<OptionImportion, InfoOption> _Defauts = new Dictionary<OptionImportion, InfoOption>();

        /// <summary>La colonne du champ (inactive si le paramétrage ne la donne pas) ; sa valeur est celle de la ligne lue.</summary>
        public InfoChamp this[ChampDImportation Champ]
        {
            get
            {
                InfoChamp Info = Champs.Find(c => c.Nom == Champ);
                if (Info != null) return Info;
                if (!_Absents.TryGetValue(Champ, out Info)) _Absents.Add(Champ, Info = new InfoChamp { Nom = Champ, Actif = false });
                return Info;
            }
        }

        /// <summary>L'option (sa valeur par défaut si le paramétrage ne la donne pas).</summary>
        public InfoOption this[OptionImportion Option]
        {
            get
            {
                InfoOption Info = Options.Find(o => o.Nom == Option);
                if (Info != null) return Info;
                if (!_Defauts.TryGetValue(Option, out Info)) _Defauts.Add(Option, Info = new InfoOption { Nom = Option });
                return Info;
            }
        }

        /// <summary>Donne à chaque colonne active sa valeur dans la ligne (découpée selon l'option Longueur), "" aux autres.</summary>
        public void Lire(string Ligne)
        {
            TSeparateur Separateur = (TSeparateur)this[OptionImportion.Longueur].Donnee;
            List<string> Valeurs = Separateur == TSeparateur.LongueurFixe ? null : LecteurFile.AvSplit(Ligne, Separateur);
            foreach (InfoChamp Champ in Champs)
            {
                string Valeur = "";
                if (Champ.Actif)
                {
                    if (Valeurs == null)
                    {
                        int Debut = Math.Max(Champ.Debut, 1) - 1;
                        if (Debut < Ligne.Length)
                            Valeur = Champ.Longueur > 0 ? Ligne.Substring(Debut, Math.Min(Champ.Longueur, Ligne.Length - Debut)) : Ligne.Substring(Debut);
                    }
                    else if (Champ.Colonne >= 1 && Champ.Colonne <= Valeurs.Count)
                        Valeur = Valeurs[Champ.Colonne - 1];
                }
                Champ.Champ = Valeur.Trim();
            }
        }
    }

    /// <summary>
    /// Une colonne du fichier : active ou non, sa place (Colonne, à partir de 1, pour un fichier à séparateur ; Debut, à partir de 1, et
    /// Longueur pour un fichier à longueur fixe), et sa valeur dans la ligne en cours (Champ), lue en nombre ou en booléen.
    /// </summary>
    public class InfoChamp
    {
        [XmlAttribute("Nom")]
        public ChampDImportation Nom;
        [XmlAttribute("Actif")]
        public bool Actif;
        [XmlAttribute("Colonne")]
        public int Colonne;
        [XmlAttribute("Debut")]
        public int Debut;
        [XmlAttribute("Longueur")]
        public int Longueur;

        /// <summary>La valeur de la colonne dans la ligne en cours ("" si la colonne n'est pas active).</summary>
        [XmlIgnore]
        public string Champ = "";

        /// <summary>La valeur en entier ; FormatException si ce n'en est pas un.</summary>
        [XmlIgnore]
        public int ChampInt
        {
            get
            {
                decimal Nombre = ChampNumeric;
                if (Nombre != decimal.Truncate(Nombre))
                    throw new FormatException(LoadPack.StringFormat("La valeur « {0} » de la colonne {1} n'est pas un nombre entier", Champ, Nom));
                return (int)Nombre;
            }
        }

        /// <summary>La valeur en nombre (virgule ou point décimal) ; FormatException si ce n'en est pas un.</summary>
        [XmlIgnore]
        public decimal ChampNumeric
        {
            get
            {
                string Texte = (Champ ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
                if (Texte.IndexOf(',') >= 0 && Texte.IndexOf('.') < 0) Texte = Texte.Replace(',', '.');
                decimal Nombre;
                if (!decimal.TryParse(Texte, NumberStyles.Number, CultureInfo.InvariantCulture, out Nombre))
                    throw new FormatException(LoadPack.StringFormat("La valeur « {0} » de la colonne {1} n'est pas un nombre", Champ, Nom));
                return Nombre;
            }
        }

        /// <summary>La valeur en booléen (1, o, oui, y, yes, true, vrai ; 0, n, non, no, false, faux, vide) ; FormatException sinon.</summary>
        [XmlIgnore]
        public bool ChampBool
        {
            get
            {
                switch ((Champ ?? "").Trim().ToLowerInvariant())
                {
                    case "1": case "o": case "oui": case "y": case "yes": case "true": case "vrai":
                        return true;
                    case "": case "0": case "n": case "non": case "no": case "false": case "faux":
                        return false;
                    default:
                        throw new FormatException(LoadPack.StringFormat("La valeur « {0} » de la colonne {1} n'est pas oui ou non", Champ, Nom));
                }
            }
        }
    }

    /// <summary>
    /// Une option d'un genre d'importation : sa valeur en texte (Valeur), lue selon le type de l'option (Donnee) : booléen (TBool),
    /// texte (String), séparateur, genre de bon, règle d'arrondi (« pas;sens;décalage », sens PlusProche, Superieur ou Inferieur) ou
    /// nombre. Sans valeur, l'option a sa valeur par défaut.
    /// </summary>
    public class InfoOption
    {
        [XmlAttribute("Nom")]
        public OptionImportion Nom;
        [XmlAttribute("Valeur")]
        public string Valeur;

        /// <summary>La valeur par défaut de chaque option qui n'est pas un booléen (faux par défaut).</summary>
        static readonly Dictionary<OptionImportion, object> _Defauts = new Dictionary<OptionImportion, object>
        {
            { OptionImportion.Longueur, TSeparateur.PointVirgule },
            { OptionImportion.SeparateurPhoto, TSeparateur.Virgule },
            { OptionImportion.MvtRpBon, TBonMvt.LD },
            { OptionImportion.TypeArrondi, null },
            { OptionImportion.P100Pa, 100 },
            { OptionImportion.TypeDate, "dd/MM/yyyy" },
            { OptionImportion.SepRFS, "-" },
            { OptionImportion.CheminPhotos, "" },
            { OptionImportion.DebutGencod, "" },
            { OptionImportion.FormatCodeEnteteCde, "" },
            { OptionImportion.AnnuleEntCde, "" },
            { OptionImportion.AnnuleLigCde, "" },
            { OptionImportion.TypeEntVte, "e" },
            { OptionImportion.TypeDebVte, "d" },
            { OptionImportion.TypeDetVte, "l" },
            { OptionImportion.TypeRegVte, "r" },
        };

        /// <summary>La valeur booléenne (faux pour une option qui n'est pas un booléen).</summary>
        [XmlIgnore]
        public TBool TBool
        {
            get
            {
                object D = Donnee;
                return D is TBool ? (TBool)D : TBool.False;
            }
        }

        /// <summary>La valeur en texte (la valeur par défaut d'une option de texte sans valeur).</summary>
        [XmlIgnore]
        public string String
        {
            get
            {
                if (Valeur != null) return Valeur;
                object Defaut;
                return _Defauts.TryGetValue(Nom, out Defaut) && Defaut is string ? (string)Defaut : "";
            }
        }

        /// <summary>La valeur dans le type de l'option.</summary>
        [XmlIgnore]
        public object Donnee
        {
            get
            {
                object Defaut;
                if (!_Defauts.TryGetValue(Nom, out Defaut)) return LireBool(Valeur);
                if (Nom == OptionImportion.TypeArrondi) return LireArrondi(Valeur);
                if (Valeur == null) return Defaut;
                if (Defaut is string) return Valeur;
                if (Defaut is int) return int.Parse(Valeur.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                return Enum.Parse(Defaut.GetType(), Valeur.Trim(), true);
            }
        }

        static TBool LireBool(string Texte)
        {
            switch ((Texte ?? "").Trim().ToLowerInvariant())
            {
                case "1": case "true": case "vrai": case "oui": case "o":
                    return TBool.True;
                default:
                    return TBool.False;
            }
        }

        static TypeParametre.Arrondi LireArrondi(string Texte)
        {
            TypeParametre.Arrondi Arrondi = TypeParametre.Arrondi.Empty();
            if (string.IsNullOrWhiteSpace(Texte)) return Arrondi;
            string[] Parties = Texte.Split(';');
            Arrondi.Pas = decimal.Parse(Parties[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
            if (Parties.Length > 1 && Parties[1].Trim() != "")
                Arrondi.Sens = (TypeParametre.Arrondi.TypeArrondi)Enum.Parse(typeof(TypeParametre.Arrondi.TypeArrondi), Parties[1].Trim(), true);
            if (Parties.Length > 2 && Parties[2].Trim() != "")
                Arrondi.Decalage = decimal.Parse(Parties[2].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
            return Arrondi;
        }
    }

    /// <summary>Lecture des lignes des fichiers importés.</summary>
    public static class LecteurFile
    {
        /// <summary>
        /// Les valeurs d'une ligne (ou d'une liste dans un champ) séparées par le séparateur ; une valeur entre guillemets peut contenir
        /// le séparateur (« "" » y vaut un guillemet). Une chaîne vide n'a aucune valeur ; à longueur fixe, la chaîne est une seule valeur.
        /// </summary>
        public static List<string> AvSplit(string Ligne, TSeparateur Separateur)
        {
            List<string> Valeurs = new List<string>();
            if (string.IsNullOrEmpty(Ligne)) return Valeurs;
            if (Separateur == TSeparateur.LongueurFixe)
            {
                Valeurs.Add(Ligne);
                return Valeurs;
            }
            char Sep = Separateur == TSeparateur.Virgule ? ',' : Separateur == TSeparateur.Tabulation ? '\t' : Separateur == TSeparateur.Pipe ? '|' : ';';
            System.Text.StringBuilder Valeur = new System.Text.StringBuilder();
            bool Guillemets = false;
            for (int i = 0; i < Ligne.Length; i++)
            {
                char c = Ligne[i];
                if (Guillemets)
                {
                    if (c == '"')
                    {
                        if (i + 1 < Ligne.Length && Ligne[i + 1] == '"') { Valeur.Append('"'); i++; }
                        else Guillemets = false;
                    }
                    else Valeur.Append(c);
                }
                else if (c == '"' && Valeur.ToString().Trim() == "") { Valeur.Clear(); Guillemets = true; }
                else if (c == Sep) { Valeurs.Add(Valeur.ToString()); Valeur.Clear(); }
                else Valeur.Append(c);
            }
            Valeurs.Add(Valeur.ToString());
            return Valeurs;
        }
    }
}
