/*
 * Exports local members as PrestaShop customers, keyed by e-mail address. The SQL overrides select
 * non-quarantined members that have a non-blank mail, with name fields and a trimmed, lowercased
 * address. The member number is the row id and t_lastmodif is the change column. OnFillItem turns
 * one selected row into a Customer. It rejects the row when the address is not a valid mail,
 * cleans both names, and fills creation-only defaults and the default group.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace sydaZo.PrestaShop.Exporters
{
	internal class ECustomer
		: PrestaShopExporter<sydaZo.PrestaShop.Objects.Customer>
	{
		protected override string AlternativeRefNameOnPrestaShop { get { return "email"; } }

		public override string ExporterName { get { return "clients"; } }
		public override string MapLocalName { get { return "client"; } }

		public override string GetAlternativeReferenceFor(sydaZo.PrestaShop.Objects.Customer obj)
		{
			string email = obj.Email.Value;
			if (email != null) email = email.Trim().ToLower();
			return email;
		}

		public ECustomer(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override sydaZo.PrestaShop.Objects.Customer CreatePrestaShopObject()
		{
			return new sydaZo.PrestaShop.Objects.Customer(WebService);
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			return new[] {
				new af("s_nom", "s.nom"),
				new af("s_prenom", "s.prenom"),
				new af("s_mail", "LOWER(TRIM(s.mail))"),
			};
		}

		protected override string GetSqlQueryFieldID()
		{
			return "s.no_membre";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			return new[] { "s.t_lastmodif" };
		}

		protected override string GetSqlFrom()
		{
			return "membre AS s";
		}

		protected override string GetSqlWherePublished()
		{
			// The address is the key, so rows with a null or blank mail are dropped here rather
			// than exported without a key.
			return "s.quarantaine = 0 AND s.mail IS NOT NULL AND TRIM(s.mail) <> ''";
		}

		protected override string GetAlternativeRefFor(WorkData data)
		{
			return GetStringData(data, "s_mail");
		}

		/// <summary>
		/// Three passes: separators (, ; = : _ +) become spaces, whitespace runs collapse to one
		/// space, and characters outside the kept class are deleted. For example, "Jean_Luc;
		/// Martin2" becomes "Jean Luc  Martin2", then "Jean Luc Martin2", then "Jean Luc Martin".
		/// Null, or text left empty such as "123", gives "inconnu".
		/// </summary>
		private string ConvertToPrestaShopName(string text)
		{
			//virer tout ce qui n'est pas lettre/tiret/point/apostrophe/espace
			text = (text ?? "");

			text = new Regex("[\\,\\;\\=\\:_\\+]{1}", RegexOptions.Compiled).Replace(text, " ");
			text = new Regex("\\s+", RegexOptions.Compiled).Replace(text, " ");
			text = new Regex("[^\\p{L}-\\.\\'\\ ]{1}", RegexOptions.Compiled).Replace(text, "");

			text = text.Trim();
			if (text == "") text = "inconnu";

			return text;
		}

		private static string CreateRandomPassword()
		{
			// 24 random bytes encode to exactly 32 Base64 characters with no padding.
			byte[] bytes = new byte[24];
			using (var rng = new RNGCryptoServiceProvider())
			{
				rng.GetBytes(bytes);
			}
			return Convert.ToBase64String(bytes);
		}

		protected override bool OnFillItem(sydaZo.PrestaShop.Objects.Customer obj, WorkData data)
		{
			string email = GetStringData(data, "s_mail");

			// Status, password and birth date are set only when the customer is first created, so
			// later runs never overwrite them on PrestaShop.
			if (obj.IsOnCreation)
			{
				obj.Active.Value = true;
				obj.Password.Value = CreateRandomPassword();
				obj.BirthDate.Value = new DateTime(1900, 1, 1);
			}

			obj.Email.Value = email;
			// The address is assigned before it is checked. An invalid one returns false before
			// any name is filled.
			if (!TemplateObjet.API.FormatString.IsMail(obj.Email.Value)) return false;

			obj.FirstName.Value = TemplateObjet.API.FormatString.UcWords(ConvertToPrestaShopName(GetStringData(data, "s_prenom")));
			obj.LastName.Value = ConvertToPrestaShopName(GetStringData(data, "s_nom")).ToUpper();

			//groupe par défaut
			if (obj.Associations.Groups.Count == 0) obj.Associations.Groups.AssureValue(WebService.Configuration.Config.CustomerGroupID.ToString());
			// Like the group list just above, the default group is set only while empty. A group
			// already chosen on PrestaShop is kept, and both fall back to the configured
			// CustomerGroupID.
			if (obj.DefaultGroupID.IsZero) obj.DefaultGroupID.Value = WebService.Configuration.Config.CustomerGroupID.ToString();

			return true;
		}

	}
}
