/*
 * Saves and reloads the two store dictionaries as XML by hand. ReadXml clears both, then fills
 * each from its wrapper element, one Magasin element per store. WriteXml always writes MagasinsR
 * and then MagasinsE, so any dictionary round-trips through the task arguments, including an empty
 * one.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace norteRo.StockMini
{
    /// <summary>
    /// Les magasins qui prennent part au réapprovisionnement et leurs priorités (ReapproArgs.PrioritesMagasin), par code magasin :
    /// MagasinsR ceux qui reçoivent (PrioriteR, ActifR), MagasinsE ceux qui émettent (PrioriteE, ActifE). Gardés en XML avec les
    /// arguments de la tâche (éléments MagasinsR et MagasinsE, un élément Magasin par magasin).
    /// </summary>
    [Serializable]
    public class ManagePrioMag : IXmlSerializable
    {
        /// <summary>
        /// Built once and shared by every read and write, so each store goes through the same
        /// Magasin serializer.
        /// </summary>
        static readonly XmlSerializer _SerializerMagasin = new XmlSerializer(typeof(Magasin));

        public Dictionary<string, Magasin> MagasinsR = new Dictionary<string, Magasin>();
        public Dictionary<string, Magasin> MagasinsE = new Dictionary<string, Magasin>();

        XmlSchema IXmlSerializable.GetSchema()
        {
            // IXmlSerializable expects null here; the layout is fixed by ReadXml and WriteXml.
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader Reader)
        {
            MagasinsR.Clear();
            MagasinsE.Clear();
            // This has to be read before ReadStartElement moves the reader. An empty wrapper has
            // no end element, so calling ReadEndElement on it would fail.
            bool Vide = Reader.IsEmptyElement;
            Reader.ReadStartElement();
            if (Vide)
                return;
            while (Reader.MoveToContent() == XmlNodeType.Element)
            {
                // Any other element name gives null, and that element is skipped whole.
                Dictionary<string, Magasin> Cible = Reader.LocalName == "MagasinsR" ? MagasinsR : Reader.LocalName == "MagasinsE" ? MagasinsE : null;
                // An empty list element such as <MagasinsE /> is skipped, which leaves that
                // dictionary empty after the Clear above.
                if (Cible == null || Reader.IsEmptyElement)
                {
                    Reader.Skip();
                    continue;
                }
                Reader.ReadStartElement();
                while (Reader.MoveToContent() == XmlNodeType.Element)
                {
                    // Each call reads one whole Magasin element and leaves the reader after it, so
                    // the loop stops at the list's end tag.
                    Magasin Mag = (Magasin)_SerializerMagasin.Deserialize(Reader);
                    // Stores without a code are dropped. If a code appears twice, the last element
                    // read wins.
                    if (Mag.Code_Magasin != null)
                        Cible[Mag.Code_Magasin] = Mag;
                }
                Reader.ReadEndElement();
            }
            Reader.ReadEndElement();
        }

        void IXmlSerializable.WriteXml(XmlWriter Writer)
        {
            XmlSerializerNamespaces SansEspace = new XmlSerializerNamespaces();
            // The empty prefix/namespace pair stops each Magasin element from carrying xsi and xsd
            // declarations.
            SansEspace.Add("", "");
            foreach (KeyValuePair<string, Dictionary<string, Magasin>> Liste in new[] {
                new KeyValuePair<string, Dictionary<string, Magasin>>("MagasinsR", MagasinsR),
                new KeyValuePair<string, Dictionary<string, Magasin>>("MagasinsE", MagasinsE) })
            {
                Writer.WriteStartElement(Liste.Key);
                foreach (Magasin Mag in Liste.Value.Values)
                    _SerializerMagasin.Serialize(Writer, Mag, SansEspace);
                Writer.WriteEndElement();
            }
        }
    }
}
