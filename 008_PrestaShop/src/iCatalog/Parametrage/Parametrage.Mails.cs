using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;

using TemplateObjet;

using logger;

namespace sydaZo.Parametrage
	{
	/// <summary>
	/// Paramétrage des templates de mails
	/// </summary>
	public class ParametrageMails : SerializableXml<ParametrageMails>
		{
		#region class/enum --------------------------------------------

		/// <summary>
		/// Définition d'un Template pour un mail
		/// </summary>
		public class MailTemplate
			{
			/// <summary>
			/// Type de mail
			/// </summary>
			public TypeMailSiteInternet Type = TypeMailSiteInternet.Expedition;
			/// <summary>
			/// Faut-il l'utiliser
			/// </summary>
			public bool UseIt = true;
			/// <summary>
			/// BCC
			/// </summary>
			public string BCC = "";
			/// <summary>
			/// Sujet du mail
			/// </summary>
			public string Sujet = "";
			/// <summary>
			/// Le template du mail
			/// </summary>
			public string Template = "";
			/// <summary>
			/// Le template SMS
			/// </summary>
			public string TemplateSMS = "";

			/// <summary>
			/// Constructeur
			/// </summary>
			public MailTemplate()
				{
				}

			/// <summary>
			/// Constructeur
			/// </summary>
			/// <param name="typeMail">Le type de mail</param>
			public MailTemplate(TypeMailSiteInternet typeMail)
				{
				Type = typeMail;
				}

			/// <summary>
			/// Clone
			/// </summary>
			/// <returns>Un mail template identique</returns>
			public MailTemplate Clone()
				{
				return new MailTemplate(Type)
					{
					Sujet = Sujet,
					BCC = BCC,
					Template = Template,
					TemplateSMS = TemplateSMS,
					UseIt = UseIt,
					};
				}
			}
		#endregion ----------------------------------------------------

		/// <summary>
		/// Liste des templates
		/// </summary>
		private Dictionary<TypeMailSiteInternet, MailTemplate> _MailsTemplates = new Dictionary<TypeMailSiteInternet, MailTemplate>();

		#region // Mail -------------------------------------------------
		/// <summary>
		/// Les templates pour les mails envoyés
		/// </summary>
		public MailTemplate[] Encodage
			{
			get
				{
				// Public array view of the private dictionary, so it is what XML serialization
				// reads and writes. The order follows the dictionary.
				MailTemplate[] Retour = new MailTemplate[_MailsTemplates.Count];
				int i = 0;
				foreach(MailTemplate MailTemplate in _MailsTemplates.Values) Retour[i++] = MailTemplate;
				return Retour;
				}
			// Setting this replaces every template. If a type appears twice, the first one is
			// kept.
			set
				{
				//Vidage
				_MailsTemplates.Clear();

				//Peuplement
				foreach(MailTemplate MailTemplate in value)
					{
					//Au cas où
					if(!_MailsTemplates.ContainsKey(MailTemplate.Type)) _MailsTemplates.Add(MailTemplate.Type, MailTemplate);
					}
				}
			}

		/// <summary>
		/// On cherche le template du mail dont unTypeMail est fourni
		/// </summary>
		/// <param name="TypeMail">Le TypeMail dont on cherche le template</param>
		/// <returns>Le template de mail correspondant</returns>
		public MailTemplate GetTemplate(TypeMailSiteInternet TypeMail)
			{
			// A missing type is loaded from the embedded resource
			// sydaZo.Parametrage.DefaultMailTemplates.<Type>.html and cached. A resource that
			// cannot be found throws.
			lock(_MailsTemplates)
				{
				if(!_MailsTemplates.ContainsKey(TypeMail))
					{
					Stream fs = Assembly.GetExecutingAssembly().GetManifestResourceStream("sydaZo.Parametrage.DefaultMailTemplates." + TypeMail.ToString() + ".html");
					if(fs == null) throw new Exception(LoadResources.LoadPack.StringFormat("Le template de mail par défaut «{0}» est introuvable !", TypeMail.ToString()));
					using(StreamReader sr = new StreamReader(fs, Encoding.Default))
						{
						MailTemplate carteMail = new MailTemplate(TypeMail);
						// The default subject is the enum description of the type.
						carteMail.Sujet = EnumDescription.ReturnDescription(TypeMail);
						StringBuilder templateMail = new StringBuilder();
						StringBuilder templateSMS = new StringBuilder();
						// 0 means the mail part and 1 means the SMS part. A line starting with
						// <sms> switches to SMS; its tag is removed and an empty remainder is
						// skipped. A line ending with </sms> switches back to the mail part. SMS
						// lines are trimmed and mail lines are kept as they are.
						int currentTemplate = 0;
						while(!sr.EndOfStream)
							{
							//Lue la prochaine ligne
							string ligne = sr.ReadLine();

							//Si on chercher a ouvrir le template SMS
							if(ligne.Trim().StartsWith("<sms>"))
								{
								currentTemplate = 1;
								ligne = ligne.Replace("<sms>", "");
								if(ligne == "") continue;
								}

							//Si on chercher à fermer le template SMS
							else if(ligne.Trim().EndsWith("</sms>"))
								{
								currentTemplate = 0;
								ligne = ligne.Replace("</sms>", "");
								}

							//On le met dans le bon template
							switch(currentTemplate)
								{
								//Pas encore dans la zone SMS
								case 0: templateMail.AppendLine(ligne); break;

								//Dans la zone SMS
								case 1: templateSMS.AppendLine(ligne.Trim()); break;
								}
							}
						carteMail.Template = templateMail.ToString();
						carteMail.TemplateSMS = templateSMS.ToString();
						_MailsTemplates.Add(carteMail.Type, carteMail);
						}
					}
				// A clone is returned, so a caller editing the result does not change the cache.
				return _MailsTemplates[TypeMail].Clone();
				}
			}

		/// <summary>
		/// Modifie le template du mail dont le TypeMail est fourni
		/// </summary>
		/// <param name="TypeMail">Le TypeMail dont on modifie le template</param>
		/// <param name="OriginalTemplate">Le template de mail original</param>
		/// <param name="Template">Le template de mail qu'on compare par rapport à l'originial</param>
		public void SetTemplate(TypeMailSiteInternet TypeMail, MailTemplate OriginalTemplate, MailTemplate Template)
			{
			lock(_MailsTemplates)
				{
				//Si template de mail null
				if(Template == null)
					{
					// A null Template removes the entry, so the next GetTemplate reloads the
					// default.
					_MailsTemplates.Remove(TypeMail);
					return;
					}

				//Si existant
				if(_MailsTemplates.ContainsKey(TypeMail))
					{
					// Only the fields that differ between OriginalTemplate and Template are
					// copied, so a field the caller did not touch keeps its cached value. A null
					// original copies every field. Type is never changed here.
					if(OriginalTemplate == null || OriginalTemplate.BCC != Template.BCC) _MailsTemplates[TypeMail].BCC = Template.BCC;
					if(OriginalTemplate == null || OriginalTemplate.Template != Template.Template) _MailsTemplates[TypeMail].Template = Template.Template;
					if(OriginalTemplate == null || OriginalTemplate.TemplateSMS != Template.TemplateSMS) _MailsTemplates[TypeMail].TemplateSMS = Template.TemplateSMS;
					if(OriginalTemplate == null || OriginalTemplate.Sujet != Template.Sujet) _MailsTemplates[TypeMail].Sujet = Template.Sujet;
					if(OriginalTemplate == null || OriginalTemplate.UseIt != Template.UseIt) _MailsTemplates[TypeMail].UseIt = Template.UseIt;
					}
				//Sinon on ajoute
				else
					{
					// A new entry is keyed by Template.Type, and the given object itself is
					// stored.
					_MailsTemplates.Add(Template.Type, Template);
					}
				}
			}
		#endregion ----------------------------------------------------
		}
	}
