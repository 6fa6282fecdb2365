using System;
using System.Xml;
using System.Xml.Serialization;

namespace TemplateObjet.ParamsControl
{
    /// <summary>Les types de valeurs composées des paramètres (gardées en XML dans la valeur du paramètre).</summary>
    public static class TypeParametre
    {
        /// <summary>
        /// Règle d'arrondi des prix : au multiple de Pas le plus proche (ou supérieur, ou inférieur), moins Decalage
        /// (0,01 donne des prix en ,99), puis au nombre de décimales demandé. Sans pas, seulement aux décimales.
        /// </summary>
        public class Arrondi : SerializableXml<Arrondi>
        {
            public enum TypeArrondi { PlusProche, Superieur, Inferieur }

            /// <summary>Le pas de l'arrondi (0,05 ; 0,10 ; 1…) ; 0 : pas d'arrondi au pas.</summary>
            public decimal Pas;
            public TypeArrondi Sens = TypeArrondi.PlusProche;
            /// <summary>Retiré du prix arrondi au pas (0,01 pour des prix en ,99 ; 0 sinon).</summary>
            public decimal Decalage;

            /// <summary>La règle qui n'arrondit qu'aux décimales.</summary>
            public static Arrondi Empty()
            {
                return new Arrondi();
            }

            /// <summary>Le prix arrondi selon la règle, puis à TailleDecimal décimales.</summary>
            public decimal Round(decimal Valeur, int TailleDecimal)
            {
                decimal Resultat = Valeur;
                if (Pas > 0)
                {
                    decimal Nombre = Valeur / Pas;
                    switch (Sens)
                    {
                        case TypeArrondi.Superieur: Nombre = Math.Ceiling(Nombre); break;
                        case TypeArrondi.Inferieur: Nombre = Math.Floor(Nombre); break;
                        default: Nombre = Math.Round(Nombre, MidpointRounding.AwayFromZero); break;
                    }
                    Resultat = Nombre * Pas;
                    if (Decalage != 0 && Resultat - Decalage > 0) Resultat -= Decalage;
                }
                return Math.Round(Resultat, Math.Max(0, TailleDecimal), MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>Options d'impression des bons (chèques cadeaux, arrhes, acomptes, avoirs).</summary>
        public class OptionsBon
        {
            /// <summary>Support sur lequel le bon est imprimé.</summary>
            public enum TSupport { Ticket }
        }

        /// <summary>
        /// Paramètres de la génération des gencods par script (lus par les réplicateurs) : les éléments que
        /// l'utilisateur saisit, gardés tels quels dans l'élément ScriptGencods.
        /// </summary>
        public class ScriptGencodParams : SerializableXml<ScriptGencodParams>
        {
            [XmlAnyElement("ScriptGencods")]
            public XmlElement ScriptGencods;
        }
    }
}
