using System;
using System.Collections.Generic;
using LoadResources;
using CustomReports.Description;
using ManagedReports.Elements;
using RepGestionBase;

namespace CustomReports
{
    public partial class CustomReportFormater
    {
        /// <summary>
        /// Vrai si les rapports sont rendus pour un contexte isolé (ContexteMetier.IsolatedMode : travail sans interface, sur le fil
        /// d'une tâche) ; l'appelant qui montre le document l'enregistre alors lui-même, rien n'est ouvert à l'écran.
        /// </summary>
        public bool IsolatedMode { get; private set; }

        /// <summary>Un document vide, pour un contexte isolé ou non (voir IsolatedMode).</summary>
        public CustomReportFormater(bool IsolatedMode) : this()
        {
            this.IsolatedMode = IsolatedMode;
        }
    }

    public partial class CustomReport
    {
        /// <summary>
        /// Le rapport configuré pour un format d'impression (paramètre GetParamName(FormatName), par ex. « BON_RECEPTION_CLIENT ») ;
        /// InvalidOperationException s'il n'y en a pas.
        /// </summary>
        public CustomReport(ContexteMetier ctx, string FormatName) : this(DescriptionDuFormat(ctx, FormatName))
        {
        }

        static CustomReportDesc DescriptionDuFormat(ContexteMetier ctx, string FormatName)
        {
            string Valeur = ctx.UserParams == null ? null : ctx.UserParams.GetString(GetParamName(FormatName));
            CustomReportDesc Desc = string.IsNullOrWhiteSpace(Valeur) ? null : GetConfigurationFor(ctx, Valeur, true);
            if (Desc == null)
                throw new InvalidOperationException(LoadPack.StringFormat("Aucun rapport n'est configuré pour le format {0} (paramètre {1})",
                    FormatName, GetParamName(FormatName)));
            return Desc;
        }

        /// <summary>
        /// Construit le rapport pour ces numéros (Build) et le rend (RenderInto) à la suite de Formater, ou dans un nouveau document
        /// (isolé comme le contexte) si Formater est null ; rend le document.
        /// </summary>
        public CustomReportFormater BuildAndRender(ContexteMetier ctx, EMElementLibrary Library, Dictionary<string, string> Valeurs, CustomReportFormater Formater, params string[] Nos)
        {
            Build(ctx, Library, Valeurs, Nos);
            CustomReportFormater Document = Formater ?? new CustomReportFormater(ctx.IsolatedMode);
            RenderInto(ctx, Document);
            return Document;
        }
    }
}
