using System;
using System.IO;

namespace TemplateObjet
{
    public partial class ProgressStats
    {
        /// <summary>Levé par Invalidate : l'affichage de l'avancement (barre, étape) doit être redessiné.</summary>
        public event EventHandler EvInvalidate;

        /// <summary>Signale que les étapes ou l'avancement ont changé (les écrans qui les montrent se redessinent).</summary>
        public void Invalidate()
        {
            EventHandler Handler = EvInvalidate;
            if (Handler != null) Handler(this, EventArgs.Empty);
        }
    }

    public partial class SerializableXml<T>
    {
        /// <summary>L'objet relu du XML du flux (une ressource incorporée…) ; null si le flux manque, est vide ou illisible.</summary>
        public static T LoadFromXML(Stream Flux)
        {
            if (Flux == null) return null;
            using (StreamReader Lecteur = new StreamReader(Flux))
                return LoadFromXML(Lecteur.ReadToEnd());
        }
    }
}
