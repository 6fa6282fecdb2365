/*
 * Runs a background thread that polls a site's URL with a signed "pop" request, parses the reply,
 * and replays the SOAP requests it contains against a pooled database connection. When the reply
 * carries a tag, it sends a signed "confirm" for that tag before polling again. Start launches the
 * loop. Stop sets _Ended, drops the shared web client and joins the thread, which clears _Thread
 * itself on exit. Failures are logged and followed by a cancelable wait: 60 seconds when the error
 * text contains " IS CLOSED ", otherwise 30. A CancelException ends the loop.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using TemplateObjet;
using NetworkLayer;
using NetworkLayer.Utilitaires;
using LoadResources;
using RepGestionBase;
using logger;

using System.Net;
using sydaZo.Importation.Requests;

namespace sydaZo.GARLEVEX
{
	public class ipsPopFromServer
	{
		#region Variables membres
		bool _Ended = false;
		CookieAwareWebClient _WebClient;
		ProgressTraitment _Traitment;
		ReplicationDaemon _ParentDaemon;
		ipsSite _Site;
		int _RequestId = 0;	
		Thread _Thread;
		readonly ULog _Logs;

		#endregion

		public ipsPopFromServer(ReplicationDaemon ParentDaemon, ipsSite Site)
		{
			_ParentDaemon = ParentDaemon;
			_Logs = _ParentDaemon.Logs.CreateLogOperation(String.Format("ips s>p ({0})",Site.InternalName));
			_Site = Site;
		}
		#region Control

		public void Start()
		{
			// A restart stops the running loop first, so one instance drives at most one thread.
			if (_Thread!=null) Stop();

			_Traitment = _ParentDaemon.GetGeneralTraitment();
			_Ended = false;

			var process=new Thread(()=>
			{
				using (_Logs.DoAndLog("Gestion du site «{0}»", _Site.SiteName))
				try
				{
					while(!_Ended)
					{
						_Traitment.CancelCheck();
						try 
						{
							_Listen(null);
						} 
						catch(ipsPushToServer.PushException PEx)
						{
							if (!_Ended) 
							{
								if (PEx.ErrStr.Contains(" IS CLOSED "))
								{
									_Logs.Warning("La réplication de {0} vers Polaris est provisoirement fermée ! ({1})", _Site.SiteName, PEx.ErrStr);
									using(_Logs.Do("Attente 60secs"))
									_Traitment.CancelableSleep(60000);
								}
								else
								{
									_Logs.Error(PEx);
									using(_Logs.Do("Attente 30secs"))
									_Traitment.CancelableSleep(30000);
								}
							}
						}
						catch(Exception Ex)
						{
							if (!_Ended) 
							{
								_Logs.Error(Ex); 
								using(_Logs.Do("Attente 30secs"))
								_Traitment.CancelableSleep(30000);
							}
						}
					}
				}
				catch(CancelException)
				{
					_Logs.Info("Demande de fin de l'écoute IPS par un sous-système");
				}
				// Clearing the stop flag here lets a later Start run again; Stop's Join returns
				// only after this point.
				_Ended=false;
				_Thread=null; // last action
			});

			process.Name="IPS S->P";
			_Thread=process;
			process.Start();
		}

		public void Stop()
		{
			_Ended = true;
			Thread thread = _Thread; // le thread remet lui-même _Thread à null à sa fin
			if(thread == null)
				return;
			// Stop takes the shared client and clears the field, so the next _Listen builds a
			// fresh client.
			System.Net.WebClient webclient=_WebClient;
			_WebClient = null;
			if (webclient != null)
				webclient.CancelAsync();
			thread.Join();
		}
		#endregion

		#region Thread procedure

		void _Listen(string ConfirmTag)
		{
			if (_Ended) return;

			var webclient = _WebClient; // _WebClient may be set to null by another thread
			if (webclient == null)
			{
				webclient = new CookieAwareWebClient();
				webclient.Encoding = Encoding.UTF8;
				_WebClient = webclient;
			}
			try
			{
				// A null or empty tag means poll for data; any other tag is confirmed instead.
				if (ConfirmTag == null || ConfirmTag == "")
					using(_Logs.Do("Ecoute"))
					{
						string token = _Site.ComputeSignature(_Site.SignImportKey, "pop", "");
						// The request id grows on each poll, so the first poll sends rid=1 and the
						// next rid=2.
						_RequestId++;

						webclient.TimeOut = 30000;
						
						using(var StreamIn = new StringReader(webclient.DownloadString(string.Format("{0}?action=pop&protocol=2&pushMode=0&sdv={3}&token={2}&rid={1}", _Site.URL, _RequestId, token, LoadPack.ProductVersion.ToString()))))
						{
							_Logs.DoChange("Traitement des données importées");
							string Tag = Traitment(StreamIn);
							// A tag means data was imported. The recursive call confirms it, and
							// the loop in Start then polls again.
							if (Tag != "" && Tag != null) 
							{
								// Confirm && Listen for data up to date
								_Listen(Tag);
							}
						}
					}
				else 
					using(_Logs.Do("Validation"))
					{
						string Token = _Site.ComputeSignature(_Site.SignImportKey, "confirm", "");
						webclient.DownloadData(new Uri(string.Format("{0}?action=confirm&sdv={3}&tag={2}&token={1}", _Site.URL, Token, ConfirmTag, LoadPack.ProductVersion.ToString())));
					}
			}
			catch 
			{
				// Any failure discards the client, so the next attempt starts with a new one and
				// new cookies.
				_WebClient = null;
				throw;
			}
		}

		string Traitment(StringReader dataStream)
		{
			if (_Ended)
				return null;

			_Logs.DoChange("Importation données");

			// The first reply line, with leading dots removed, is the status, so "..OK" becomes
			// "OK".
			string Tag = dataStream.ReadLine().TrimStart('.');

			switch(Tag)
			{
				case "OK":
					// A second line of "0" means nothing to import. Otherwise the third line is
					// the new tag and the rest is the XML message.
					if (dataStream.ReadLine()!="0")
					{
						string newTag = dataStream.ReadLine();
						SOAPMsg soapmsg = SerializableXml<SOAPMsg>.LoadFromXML(dataStream);
						if (soapmsg == null)
							throw new Exception(LoadPack.Translate("Le message PUSH du site n'a pas pu être décodé !"));

						// Traitement de la requête
						var Reader = _ParentDaemon.SqlPool.GetConnection(_Traitment);
						try
						{					
							StringBuilder Result = new StringBuilder();

							foreach(SOAPRequest Req in soapmsg.Requests)
							{
								using(_Logs.DoAndLog("Importation de {0}", Req.HumanName().ToLower()))
								{
									Req.IsFromPush=true;
									Req.SetIdSite(_Site.NoSiSite);
									Req.Process(new ContexteReplicateur(_Traitment, _ParentDaemon.CreateEnvironment(_Traitment, Reader, "16384"), Reader), Result);
								}
							}
							// The tag is returned only after every request has run. A
							// CancelException is caught, so the method returns null and no confirm
							// follows.
							return newTag;
						}
						catch(CancelException)
						{
						}
						finally
						{
							_ParentDaemon.SqlPool.Delock(Reader);
						}
					}
					else 
					{
						_Logs.DoChange("attente données à importer");
						_Traitment.CancelableSleep(30000);
						break;
					}
					break;
				// KO and any unknown status raise a PushException carrying the rest of the reply,
				// which the loop in Start logs before waiting.
				case "KO":
					throw new ipsPushToServer.PushException(Tag, dataStream.ReadToEnd());
				case "NEW CHALLENGE":
					// The rest of the reply goes to ChangeImportKey, and null is returned, so
					// nothing is confirmed.
					_Site.ChangeImportKey(dataStream.ReadToEnd());
					break;
				default:
					throw new ipsPushToServer.PushException(Tag, dataStream.ReadToEnd());
				case "CONFIRMED":
					break;
			}
			return null;
		}
		#endregion
	}
}
