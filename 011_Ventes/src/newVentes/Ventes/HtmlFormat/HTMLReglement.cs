/*
 * Builds HTML table fragments that list the account payments of a MetierDebit. There is one table
 * each for credits, avoirs, arrhes, acomptes and deferred cheques, and a table is written only
 * when its count on Comptes is above zero. Generation writes tags into a MiniHtmlWriter and
 * returns only the body lines, so the page head and styles must come from elsewhere. AddCSS
 * supplies the rules for the class names Generation writes. Each entry is sent to a table by
 * testing its ComportementReglement, and amounts are formatted with the NumberFormatInfo taken
 * from MetierJourneeVente.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;
using LoadResources;
using ralrifen_Ventes;
using System.ComponentModel;

namespace Ventes.HtmlFormat
{
	class HTMLReglement
	{
		/// <summary>
		/// Each entry's ComportementReglement is ANDed with this mask before it is compared with
		/// Credit, Avoir, Arrhes or Acompte, so bits outside the mask do not stop a match. The
		/// deferred-cheque test does not use it.
		/// </summary>
		private const MetierJourneeVente.ApiReglement.eComportementReglement MasqueComportement
			= (MetierJourneeVente.ApiReglement.eComportementReglement)0x07F80000;

		/// <summary>
		/// Member names double as CSS class suffixes, which MiniHtmlWriter lowercases, and the
		/// Description attributes give the header text read through
		/// EnumDescription.ReturnDescription. Renaming a member breaks its match with the selectors
		/// in AddCSS. Titre has no Description and serves only as a class name.
		/// </summary>
		private enum eReglement
		{
			Titre,
			[Description("Date")]
			Date,
			[Description("Type")]
			Type,
			[Description("Montant")]
			Montant,
			[Description("Date de remise")]
			Date_Dif,

			[Description("Total")]
			Total
		}

		/// <summary>
		/// Appends rules whose selectors match the lowercased classes written by Generation: tr_
		/// for three-column headers, bare names for their cells, and trd_ and d_ for the
		/// four-column deferred-cheque table. Widths in each group add up to 100%, for example
		/// 40+10+50 for tr_ and 40+10+25+25 for trd_.
		/// </summary>
		public void AddCSS(List<string> CSS)
		{
			CSS.Add(".titre {text-align: center;}");

			CSS.Add(".tr_date {width: 40%;}");
			CSS.Add(".tr_type {width: 10%;}");
			CSS.Add(".tr_montant {width: 50%;}");

			CSS.Add(".date {width: 40%;}");
			CSS.Add(".type {width: 10%;}");
			CSS.Add(".montant {width: 50%;text-align: right;}");

			CSS.Add(".trd_date {width: 40%;}");
			CSS.Add(".trd_type {width: 10%;}");
			CSS.Add(".trd_montant {width: 25%;}");
			CSS.Add(".trd_date_dif {width: 25%;}");

			CSS.Add(".d_date {width: 40%;}");
			CSS.Add(".d_type {width: 10%;}");
			CSS.Add(".d_montant {width: 25%;text-align: right;}");
			CSS.Add(".d_date_dif {width: 25%;}");

			// The totals row is one th at 40% plus one cell spanning the remaining columns at 60%.
			CSS.Add(".tr_total {width: 40%;}");
			CSS.Add(".total {width: 60%;text-align: right;}");
		}

		/// <summary>
		/// Returns body lines for every section that qualifies, in a fixed order: credits, avoirs,
		/// arrhes, acompte, then deferred cheques. If no count is positive, the list is empty, the
		/// same result as null input.
		/// </summary>
		public List<string> Generation(MetierDebit MetierDebit)
		{
			// A null debit or a null Comptes gives an empty fragment instead of an exception.
			if (MetierDebit == null
				|| MetierDebit.Comptes == null)
				return new List<string>();


			MetierJourneeVente MJV = MetierDebit.MetierJourneeVente;

			MiniHtmlWriter writer = new MiniHtmlWriter();

			// Used for every {0:c} amount below, so the currency symbol and decimals follow
			// MetierJourneeVente's format instead of the thread culture. Dates use string.Format
			// without a provider and therefore follow the current culture.
			System.Globalization.NumberFormatInfo devise = MJV.GetNumberFormatInfo();

			// The section opens only on a positive count, but rows are still filtered one by one.
			// A positive count with no matching entry gives a table with just the title, the
			// headers and the total.
			if (MetierDebit.Comptes.NBCredit > 0)
			{
				writer.Table();
				writer.Tr();
				// The title spans the 3 data columns. Its class becomes "titre" after ToLower and
				// picks up the centring rule, and the id tells the sections apart.
				writer.ThClass(eReglement.Titre.ToString(), "idcredit", 3);
				writer.AddBody(LoadResources.LoadPack.Translate("Crédits"));
				writer.ThFin();
				writer.TrFin();
				writer.Tr();
				// After ToLower the class becomes "tr_date", which matches the .tr_date width
				// rule.
				writer.ThClass("tr_" + eReglement.Date.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Date));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Type.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Type));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Montant.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Montant));
				writer.ThFin();
				writer.TrFin();

				foreach (MetierDebit.EnCompte c in MetierDebit.Comptes)
				{
					// The masked behaviour must equal Credit exactly. Entries whose masked value
					// equals another behaviour are left to that section.
					if ((c.ComportementReglement & MasqueComportement) == MetierJourneeVente.ApiReglement.eComportementReglement.Credit)
					{
						writer.Tr();
						writer.TdClass(eReglement.Date.ToString());
						writer.AddBody(string.Format("{0:d}", c.Date_Vte));
						writer.TdFin();
						writer.TdClass(eReglement.Type.ToString());
						writer.AddBody(c.Type_Reg.ToUpper());
						writer.TdFin();
						writer.TdClass(eReglement.Montant.ToString());
						// The amount cell gets class "montant", which AddCSS right-aligns.
						writer.AddBody(string.Format(devise, "{0:c}", c.Rg));
						writer.TdFin();
						writer.TrFin();
					}
				}
				// The th plus a td with colspan 2 fill the three columns. The amount is read from
				// Comptes.TotalCredit and is not summed from the rows written above.
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Total.ToString());
				writer.AddBody(EnumDescription.ReturnDescription(eReglement.Total));
				writer.ThFin();
				writer.TdClass(eReglement.Total.ToString(), 2);
				writer.AddBody(string.Format(devise, "{0:c}", MetierDebit.Comptes.TotalCredit));
				writer.TdFin();
				writer.TrFin();
				writer.TableFin();
			}

			// Same layout as the credits, selecting entries whose masked behaviour equals Avoir
			// and showing TotalAvoir.
			if (MetierDebit.Comptes.NBAvoir > 0)
			{
				writer.Table();
				writer.Tr();
				writer.ThClass(eReglement.Titre.ToString(), "idavoir",  3);
				writer.AddBody(LoadResources.LoadPack.Translate("Avoirs"));
				writer.ThFin();
				writer.TrFin();
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Date.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Date));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Type.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Type));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Montant.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Montant));
				writer.ThFin();
				writer.TrFin();
				foreach (MetierDebit.EnCompte c in MetierDebit.Comptes)
				{
					if ((c.ComportementReglement & MasqueComportement) == MetierJourneeVente.ApiReglement.eComportementReglement.Avoir)
					{
						writer.Tr();
						writer.TdClass(eReglement.Date.ToString());
						writer.AddBody(string.Format("{0:d}", c.Date_Vte));
						writer.TdFin();
						writer.TdClass(eReglement.Type.ToString());
						writer.AddBody(c.Type_Reg.ToUpper());
						writer.TdFin();
						writer.TdClass(eReglement.Montant.ToString());
						writer.AddBody(string.Format(devise, "{0:c}", c.Rg));
						writer.TdFin();
						writer.TrFin();
					}
				}
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Total.ToString());
				writer.AddBody(EnumDescription.ReturnDescription(eReglement.Total));
				writer.ThFin();
				writer.TdClass(eReglement.Total.ToString(), 2);
				writer.AddBody(string.Format(devise, "{0:c}", MetierDebit.Comptes.TotalAvoir));
				writer.TdFin();
				writer.TrFin();
				writer.TableFin();
			}

			// Same three-column layout for Arrhes entries, with TotalArrhes as the total.
			if (MetierDebit.Comptes.NBArrhes > 0)
			{
				writer.Table();
				writer.Tr();
				writer.ThClass(eReglement.Titre.ToString(), "idarrhes", 3);
				writer.AddBody(LoadResources.LoadPack.Translate("Arrhes"));
				writer.ThFin();
				writer.TrFin();
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Date.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Date));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Type.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Type));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Montant.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Montant));
				writer.ThFin();
				writer.TrFin();
				foreach (MetierDebit.EnCompte c in MetierDebit.Comptes)
				{
					if ((c.ComportementReglement & MasqueComportement) == MetierJourneeVente.ApiReglement.eComportementReglement.Arrhes)
					{
						writer.Tr();
						writer.TdClass(eReglement.Date.ToString());
						writer.AddBody(string.Format("{0:d}", c.Date_Vte));
						writer.TdFin();
						writer.TdClass(eReglement.Type.ToString());
						writer.AddBody(c.Type_Reg.ToUpper());
						writer.TdFin();
						writer.TdClass(eReglement.Montant.ToString());
						writer.AddBody(string.Format(devise, "{0:c}", c.Rg));
						writer.TdFin();
						writer.TrFin();
					}
				}
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Total.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Total));
				writer.ThFin();
				writer.TdClass(eReglement.Total.ToString(), 2);
				writer.AddBody(string.Format(devise, "{0:c}", MetierDebit.Comptes.TotalArrhes));
				writer.TdFin();
				writer.TrFin();
				writer.TableFin();
			}

			// Same three-column layout for Acompte entries, with TotalAcompte as the total.
			if (MetierDebit.Comptes.NBAcompte > 0)
			{
				writer.Table();
				writer.Tr();
				writer.ThClass(eReglement.Titre.ToString(), "idacompte", 3);
				writer.AddBody(LoadResources.LoadPack.Translate("Acompte"));
				writer.ThFin();
				writer.TrFin();
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Date.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Date));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Type.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Type));
				writer.ThFin();
				writer.ThClass("tr_" + eReglement.Montant.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Montant));
				writer.ThFin();
				writer.TrFin();
				foreach (MetierDebit.EnCompte c in MetierDebit.Comptes)
				{
					if ((c.ComportementReglement & MasqueComportement) == MetierJourneeVente.ApiReglement.eComportementReglement.Acompte)
					{
						writer.Tr();
						writer.TdClass(eReglement.Date.ToString());
						writer.AddBody(string.Format("{0:d}", c.Date_Vte));
						writer.TdFin();
						writer.TdClass(eReglement.Type.ToString());
						writer.AddBody(c.Type_Reg.ToUpper());
						writer.TdFin();
						writer.TdClass(eReglement.Montant.ToString());
						writer.AddBody(string.Format(devise, "{0:c}", c.Rg));
						writer.TdFin();
						writer.TrFin();
					}
				}
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Total.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Total));
				writer.ThFin();
				writer.TdClass(eReglement.Total.ToString(), 2);
				writer.AddBody(string.Format(devise, "{0:c}", MetierDebit.Comptes.TotalAcompte));
				writer.TdFin();
				writer.TrFin();
				writer.TableFin();
			}

			// Four-column table with a Date_Dif column between Type and Montant. The title
			// therefore spans 4, headers use the trd_ prefix and cells use d_.
			if (MetierDebit.Comptes.NBChequeDif > 0)
			{
				writer.Table();
				writer.Tr();
				writer.ThClass(eReglement.Titre.ToString(), "idchdif",  4);
				writer.AddBody(LoadResources.LoadPack.Translate("Chèques différés"));
				writer.ThFin();
				writer.TrFin();
				writer.Tr();
				writer.ThClass("trd_" + eReglement.Date.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Date));
				writer.ThFin();
				writer.ThClass("trd_" + eReglement.Type.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Type));
				writer.ThFin();
				writer.ThClass("trd_" + eReglement.Date_Dif.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Date_Dif));
				writer.ThFin();
				writer.ThClass("trd_" + eReglement.Montant.ToString());
				writer.AddBody(TemplateObjet.EnumDescription.ReturnDescription(eReglement.Montant));
				writer.ThFin();
				writer.TrFin();
				foreach (MetierDebit.EnCompte c in MetierDebit.Comptes)
				{
					// An entry is selected when any ChequeDif bit is set, without
					// MasqueComportement, unlike the equality tests of the other sections.
					if ((c.ComportementReglement & MetierJourneeVente.ApiReglement.eComportementReglement.ChequeDif) != 0)
					{
						writer.Tr();
						writer.TdClass("d_" + eReglement.Date.ToString());
						writer.AddBody(string.Format("{0:d}", c.Date_Vte));
						writer.TdFin();
						writer.TdClass("d_" + eReglement.Type.ToString());
						writer.AddBody(c.Type_Reg.ToUpper());
						writer.TdFin();
						writer.TdClass("d_" + eReglement.Date_Dif.ToString());
						writer.AddBody(string.Format("{0:d}", c.Date_dif));
						writer.TdFin();
						writer.TdClass("d_" + eReglement.Montant.ToString());
						writer.AddBody(string.Format(devise, "{0:c}", c.Rg));
						writer.TdFin();
						writer.TrFin();
					}
				}
				writer.Tr();
				writer.ThClass("tr_" + eReglement.Total.ToString());
				writer.AddBody(LoadResources.LoadPack.Translate("Total à remettre"));
				writer.ThFin();
				// The th plus colspan 3 fill the four columns. The amount is TotalCheDifRestant,
				// labelled with the translated "Total à remettre".
				writer.TdClass(eReglement.Total.ToString(), 3);
				writer.AddBody(string.Format(devise, "{0:c}", MetierDebit.Comptes.TotalCheDifRestant));
				writer.TdFin();
				writer.TrFin();
				writer.TableFin();
			}

			// Returns the writer's body list itself, with no html or head wrapper and no CSS.
			return writer.GenerationBody();
		}
	}
}
