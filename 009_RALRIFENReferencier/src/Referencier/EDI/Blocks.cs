/*
 * Builds an EDIFACT interchange as a tree of objects and writes it out as text. UNB holds UNG
 * groups, each UNG holds UNH messages, and each UNH holds a list of WriteEDI segments. Each
 * level's ToEDI writes its own header through the base WriteEDI.ToEDI, then its children, then a
 * closing segment built by Fin from a count and a reference. Every segment is built with a UNA,
 * and the separators, escape character and terminator of that UNA shape all the text it writes, so
 * the UNA must be set up before ToEDI is called. Each segment class only maps its fields to an
 * element array, where a string[] becomes a composite joined by the component separator.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace mellaNia.EDI.Block
{
    /// <summary>
    /// Les caractères de service d'un échange EDIFACT (segment UNA:+.? ') : séparateurs de composants et d'éléments, marque décimale,
    /// caractère d'échappement, terminateur de segment. Chaque segment s'écrit sur sa ligne.
    /// </summary>
    public class UNA
    {
        public char SeparateurDeComposants = ':';
        public char SeparateurDElements = '+';
        public char MarqueDecimale = '.';
        public char Echappement = '?';
        /// <summary>
        /// The terminator carries CR LF after the apostrophe, so each segment ends its own line.
        /// </summary>
        public string TerminateurDeSegment = "'\r\n";

        /// <summary>Le nombre écrit avec la marque décimale de l'échange (4 décimales au plus, sans zéros inutiles).</summary>
        public string StringDecimal(decimal Valeur)
        {
            // Rounds half away from zero to 4 places, and the "0.####" pattern drops trailing
            // zeros. For example, 12.34565 gives "12.3457", 5.5000 gives "5.5" and 3.0 gives "3".
            // Invariant culture always yields '.', which is then swapped for the interchange's
            // mark, so with ',' the result is "5,5".
            string Texte = decimal.Round(Valeur, 4, System.MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);
            return MarqueDecimale == '.' ? Texte : Texte.Replace('.', MarqueDecimale);
        }

        /// <summary>La valeur avec ses caractères de service précédés du caractère d'échappement.</summary>
        public string Echapper(string Valeur)
        {
            // Null and empty values both give "", so WriteEDI can treat them as empty parts and
            // drop them at the end of a segment.
            if (string.IsNullOrEmpty(Valeur)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in Valeur)
            {
                // Only the first character of the terminator is tested. With the default "'\r\n",
                // an apostrophe in a value is escaped, but CR and LF are not. With the defaults,
                // "A+B?" becomes "A?+B??".
                if (c == SeparateurDeComposants || c == SeparateurDElements || c == Echappement || c == TerminateurDeSegment[0]) sb.Append(Echappement);
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Le segment UNA.</summary>
        public string ToEDI()
        {
            // Writes the six service characters at fixed positions, with a space for the reserved
            // position. The defaults give "UNA:+.? '" followed by CR LF.
            return "UNA" + SeparateurDeComposants + SeparateurDElements + MarqueDecimale + Echappement + " " + TerminateurDeSegment;
        }
    }

    /// <summary>L'échange : UNA, UNB, ses groupes (UNG … UNE), UNZ avec le nombre de groupes.</summary>
    public class UNB : WriteEDI
    {
        public UNB(UNA UNA) : base(UNA) { }

        /// <summary>
        /// Re-exposes the protected base UNA publicly, so code that fills the interchange can
        /// create its groups and segments with the same service characters.
        /// </summary>
        public new UNA UNA { get { return base.UNA; } }
        public readonly List<UNG> UNGs = new List<UNG>();
        /// <summary>Compteur libre de l'exportateur (les numéros de lignes LIN).</summary>
        public int Cpt;

        /// <summary>
        /// Default syntax identifier and qualifiers. The empty fields are left for the caller to
        /// fill in before writing.
        /// </summary>
        public string IdentificationDeLaSyntaxe = "UNOC";
        public string NumeroDeVersionDeLaSyntaxe = "3";
        public string IdentificationDeLEmetteur = "";
        public string QualifiantEmetteur = "14";
        public string IdentificationDuDestinataire = "";
        public string QualifiantDestinataire = "14";
        public string DateDePreparation = "";
        public string HeureDePreparation = "";
        public string ReferenceDeControle = "";

        public override string Etiquette { get { return "UNB"; } }

        protected override object[] Elements()
        {
            // A composite whose components are all empty collapses to an empty element. It is kept
            // as "++" when a later element has a value. With empty date and time, the output is
            // "UNB+UNOC:3+E:14+D:14++REF'".
            return new object[]
            {
                new[] { IdentificationDeLaSyntaxe, NumeroDeVersionDeLaSyntaxe },
                new[] { IdentificationDeLEmetteur, QualifiantEmetteur },
                new[] { IdentificationDuDestinataire, QualifiantDestinataire },
                new[] { DateDePreparation, HeureDePreparation },
                ReferenceDeControle,
            };
        }

        public override string ToEDI()
        {
            // The UNA segment is written first, so the string returned is the complete
            // interchange.
            StringBuilder sb = new StringBuilder(UNA.ToEDI());
            sb.Append(base.ToEDI());
            foreach (UNG Groupe in UNGs) sb.Append(Groupe.ToEDI());
            // UNZ counts groups, not messages, and repeats ReferenceDeControle. With no groups, it
            // writes "UNZ+0+REF'".
            sb.Append(new Fin(UNA, "UNZ", UNGs.Count, ReferenceDeControle).ToEDI());
            return sb.ToString();
        }
    }

    /// <summary>Le segment de fin d'un ensemble (UNZ, UNE, UNT) : son nombre d'éléments et sa référence.</summary>
    class Fin : WriteEDI
    {
        /// <summary>
        /// The values are fixed at construction. Fin is created on the spot by each ToEDI, so its
        /// count always matches the lists at write time.
        /// </summary>
        readonly string _Etiquette;
        readonly int _Nombre;
        readonly string _Reference;

        public Fin(UNA UNA, string Etiquette, int Nombre, string Reference) : base(UNA)
        {
            _Etiquette = Etiquette;
            _Nombre = Nombre;
            _Reference = Reference;
        }

        public override string Etiquette { get { return _Etiquette; } }

        protected override object[] Elements()
        {
            // The count is written in invariant culture, and the reference is escaped by the base
            // ToEDI. For example, Fin(UNA, "UNT", 6, "M1") writes "UNT+6+M1'".
            return new object[] { _Nombre.ToString(CultureInfo.InvariantCulture), _Reference };
        }
    }

    /// <summary>Les arguments de UNB (ExportateurEDI.EvUNB) : l'échange, pour y ajouter ses groupes.</summary>
    public class UNBEventArgs : System.EventArgs
    {
        public readonly UNB UNB;

        public UNBEventArgs(UNB UNB)
        {
            this.UNB = UNB;
        }
    }

    /// <summary>Un groupe fonctionnel : UNG, ses messages, UNE avec le nombre de messages.</summary>
    public class UNG : WriteEDI
    {
        /// <summary>
        /// These nested classes only group the components of one composite each. Elements reads
        /// their fields in the order listed there.
        /// </summary>
        public class CS004 { public string DateDePreparation = "", HeureDePreparation = ""; }
        public class CS006 { public string IdentificationDeLEmetteur = "", QualifiantDuCodeDIdentificationEmetteur = ""; }
        public class CS007 { public string IdentificationDuDestinataireDeLApplication = "", QualifiantDuCodeDIdentificationApplication = ""; }
        public class CS008 { public string NumeroDeLaVersionDuMessage = "", NumeroDEdition = "", CodeAttribueParLAssociation = ""; }

        public UNG(UNA UNA) : base(UNA) { }

        public string IdentificationDeGroupeFonctionnel = "";
        public readonly CS006 S006 = new CS006();
        public readonly CS007 S007 = new CS007();
        public readonly CS004 S004 = new CS004();
        public string NumDeReferenceDuGroupeFonctionnel = "";
        public string AgenceDeControle = "";
        public readonly CS008 S008 = new CS008();
        public readonly List<UNH> UNHs = new List<UNH>();

        public override string Etiquette { get { return "UNG"; } }

        protected override object[] Elements()
        {
            // The elements are written in this order, whatever the order in which the fields are
            // declared. S004 comes after S007 here even though it is declared after it as well.
            // The empty trailing components of S008 are dropped.
            return new object[]
            {
                IdentificationDeGroupeFonctionnel,
                new[] { S006.IdentificationDeLEmetteur, S006.QualifiantDuCodeDIdentificationEmetteur },
                new[] { S007.IdentificationDuDestinataireDeLApplication, S007.QualifiantDuCodeDIdentificationApplication },
                new[] { S004.DateDePreparation, S004.HeureDePreparation },
                NumDeReferenceDuGroupeFonctionnel,
                AgenceDeControle,
                new[] { S008.NumeroDeLaVersionDuMessage, S008.NumeroDEdition, S008.CodeAttribueParLAssociation },
            };
        }

        public override string ToEDI()
        {
            StringBuilder sb = new StringBuilder(base.ToEDI());
            foreach (UNH Message in UNHs) sb.Append(Message.ToEDI());
            // UNE counts the UNH messages of this group only.
            sb.Append(new Fin(UNA, "UNE", UNHs.Count, NumDeReferenceDuGroupeFonctionnel).ToEDI());
            return sb.ToString();
        }
    }

    /// <summary>Un message : UNH, ses segments (WriteEDIs), UNT avec le nombre de segments du message (UNH et UNT compris).</summary>
    public class UNH : WriteEDI
    {
        public class CS009
        {
            public string IdentificationTypeDeMessage = "", NumeroDeLaVersionDuMessage = "", NumeroDEdition = "", AgenceDeControle = "", CodeAttribueParLAssociation = "";
        }

        public UNH(UNA UNA) : base(UNA) { }

        public string NumeroDeReferenceDuMessage = "";
        public readonly CS009 S009 = new CS009();
        public readonly List<WriteEDI> WriteEDIs = new List<WriteEDI>();

        public override string Etiquette { get { return "UNH"; } }

        protected override object[] Elements()
        {
            return new object[]
            {
                NumeroDeReferenceDuMessage,
                new[] { S009.IdentificationTypeDeMessage, S009.NumeroDeLaVersionDuMessage, S009.NumeroDEdition, S009.AgenceDeControle, S009.CodeAttribueParLAssociation },
            };
        }

        public override string ToEDI()
        {
            StringBuilder sb = new StringBuilder(base.ToEDI());
            // Starts at 1 for the UNH segment itself. Each child then adds its NombreDeSegments,
            // so a child that writes several segments is counted in full.
            int Nombre = 1;
            foreach (WriteEDI Segment in WriteEDIs)
            {
                sb.Append(Segment.ToEDI());
                Nombre += Segment.NombreDeSegments;
            }
            // Adds 1 for UNT itself. UNH, BGM, DTM and two LIN segments give 1+1+1+2 = 5, and so
            // "UNT+6+ref'".
            sb.Append(new Fin(UNA, "UNT", Nombre + 1, NumeroDeReferenceDuMessage).ToEDI());
            return sb.ToString();
        }
    }

    /// <summary>Début de message : BGM+nom:liste:organisme+numéro+fonction'.</summary>
    public class BGM : WriteEDI
    {
        public class CC002 { public string NomDuDocumentOuMessageEnCode = "", QualifiantDeLaListeDeCodes = "", OrganismeResponsableDeLaListeDeCodes = ""; }

        public BGM(UNA UNA) : base(UNA) { }

        public readonly CC002 C002 = new CC002();
        public string NumeroDuDocumentOuMessage = "";
        public string FonctionDuMessage = "";

        public override string Etiquette { get { return "BGM"; } }

        protected override object[] Elements()
        {
            // If FonctionDuMessage is empty, the segment ends after the document number. If the
            // number is empty too but the function is set, an empty element stays between the two
            // plus signs.
            return new object[] { new[] { C002.NomDuDocumentOuMessageEnCode, C002.QualifiantDeLaListeDeCodes, C002.OrganismeResponsableDeLaListeDeCodes }, NumeroDuDocumentOuMessage, FonctionDuMessage };
        }
    }

    /// <summary>Date : DTM+qualifiant:date:format'.</summary>
    public class DTM : WriteEDI
    {
        public class CC507 { public string QualifiantDeLaDateOuHeureOuPeriode = "", DateOuHeureOuPeriode = "", QualifiantDuFormatDeLaDateOuHeureOuPeriode = ""; }

        public DTM(UNA UNA) : base(UNA) { }

        public readonly CC507 C507 = new CC507();

        public override string Etiquette { get { return "DTM"; } }

        protected override object[] Elements()
        {
            // A single composite. If the format qualifier is empty, the trailing colon is not
            // written.
            return new object[] { new[] { C507.QualifiantDeLaDateOuHeureOuPeriode, C507.DateOuHeureOuPeriode, C507.QualifiantDuFormatDeLaDateOuHeureOuPeriode } };
        }
    }

    /// <summary>Intervenant : NAD+qualifiant+identification:liste:organisme'.</summary>
    public class NAD : WriteEDI
    {
        public class CC082 { public string IdentificationDeLintervenant = "", QualifiantDeLaListeDeCodes = "", OrganismeResponsableDeLaListeDeCodes = ""; }

        public NAD(UNA UNA) : base(UNA) { }

        public string QualifiantDeLIntervenant = "";
        public readonly CC082 C082 = new CC082();

        public override string Etiquette { get { return "NAD"; } }

        protected override object[] Elements()
        {
            // When all C082 components are empty, the composite is dropped, leaving
            // "NAD+qualifier'".
            return new object[] { QualifiantDeLIntervenant, new[] { C082.IdentificationDeLintervenant, C082.QualifiantDeLaListeDeCodes, C082.OrganismeResponsableDeLaListeDeCodes } };
        }
    }

    /// <summary>Correspondant : CTA+fonction+identification'.</summary>
    public class CTA : WriteEDI
    {
        public class CC056 { public string IdentificationDuDerviceOuDuDollaborateur = "", NomDuServiceOuDuCollaborateur = ""; }

        public CTA(UNA UNA) : base(UNA) { }

        public string FonctionDuCorrespondant = "";
        public readonly CC056 C056 = new CC056();

        public override string Etiquette { get { return "CTA"; } }

        protected override object[] Elements()
        {
            // The component field names are used as they stand; they follow their order inside the
            // composite.
            return new object[] { FonctionDuCorrespondant, new[] { C056.IdentificationDuDerviceOuDuDollaborateur, C056.NomDuServiceOuDuCollaborateur } };
        }
    }

    /// <summary>Monnaie : CUX+utilisation:monnaie:qualifiant'.</summary>
    public class CUX : WriteEDI
    {
        public class CC504 { public string QualifiantDeLUtilisationDeLaMonnaie = "", Monnaie = "", QualifiantDeLaMonnaie = ""; }

        public CUX(UNA UNA) : base(UNA) { }

        public readonly CC504 C504_0 = new CC504();

        public override string Etiquette { get { return "CUX"; } }

        protected override object[] Elements()
        {
            // Only one currency composite is written, the one held in C504_0.
            return new object[] { new[] { C504_0.QualifiantDeLUtilisationDeLaMonnaie, C504_0.Monnaie, C504_0.QualifiantDeLaMonnaie } };
        }
    }

    /// <summary>Lieu : LOC+qualifiant+identification:liste:organisme'.</summary>
    public class LOC : WriteEDI
    {
        public class CC517 { public string IdentificationDuLieuOuEmplacement = "", QualifiantDeLaListeDeCodes = "", OrganismeResponsableDeLaListeDeCodes = ""; }

        public LOC(UNA UNA) : base(UNA) { }

        public string QualifiantDuLieuOuEmplacement = "";
        public readonly CC517 C517 = new CC517();

        public override string Etiquette { get { return "LOC"; } }

        protected override object[] Elements()
        {
            // The qualifier is a plain element, followed by the place composite, just as in NAD.
            return new object[] { QualifiantDuLieuOuEmplacement, new[] { C517.IdentificationDuLieuOuEmplacement, C517.QualifiantDeLaListeDeCodes, C517.OrganismeResponsableDeLaListeDeCodes } };
        }
    }

    /// <summary>Ligne : LIN+numéro++code:type'.</summary>
    public class LIN : WriteEDI
    {
        public class CC212 { public string CodeDeLObjet = "", TypeDeCodeDeLObjet = ""; }

        public LIN(UNA UNA) : base(UNA) { }

        public string NumeroDeLigne = "";
        public string CodeDAction = "";
        public readonly CC212 C212 = new CC212();

        public override string Etiquette { get { return "LIN"; } }

        protected override object[] Elements()
        {
            // With CodeDAction left empty, the output is "LIN+1++code:type'". The empty middle
            // element is kept because a composite follows it. UNB.Cpt can supply NumeroDeLigne.
            return new object[] { NumeroDeLigne, CodeDAction, new[] { C212.CodeDeLObjet, C212.TypeDeCodeDeLObjet } };
        }
    }

    /// <summary>Référence : RFF+qualifiant:numéro'.</summary>
    public class RFF : WriteEDI
    {
        public class CC506 { public string QualifiantDeLaReference = "", NumeroDeLaReference = ""; }

        public RFF(UNA UNA) : base(UNA) { }

        public readonly CC506 C506 = new CC506();

        public override string Etiquette { get { return "RFF"; } }

        protected override object[] Elements()
        {
            // Both components are text. A reference with '+', ':', '?' or an apostrophe is escaped
            // by the base ToEDI.
            return new object[] { new[] { C506.QualifiantDeLaReference, C506.NumeroDeLaReference } };
        }
    }

    /// <summary>Montant : MOA+qualifiant:montant'.</summary>
    public class MOA : WriteEDI
    {
        public class CC516 { public string QualifiantDuTypeDeMontantMonetaire = "", MontantMonetaire = ""; }

        public MOA(UNA UNA) : base(UNA) { }

        public readonly CC516 C516 = new CC516();

        public override string Etiquette { get { return "MOA"; } }

        protected override object[] Elements()
        {
            // The amount is passed as text, so the caller chooses its format. UNA.StringDecimal
            // gives a number written with the interchange's decimal mark.
            return new object[] { new[] { C516.QualifiantDuTypeDeMontantMonetaire, C516.MontantMonetaire } };
        }
    }

    /// <summary>Prix : PRI+qualifiant:prix:type'.</summary>
    public class PRI : WriteEDI
    {
        public class CC509 { public string QualifiantDuPrix = "", Prix = "", QualifiantDuTypeDePrix = ""; }

        public PRI(UNA UNA) : base(UNA) { }

        public readonly CC509 C509 = new CC509();

        public override string Etiquette { get { return "PRI"; } }

        protected override object[] Elements()
        {
            // As with MOA, the price is text. An empty type qualifier drops the trailing colon.
            return new object[] { new[] { C509.QualifiantDuPrix, C509.Prix, C509.QualifiantDuTypeDePrix } };
        }
    }

    /// <summary>Quantité : QTY+qualifiant:quantité:unité'.</summary>
    public class QTY : WriteEDI
    {
        public class CC186 { public string QualifiantDeQuantite = "", Quantite = "", QualifiantDeLUniteDeMesure = ""; }

        public QTY(UNA UNA) : base(UNA) { }

        public readonly CC186 C186 = new CC186();

        public override string Etiquette { get { return "QTY"; } }

        protected override object[] Elements()
        {
            // The quantity is text too. If the unit qualifier is empty, the output is
            // "QTY+qualifier:quantity'".
            return new object[] { new[] { C186.QualifiantDeQuantite, C186.Quantite, C186.QualifiantDeLUniteDeMesure } };
        }
    }
}
