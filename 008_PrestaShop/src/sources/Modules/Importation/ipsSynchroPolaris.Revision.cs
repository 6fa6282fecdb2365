/*
 * Holds a revision tag as a tick count plus an id, written "ticks-id", or "0" when empty; ordering
 * is by ticks, then by id.
 */
using System;
using TemplateObjet;
using logger;

namespace sydaZo.GARLEVEX
{
	#region Revision

	/// <summary>
	/// Revision / Tag
	/// </summary>
	public struct ipsRevision : IComparable
	{
		public static readonly ipsRevision Empty=new ipsRevision((string)null);

		#region Variables
		public long Ticks;
		public string Id;
		#endregion

		#region Specs
		public bool IsEmpty { get { return Ticks == 0 && Id == "0"; } }
		public string Tag { get { return IsEmpty ? "0" : Ticks.ToString() + "-" + Id; } }
		public DateTime Date { get { return new DateTime(Ticks); } }
		public string SQLDate { get { return Date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF"); } }
		#endregion

		public ipsRevision(DateTime dateTime, string id)
		{	
			Ticks = dateTime.Ticks;
			Id = id;
		}

		public ipsRevision(string tag)
		{
			Ticks = 0;
			Id = "0";
			if (tag != null && tag != "")
			{
				// "637000-42" splits at the first dash into Ticks 637000 and Id "42". An
				// unparsable prefix leaves Ticks at 0.
				int nPos = tag.IndexOf('-');
				// A dash at position 0, or no dash at all, leaves the empty revision.
				if (nPos > 0)
				{
					Int64.TryParse(tag.Substring(0, nPos), out Ticks);
					Id = tag.Substring(nPos + 1);
				}
			}
		}

		#region Interfaces

		public int CompareTo(object obj)
		{
			var r2 = (ipsRevision) obj;
			if (r2.Ticks > Ticks)
				return -1;
			if (r2.Ticks < Ticks)
				return 1;
			// With equal ticks, ids compare as strings, so "10" sorts before "9".
			return Id.CompareTo(r2.Id);
		}

		public override string ToString()
		{
			return String.Format("{0}//{1}", Date.ToString("r"), Id);
		}
		#endregion

	}
	#endregion
}
