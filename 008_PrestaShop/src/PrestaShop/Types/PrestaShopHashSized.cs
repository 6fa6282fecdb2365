using System.Security.Cryptography;
using System.Text;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// représentation d'un hash sha1
	/// utilisé pour l'accès rapide
	/// </summary>
	public class HashSized {

		/// <summary>
		/// Length counts the bytes fed in. IsEquals compares it before the hash bytes.
		/// </summary>
		public long Length = 0;
		public byte[] Hash = null; // on n a pas toujours un hash complet...
		private SHA1 hashAlg = null;

		public HashSized() {
		}

		/// <summary>
		/// constructeur qui a partire d'une string calcule et finalise le hash
		/// </summary>
		/// <param name="data">les données</param>
		public static HashSized FromString(string data) {
			HashSized ret = new HashSized();
			ret.Add(data);
			ret.Finish();
			return ret;
		} // FromString

		/// <summary>
		/// Null is ignored. The first Add after creation or Finish starts a new SHA1 and resets
		/// Length.
		/// </summary>
		public void Add(byte[] data) {
			if (data == null)
				return;
			if (this.hashAlg == null) {
				this.hashAlg = new SHA1Managed();
				this.Length = 0;
			}
			this.Length += data.Length;
			hashAlg.TransformBlock(data, 0, data.Length, data, 0);
		}

		/// <summary>
		/// An empty string adds nothing, and no separator is inserted. So "ab"+"c" and "a"+"bc"
		/// both give 3 bytes and the same hash.
		/// </summary>
		public void Add(string data) {
			if (data == null || data == "")
				return;
			Add(Encoding.UTF8.GetBytes(data));
		}

		/// <summary>
		/// Finish with nothing added still gives the SHA1 of empty input with Length 0. Afterwards,
		/// the next Add starts a fresh hash.
		/// </summary>
		public void Finish() {
			if (this.hashAlg == null) {
				this.hashAlg = new SHA1Managed();
				this.Length = 0;
			}
			hashAlg.TransformFinalBlock(new byte[0], 0, 0);
			this.Hash = this.hashAlg.Hash;
			this.hashAlg = null; // on ne veux plus pouvoir modifier le finish est fait y a plus qu'a recommencer
		}

		/// <summary>
		/// tests si deux hashs sont égaux, on se base que tu les deux hashs ont *exactement* les mêmes données et la même taille
		/// </summary>
		/// <param name="obj">objet avec qui on compare</param>
		/// <returns>vrai si les objets sont égaux</returns>
		public bool IsEquals(object obj) {
			// Two unfinished hashes (Hash null) with the same Length compare equal.
			HashSized other = obj as HashSized;
			if (other == null)
				return false;

			if (other.Length != this.Length)
				return false;

			byte[] thisHash = this.Hash;
			byte[] otherHash = other.Hash;
			if (thisHash == null && otherHash == null)
				return true;
			if (thisHash == null || otherHash == null)
				return false;
			if (thisHash.Length != otherHash.Length)
				return false;
			for (int i = 0; i < thisHash.Length; i++) {
				if (thisHash[i] != otherHash[i])
					return false;
			}

			return true;
		}
	}

}
