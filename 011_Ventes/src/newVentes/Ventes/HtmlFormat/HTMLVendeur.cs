/*
 * Renders a one-row table that labels and shows the Vendeur passed in. The value is formatted by
 * ProcedureFormatage.PVendeur from the current user's parameters and Vendeur.GetAffichage(), and
 * only the body lines are returned.
 */
using System.Collections.Generic;
using RepCommon;
using Parametre;
using System.ComponentModel;

namespace Ventes.HtmlFormat
{
	class HTMLVendeur
	{
		private enum eVendeur
		{
			[Description("Vendeur en cours")]
			en_cours

		}

		public List<string> Generation(ralrifen_Ventes.MetierDebit.Vendeur Vendeur)
		{
			MiniHtmlWriter writer = new MiniHtmlWriter();
			writer.Table();
			writer.Tr();
			// Th and Td with a string argument write an id, not a class, and lowercase it: here
			// "th_en_cours" and "en_cours".
			writer.Th("th_" + eVendeur.en_cours.ToString());
			writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eVendeur.en_cours));
			writer.ThFin();
			writer.Td(eVendeur.en_cours.ToString());
			writer.AddBody(ProcedureFormatage.PVendeur(CurrentUser.Params, (IDonneeTransform)null 
																, Vendeur.GetAffichage()));
			writer.TdFin();
			writer.TrFin();
			writer.TableFin();


			return writer.GenerationBody();
		}
	}
}
