/*
 * Plain holder of two public string fields that name an etiquette file and a CN23 file.
 */
using TemplateObjet;
using System.Xml.Serialization;
using System.Xml.Schema;
using sydaZo.GestionCdes;

namespace sydaZo.TransportIntegration
{
    public class FichierEtiquette
    {
        public string NomEtiquette;
        public string NomCN23;
    }
}
