/*
 * Builds a one-row HTML table showing a sale code. The header label changes depending on whether
 * the sale is currently displayed or on hold. The value is formatted with the current user's
 * parameters.
 */
using System.Collections.Generic;

using LoadResources;
using RepCommon;
using TemplateObjet;

namespace Ventes.HtmlFormat
{
    internal class HTMLCodeDebit
    {
        private enum eCodeDebit
        {
            [System.ComponentModel.Description("Débit actuellement affiché")]
            CodeDebit,
            [System.ComponentModel.Description("Débit en attente")]
            EnAttente
        }

        /// <summary>
        /// Affichage d'un code vente
        /// </summary>
        public List<string> Generation(long CodeDebit, bool EnAttente)
        {
            MiniHtmlWriter Writer = new MiniHtmlWriter();

            Writer.Table();
            Writer.Tr();
            Writer.Th(@"th_" + eCodeDebit.CodeDebit.ToString());
            // Both cases keep the CodeDebit header id and change only the label text.
            if (EnAttente)
                Writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eCodeDebit.EnAttente));
            else
                Writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eCodeDebit.CodeDebit));
            Writer.ThFin();

            Writer.Td(eCodeDebit.CodeDebit.ToString());
            // The code is passed in an object array to RepCommon.ProcedureFormatage.PCode, with
            // null as its second argument.
            Writer.AddBody(RepCommon.ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, new object[] { CodeDebit }));
            Writer.TdFin();
            Writer.TrFin();

            Writer.TableFin();

            return Writer.GenerationBody();
        }
    }
}
