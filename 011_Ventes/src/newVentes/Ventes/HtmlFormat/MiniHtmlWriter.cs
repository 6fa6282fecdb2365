/*
 * Accumulates HTML as a list of strings. Each element method appends an opening or closing tag to
 * the body list in call order, with no nesting check, so callers must pair each Table, Tr, Th or
 * Td with its Fin counterpart. GenerationBody hands back that list alone, while StreamHtml and
 * GenerationHtml wrap it in a full document with the blink script, the title and the CSS list. The
 * CSS starts as CSSVente, which is built from the current user's theme colours when the writer is
 * created, and callers can append to it through the CSS property.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ventes.HtmlFormat
{
	internal class MiniHtmlWriter
	{
		#region Private Variable
		/// <summary>
		/// Filled once per instance by the field initializer, so theme colours changed afterwards
		/// are not picked up by this writer.
		/// </summary>
		private List<string> _CSS = CSSVente();
		private string _Titre = "";
		private List<string> _Body = new List<string>();
		/// <summary>
		/// Script lines written into the head. When document.all exists, it shows blink elements
		/// for 700 ms and hides them for 250 ms, repeating from window.onload.
		/// </summary>
		private string[] _Blink = new string[]
		{
			"<script type=\"text/javascript\">",
			"<!--",
			"/*",
			"* Le code suivant va apprendre la balise blink à IE",
			"*/",
			"if ( document.all )",
			"{",
			"	function blink_show()",
			"	{",
			"		blink_tags  = document.all.tags('blink');",
			"		blink_count = blink_tags.length;",
			"		for ( i = 0; i < blink_count; i++ )",
			"		{",
			"			blink_tags[i].style.visibility = 'visible';",
			"		}",
			"",
			"		window.setTimeout( 'blink_hide()', 700 );",
			"	}",
			"",
			"	function blink_hide()",
			"	{",
			"		blink_tags  = document.all.tags('blink');",
			"		blink_count = blink_tags.length;",
			"		for ( i = 0; i < blink_count; i++ )",
			"		{",
			"			blink_tags[i].style.visibility = 'hidden';",
			"		}",
			"",
			"		window.setTimeout( 'blink_show()', 250 );",
			"	}",
			"",
			"	window.onload = blink_show;",
			"}",
			"-->",
			"</script>"
		};
		#endregion

		#region Accesseurs
		/// <summary>
		/// Returns the live list, so rules a caller adds end up in the generated style block.
		/// </summary>
		public List<string> CSS
		{
			get
			{
				return _CSS;
			}
		}

		public string Titre
		{
			get
			{
				return _Titre;
			}
			set
			{
				_Titre = value;
			}
		}

		public List<string> Body
		{
			get
			{
				return _Body;
			}
		}
		#endregion

		#region Methode
		/// <summary>
		/// Empty strings are skipped and others are trimmed, exactly as AddBody does. A null
		/// argument passes the check and then throws on Trim.
		/// </summary>
		public void AddBalise(string chaine)
		{
			if (chaine != "")
			{
				_Body.Add(chaine.Trim());
			}
		}

		public void AddBody(string chaine)
		{
			if (chaine != "")
			{
				_Body.Add(chaine.Trim());
			}
		}

		/// <summary>
		/// Appends &lt;br/&gt; after the trimmed text. Empty input adds nothing, not even the line
		/// break.
		/// </summary>
		public void AddBodyLn(string chaine)
		{
			if (chaine != "")
			{
				_Body.Add(chaine.Trim() + "<br/>");
			}
		}

		/// <summary>
		/// The head holds the script, then the title, then the CSS lines inside a style element.
		/// Body lines follow one per line. The title and body text are inserted as given, without
		/// HTML escaping.
		/// </summary>
		public System.Text.StringBuilder StreamHtml()
		{
			System.Text.StringBuilder stream = new System.Text.StringBuilder();
			stream.AppendLine("<html>");
			stream.AppendLine("<head>");
			foreach (string b in _Blink)
			{
				stream.AppendLine(b);
			}
			stream.AppendLine(string.Format("<title>{0}</title>", _Titre));
			stream.AppendLine("<style type =\"text/css\">");
			foreach (string css in this._CSS)
			{
				stream.AppendLine(css);
			}
			stream.AppendLine("</style>");
			stream.AppendLine("</head>");
			stream.AppendLine("<body>");
			foreach (string body in _Body)
			{
				stream.AppendLine(body);
			}
			stream.AppendLine("</body>");
			stream.AppendLine("</html>");

			return stream;
		}

		public string GenerationHtml()
		{
			System.Text.StringBuilder stream = StreamHtml();
			return stream.ToString(0, stream.Length);
		}

		/// <summary>
		/// Returns the internal list, not a copy, and without the head, CSS or script.
		/// </summary>
		public List<string> GenerationBody()
		{
			return Body;
		}

		public void Table()
		{
			_Body.Add("<table>");
		}

		public void TableFin()
		{
			_Body.Add("</table>");
		}

		public void Tr()
		{
			_Body.Add("<tr>");
		}

		public void TrFin()
		{
			_Body.Add("</tr>");
		}

		public void Th()
		{
			_Body.Add("<th>");
		}

		public void ThFin()
		{
			_Body.Add("</th>");
		}

		public void Td()
		{
			_Body.Add("<td>");
		}

		/// <summary>
		/// Despite the parameter name, this overload writes an id attribute, whereas TdClass writes
		/// class. Values are lowercased, so "Date" becomes "date".
		/// </summary>
		public void Td(string Class)
		{

			_Body.Add(string.Format("<td id=\"{0}\">", Class.ToLower()));
		}

		public void TdClass(string Class)
		{

			_Body.Add(string.Format("<td class=\"{0}\">", Class.ToLower()));
		}

		/// <summary>
		/// Example: TdClass("Total", 2) writes &lt;td colspan="2" class="total"&gt;.
		/// </summary>
		public void TdClass(string Class, int NBColonne)
		{
			_Body.Add(string.Format("<td colspan=\"{1}\" class=\"{0}\">", Class.ToLower(), NBColonne));
		}

		public void Td(string Class, int NBColonne)
		{

			_Body.Add(string.Format("<td colspan=\"{1}\" id=\"{0}\">", Class.ToLower(), NBColonne));
		}

		public void TdFin()
		{
			_Body.Add("</td>");
		}

		internal void Th(string Class)
		{
			_Body.Add(string.Format("<th id=\"{0}\">", Class.ToLower()));
		}

		internal void ThClass(string Class)
		{

			_Body.Add(string.Format("<th class=\"{0}\">", Class.ToLower()));
		}

		internal void ThClass(string Class, int NBColonne)
		{
			_Body.Add(string.Format("<th colspan=\"{1}\" class=\"{0}\">", Class.ToLower(), NBColonne));
		}

		/// <summary>
		/// Both class and id are lowercased. ThClass("Titre", "idcredit", 3) writes &lt;th
		/// colspan="3" class ="titre" id="idcredit"&gt;.
		/// </summary>
		internal void ThClass(string Class, string Id, int NBColonne)
		{
			_Body.Add(string.Format("<th colspan=\"{1}\" class =\"{0}\" id=\"{2}\">", Class.ToLower(), NBColonne, Id.ToLower()));
		}

		internal void Th(string Class, int NBColonne)
		{
			_Body.Add(string.Format("<th colspan=\"{1}\" id=\"{0}\">", Class.ToLower(), NBColonne));
		}

		/// <summary>
		/// Only the argument order separates this rowspan overload from Th(string, int), which
		/// writes colspan.
		/// </summary>
		internal void Th(int NBligne, string Class)
		{
			_Body.Add(string.Format("<th rowspan=\"{1}\" id=\"{0}\">", Class.ToLower(), NBligne));
		}
		#endregion

		#region Statique
		/// <summary>
		/// Reads the theme colours from Parametre.CurrentUser.Params on each call and converts them
		/// with CouleurToHtml. Each entry is one fragment of a rule, and StreamHtml joins them only
		/// with line breaks.
		/// </summary>
		public static List<string> CSSVente()
		{
            return new List<string>()
			{
				"th{",
				"width: 40%;",
				"vertical-align: text-top;",
				"text-align: left;",
				"font-family: verdana;",
				"font-variant: small-caps;font-size: smaller;",
				"padding: 1px 1em;",
				"font-weight: bold;",
				"margin: 0;",
				string.Format("background-color: {0};"
							, TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurFondTitreHtml)),
				string.Format("color: {0};"
							, TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurEcritureTitreHtml)),
				string.Format("border: 1px solid {0};"
							, TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurBordureHtml)),
				" }",
				"td{",
				"font-family: arial;",
				"font-size: smaller;",
				"border-style: outset;",
				"border-width: thin;",
				"padding: 1px 1em;",
				"margin: 0;",
				"background-color:White;",
				string.Format("border: 1px solid {0};"
							, TemplateObjet.API.HTML.CouleurToHtml(Parametre.CurrentUser.Params.Theme.ParamsCouleurBordureHtml)),
				"}",
				"body",
				"{",
				"background-color:Transparent;",
				"margin: 0;",
				"/*background-image: url(VWBwhite.bmp);*/",
				"background-repeat:repeat;",
				"",
				"}",
				"",
				"#identifiant",
				"{",
				"font-variant: small-caps;",
				"}",
				"#adresse",
				"{",
				"font-style: italic;",
				"}",
				"table",
				"{",
				"width: 100%;",
				"border-collapse: collapse;",
				"margin:0;",
				"margin-bottom: 4px;",
				"background-color:Transparent;",
				"}",
				"a",
				"{",
				"text-decoration : none;",
				"}",
				"a:hover",
				"{",
				"text-decoration : underline;",
				"}"
			};
		}
		#endregion
	}
}
