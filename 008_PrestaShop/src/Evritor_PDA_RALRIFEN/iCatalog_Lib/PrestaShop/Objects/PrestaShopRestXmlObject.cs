/*
 * Converts PrestaShop XML into typed objects and back. Property metadata comes from
 * PrestaShopMegaCache for each concrete type and server version. ImportFromXml copies matching
 * child elements into the backing value objects, takes the id and keeps unrecognised elements as
 * raw XML, which ExportToXml writes back so that a read-modify-write round trip keeps fields this
 * class does not model. OnLoading parses a single record, OnForEach parses a listing record by
 * record into this same instance, and OnStoring wraps the export in a prestashop root element.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading;
using LoadResources;
using logger;
using ralrifen_Systeme;
using RepGestionBase;
using torbeZo;
using NetworkLayer.Utilitaires;
using TemplateObjet;
using ralrifen_Ventes;

namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// Base class for TOP level object of prestashop (converted from XML)
    /// </summary>
    public abstract class PrestaShopXmlRestObject : PrestaShopRestObject
    {
		public PrestaShopXmlRestObject(PrestaShopWebService webService) : base(webService)
        {
        }

        /// <summary>
        /// Nom du tag XML associé à cette objet (exemple pour catégory «category» et taxe «tax»)
        /// </summary>
        public abstract string PrestaShopNodeName
        {
            get;
        }

        /// <summary>
        /// Callback appelée juste avant d'exporter l'objet.
        /// </summary>
        protected virtual void OnBeforeExporting()
        {
        }

        /// <summary>
        /// Gère l'export XML de l'objet (propriétés non en lecture seule et propriétés non reconnues).
        /// <para>Retourn true si l'objet a été modifié</para>
        /// </summary>
        public bool ExportToXml(XmlWriter xmlWriter)
        {
            // The hook runs before anything is written, so values a subclass adjusts there are
            // included in the export.
            OnBeforeExporting();
            var modified = false;

            var properties = PrestaShopMegaCache.GetProperties(this.GetType(), this.WebService.Version).Properties;

            xmlWriter.WriteStartElement(this.PrestaShopNodeName);

            // Only existing objects send an id element; a new object omits it.
            if (this.ID != null && this.ID != "")
                xmlWriter.WriteElementString("id", this.ID);

            // adding properties
            foreach (var prop in properties.Values)
            {
                var backObj = prop.PropInfos.GetValue(this, null) as PrestaShop.Types.PrestaShopBaseType;
                // Read-only properties are skipped entirely: they are neither written nor counted
                // in the modified flag.
                if (prop.Attributes.ReadOnly) continue;

                xmlWriter.WriteStartElement(prop.Attributes.Name);
                backObj.WriteTo(this.WebService, prop.Attributes, xmlWriter);
                xmlWriter.WriteEndElement();
                
                // The result is true when at least one written property reports a change; raw
                // untouched elements never count.
                modified |= backObj.HasBeenModified;
            }

            // adding other elements
            if (this._UntouchedProperties != null)
            {
                foreach (var elt in _UntouchedProperties)
                {
                    xmlWriter.WriteStartElement(elt.Name);
                    // Raw elements are written back verbatim, without escaping, because they hold
                    // the inner XML captured at import.
                    xmlWriter.WriteRaw(elt.Value);
                    xmlWriter.WriteEndElement();
                }
            }

            xmlWriter.WriteEndElement();

            return modified;
        }

        /// <summary>
        /// Implémentation interne de OnStoring...
        /// </summary>
        /// <param name="outStream"></param>
        protected override bool OnStoring(Stream outStream)
        {
            var result = false;
            var xmlSettings = this.WebService.GetDefaultXmlWriterSettings();

            using (XmlWriter strWriter = XmlWriter.Create(outStream, xmlSettings))
            {
                strWriter.WriteStartDocument();
                strWriter.WriteStartElement("prestashop");
                
                // This flag is what lets Update skip the PUT when nothing changed.
                result |= ExportToXml(strWriter);

                strWriter.WriteEndElement();
                strWriter.WriteEndDocument();
            }

            return result;
        }

        /// <summary>
        /// Consomme un objet XML pour mettre à jour l'objet !
        /// </summary>
        /// <param name="loadingNode"></param>
        public virtual void ImportFromXml(XmlNode loadingNode)
        {
            var props = PrestaShopMegaCache.GetProperties(this.GetType(), this.WebService.Version);
            var properties = props.Properties;
            // Raw elements from a previous import are dropped so that, while iterating, one
            // record's unknown fields are not carried into the next.
            _UntouchedProperties = null;
            
            foreach (XmlNode node in loadingNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;

                // Names are lowered before lookup, so "Name" and "name" are treated alike; raw
                // elements keep their original spelling.
                var name = node.LocalName.ToLower();

                if (name == "id")
                {
                    this.__SetPrestaShopID(node.InnerText);
                    continue;
                }

                PrestaShopProperty prop;
                if (properties.TryGetValue(name, out prop))
                {
                    var backObj = prop.PropInfos.GetValue(this, null) as sydaZo.PrestaShop.Types.PrestaShopBaseType;
                    if (backObj != null) backObj.LoadFrom(this.WebService, prop.Attributes, node);
                }
                else if (!props.PropertiesToClean.Contains(name))
                {
                    if (_UntouchedProperties == null)
                        _UntouchedProperties = new List<NotCompatibleProperty>();

                    _UntouchedProperties.Add(new NotCompatibleProperty(node.LocalName, node.InnerXml));
                }
            }
        }

        #region PrestaShop REST CALLS Events

        protected override void OnLoading(Stream dataStream)
        {
            var xmlSettings = new XmlReaderSettings();
            xmlSettings.IgnoreComments = true;
            xmlSettings.IgnoreWhitespace = true;

            using (XmlReader strReader = XmlReader.Create(dataStream, xmlSettings))
            {
                WebService.ReadHeader(strReader, dataStream);

                var xmlDoc = new XmlDocument();
                // ReadNode consumes the element the reader stands on after the header, so a single
                // record is imported from that position.
                ImportFromXml(xmlDoc.ReadNode(strReader));
            }
        }

        protected override int OnForEach(Stream inStream, ThreadStart callback)
        {
            var xmlSettings = new XmlReaderSettings();
            xmlSettings.IgnoreWhitespace = true;
            xmlSettings.IgnoreComments = true;

            int resultCnt = 0;
            // The ID is cleared once before parsing, and each record that carries an id element
            // then sets it.
            this.__SetPrestaShopID(null);

            using (XmlReader strReader = XmlReader.Create(inStream, xmlSettings))
            {
                WebService.ReadHeader(strReader, inStream);
                
                // <categories node="categories">
                if (strReader.LocalName.ToLower() == this.OutsideType.ToLower())
                    WebService.SkipToNextXmlElement(strReader, null);

                var xmlDoc = new XmlDocument();
                // ReadNode moves past each record, so the loop ends when the reader leaves the run
                // of record elements; the count returned drives the paging in ForEach.
                while (strReader.NodeType == XmlNodeType.Element)
                {
                    ImportFromXml(xmlDoc.ReadNode(strReader));
                    callback();
                    ++resultCnt;
                }
            }

            return resultCnt;
        }
        #endregion

        #region UNTOUCHED PROPERTIES

        /// <summary>
        /// Holds an unrecognised element's original name and its inner XML exactly as captured at
        /// import.
        /// </summary>
        private class NotCompatibleProperty
        {
            public string Name;
            public string Value;
            public NotCompatibleProperty(string name, string value)
            {
                Name = name;
                Value = value;
            }
        }

        private List<NotCompatibleProperty> _UntouchedProperties;

        #endregion
    }
}
