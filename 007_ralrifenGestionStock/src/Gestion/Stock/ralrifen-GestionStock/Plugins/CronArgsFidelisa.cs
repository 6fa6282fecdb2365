/*
 * XML-serializable argument set: optional DateRef, Full flag, NbJ defaulting to 15, and an
 * initially empty Magasins list.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;

namespace torbeZo
{
    public class CronArgsFidelisa : SerializableXml<CronArgsFidelisa>
    {
        public DateTime? DateRef;
        public bool Full;
        public int NbJ = 15;
        public List<string> Magasins = new List<string>();
    }
}
