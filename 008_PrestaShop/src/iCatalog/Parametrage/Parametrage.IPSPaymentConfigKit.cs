using System;
using System.Text;
using System.Web;

namespace sydaZo.Parametrage.PaymentsConfig
	{
	/// <summary>
	/// Paramétrage des modes de paiement
	/// </summary>
	public abstract class IPSPaymentConfigKit
		{
		protected readonly string _Tag = "";
		/// <summary>
		/// Indique si on doit utiliser ce mode de paiement
		/// </summary>
		public bool Use = false;
		/// <summary>
		/// Ordre marchand pour affichage
		/// </summary>
		public int OrdreAffichage = 0;
		/// <summary>
		/// Type de règlement associé
		/// </summary>
		public string TypeReg = "cc";

		/// <summary>
		/// Constructeur
		/// </summary>
		/// <param name="Tag">Tag de l'instance</param>
		public IPSPaymentConfigKit(string Tag)
			{
			// Every parameter name starts with this prefix. For example, Tag "CHQ" gives
			// PAYMENT_CHQ, and its options become PAYMENT_CHQ_ORDRE and so on.
			_Tag = "PAYMENT_" + Tag;
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected abstract void _CompleteConfig(StringBuilder Message);

		/// <summary>
		/// Ajoute un paramètre dans la configuration XML
		/// </summary>
		/// <param name="Message">Le SringBuilder utilisé par CompleteConfig</param>
		/// <param name="OptName">Le nom du tag à ajouter</param>
		/// <param name="Value">Valeur du tag</param>
		protected void AddConfig(StringBuilder Message, string OptName, string Value)
			{
			Message.Append("<config>");
			Message.Append("<param_name>");
			Message.Append(_Tag + "_");
			Message.Append(OptName);
			Message.Append("</param_name>");
			Message.Append("<param_value>");
			// The value is HTML-encoded, so "<" or "&" in a value cannot break the XML. The name
			// is not encoded, so the tag and option names must be plain text.
			Message.Append(HttpUtility.HtmlEncode(Value));
			Message.Append("</param_value>");
			Message.Append("</config>");
			}

		/// <summary>
		/// Complète la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		public void CompleteConfig(StringBuilder Message)
			{
			// The first entry stores the on/off flag under the bare tag as 1 or 0. It is followed
			// by REBUILD, S_ORDRE and TYPE_REG, then by the subclass options, in that order.
			Message.Append("<config>");
			Message.Append("<param_name>");
			Message.Append(_Tag);
			Message.Append("</param_name>");
			Message.Append("<param_value>");
			if(Use) Message.Append("1");
			else Message.Append("0");
			Message.Append("</param_value>");
			Message.Append("</config>");
			AddConfig(Message, "REBUILD", "1");
			AddConfig(Message, "S_ORDRE", OrdreAffichage.ToString());
			AddConfig(Message, "TYPE_REG", TypeReg);
			_CompleteConfig(Message);
			}
		}
	}
