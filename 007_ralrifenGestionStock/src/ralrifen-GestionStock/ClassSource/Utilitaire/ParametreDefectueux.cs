/*
 * Empty XML-serializable type with no fields of its own.
 */
using System;
using logger;
namespace norteRo.Utilitaire
{
    [Serializable]
    public class ParametreDefectueux : TemplateObjet.SerializableXml<ParametreDefectueux>
    {
    }
}
