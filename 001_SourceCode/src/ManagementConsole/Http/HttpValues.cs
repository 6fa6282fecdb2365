/*
 * Holds string key/value pairs decoded from a query string, a form-encoded body or cookie pairs,
 * and creates the dictionary only when the first pair arrives. Every source goes through
 * GetFromString, so a repeated key keeps its last value. Lookups and enumeration on an empty set
 * give null or nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace EmbeddedHttpServer.Core
{
	/// <summary>
	/// Représente un ensemble de paire clé/valeur,
	/// Collection immutable.
	/// </summary>
	public class HttpValues : IEnumerable<KeyValuePair<String,String>>
	{
		private static char[] _Separator = new char[] { '=' };

		private Dictionary<String, String> _Values = null;


		public int Count
		{ 
			get
			{
				if (_Values == null)
					return 0;
				return _Values.Count;
			}
		}

		public String this[string key]
		{
			get
			{
				if (_Values == null)
					return null;
				if (!_Values.ContainsKey(key))
					return null;
				return _Values[key];
			}
		}


		/// <summary>
		/// Reads the query string first and a form-encoded body second, so body values replace
		/// query values that have the same key. Returns true only when the body was read, and
		/// disposing the reader closes ContentStream.
		/// </summary>
		internal bool GetFromRequest(HttpRequest request)
		{
			if (request.URI.Query != "")
			{
				if (_Values == null)
					_Values = new Dictionary<string, string>();

				foreach (string query in request.URI.Query.Substring(1).Split('&'))
				{
					GetFromString(query);
				}
			}

			if (request.ContentType == "application/x-www-form-urlencoded")
			{
				Stream s = request.ContentStream;
				if (s != null)
				{
					if (_Values == null)
						_Values = new Dictionary<string, string>();

					using (var r = new StreamReader(s, Encoding.ASCII))
					{
						while (!r.EndOfStream)
						{
							foreach (string pair in r.ReadLine().Split('&'))
								GetFromString(pair);
						}
					}

					return true;
				}
			}

			return false;
		}


		internal void GetFromCookieString(string str)
		{
			if (_Values == null)
				_Values = new Dictionary<string, string>();

			GetFromString(str);
		}


		/// <summary>
		/// Splits at the first '=' and URL-decodes both sides, so a%20b=c+d gives key "a b" and
		/// value "c d", while a bare name gets an empty value.
		/// </summary>
		private void GetFromString(String str)
		{
			str = str.Trim();

			if (str == "")
				return;

			string[] parts = str.Split(_Separator, 2);
			String key = HttpUtility.UrlDecode(parts[0]);
			var val = "";
			if (parts.Length > 1)
				val = HttpUtility.UrlDecode(parts[1]);

			if (!_Values.ContainsKey(key))
				_Values.Add(key, val);
			else
				_Values[key] = val;
		}

		public IEnumerator<KeyValuePair<String, String>> GetEnumerator()
		{
			if (_Values == null)
				return ((IEnumerable<KeyValuePair<String, String>>)new KeyValuePair<String,String>[]{ }).GetEnumerator();
			return _Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			if (_Values == null)
				return ((IEnumerable<KeyValuePair<String, String>>)new KeyValuePair<String, String>[] { }).GetEnumerator();
			return _Values.GetEnumerator();
		}
	}

}
