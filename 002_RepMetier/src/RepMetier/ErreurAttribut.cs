/*
 * Attaches a table of numbered error messages to a method and turns an error number into readable
 * text. Return reads these attributes from the ListCheckData method of the CMetier's runtime type.
 * It formats the type name, the number and the matching text, and falls back to an unknown-error
 * message.
 */
using System;
using System.Collections.Generic;

namespace RepMetier {
	[AttributeUsage(AttributeTargets.Method)]
	public class ErreurAttribut : Attribute {
		private Dictionary<int, string> _DErr = new Dictionary<int, string>();

		public ErreurAttribut(string ListeErreur)
			: base() {
			foreach (string S in ListeErreur.Split('\n')) {
				// Only the first colon splits a line, so "3: a: b" maps 3 to "a: b". Lines without
				// a colon are skipped, a repeated number keeps its first text, and a non-numeric
				// prefix makes Convert.ToInt32 throw.
				string[] L = S.Split(new char[] { ':' }, 2);
				if (L.Length > 1 && !_DErr.ContainsKey(Convert.ToInt32(L[0].Trim()))) {
						_DErr.Add(Convert.ToInt32(L[0].Trim()), L[1].Trim());
				}
			}
		}

		public ErreurAttribut() {
		}

		public bool IsErreurExiste(int Erreur) {
			return _DErr.ContainsKey(Erreur);
		}

		public string Decriptions(int Erreur) {
			return _DErr.ContainsKey(Erreur) ? _DErr[Erreur] : LoadResources.LoadPack.StringFormat("Erreur inconne : {0}", Erreur);
		}

		public static string Return(CMetier CMetier, int Erreur) {
			try {
				Type T = CMetier.GetType();
				object[] Ti = T.GetMethod("ListCheckData").GetCustomAttributes(typeof(ErreurAttribut), false);
				foreach (ErreurAttribut At in Ti) {
					if (At.IsErreurExiste(Erreur)) {
						return string.Format("{0} : {1} {2}", T.Name, Erreur, At.Decriptions(Erreur));
					}
				}
				return string.Format("{0} : {1} {2}", T.Name, Erreur, LoadResources.LoadPack.StringFormat("Erreur inconne"));
			} catch {
				return string.Format("{0} : {1} {2}", CMetier.ToString(), Erreur, LoadResources.LoadPack.StringFormat("Erreur inconne"));
			}
		}
	}
}
