using System;
using System.ComponentModel;
using DesignProgress;
using LienSGBDM;
using RepGestionSQL;
using RepMetier;

namespace TemplateRecord
{
    /// <summary>
    /// La fiche d'un objet métier (CMetier) : en création, CreationMetier le fabrique ; en modification, ModificationMetier le
    /// charge hors de l'interface (sur le traitement de lecture) ; DataLoaded le montre ; à la validation, CheckData puis
    /// WritingData l'enregistre (CMetier.Sauvegarde) et la référence de la fiche devient la sienne (CMetier.RetourRef).
    /// </summary>
    public class RecordMetier : RecordTemplate
    {
        /// <summary>L'objet métier de la fiche.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CMetier Metier { get; private set; }

        /// <summary>Fabrique l'objet d'une création (null : la fiche le donnera plus tard à DataLoaded).</summary>
        protected virtual CMetier CreationMetier() { return null; }

        /// <summary>Charge l'objet de la référence de la fiche (_Reference), hors de l'interface, sur le traitement LoadingTraitment.</summary>
        protected virtual CMetier ModificationMetier(SQLDirectReader LoadingTraitment) { return null; }

        /// <summary>L'objet est chargé : la fiche le montre (la base le garde comme Metier).</summary>
        protected virtual void DataLoaded(object LoadedData)
        {
            Metier = LoadedData as CMetier;
        }

        /// <summary>Enregistre l'objet (Data), hors de l'interface.</summary>
        protected virtual void WritingData(Traitment WritingTraitment, object Data)
        {
            CMetier metier = Data as CMetier;
            if (metier != null) metier.Sauvegarde(new ContexteFrontEnd(WritingTraitment));
        }

        protected override void ChargerCreation()
        {
            CMetier m = CreationMetier();
            if (m != null) DataLoaded(m);
            Montrer();
        }

        protected override void ChargerModification(string Reference, bool Clone)
        {
            CMetier charge = null;
            SGBDM.Action(Fenetre ?? FindForm(),
                c =>
                {
                    SQLDirectReader lecture = new SQLDirectReader(SGBDM.ListeConnexions);
                    c.ProgressTraitment.Register(lecture);
                    try { charge = ModificationMetier(lecture); }
                    finally { c.ProgressTraitment.Unregister(lecture); }
                    if (Clone && charge != null) charge.CloneNew();
                },
                t =>
                {
                    if (charge != null) DataLoaded(charge);
                    Montrer();
                });
        }

        protected override string Enregistrer(Traitment Traitment)
        {
            WritingData(Traitment, Metier);
            if (Metier == null) return GetActiveReference();
            string reference = Metier.RetourRef();
            return string.IsNullOrEmpty(reference) ? GetActiveReference() : reference;
        }
    }
}
