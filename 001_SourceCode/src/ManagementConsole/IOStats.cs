/*
 * Keeps byte counters for reads and writes, grouped by LinkType value and by listen address, and
 * derives snapshots and differences from them. Copy takes a point-in-time snapshot, and the minus
 * operator subtracts an older snapshot from a newer one to give the traffic in between. Reset
 * zeroes the counters in place and records the new start time in DrainSince.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace EmbeddedHttpServer.Core
{
	/// <summary>
	/// Représente un ensemble de statistiques d'entrées sorties.
	/// Dans le cas d'un comptage par liaison.
	/// </summary>
	public class IOStats
	{
		internal long _Readed;
		internal long _Written;

		public long Readed
		{ get { return _Readed; } }
		public long Written
		{ get { return _Written; } }

		public IOStats() { }

		public void Reset()
		{
			// Reset and Copy take the instance lock while touching both counters; the arithmetic
			// operators read them without locking.
			lock (this)
			{
				_Readed = _Written = 0;
			}
		}

		public IOStats Copy()
		{
			IOStats ret = new IOStats();

			lock (this)
			{
				ret._Readed = _Readed;
				ret._Written = _Written;
			}

			return ret;
		}

		public static IOStats operator +(IOStats s1, IOStats s2)
		{
			return new IOStats() { _Readed = s1._Readed + s2._Readed, _Written = s1._Written + s2._Written };
		}

		public static IOStats operator -(IOStats s1, IOStats s2)
		{
			return new IOStats() { _Readed = s1._Readed - s2._Readed, _Written = s1._Written - s2._Written };
		}

		/// <summary>
		/// Uses decimal steps and strict comparisons, so 1500000 gives 1.50MB while exactly 1000
		/// stays 1000.00B.
		/// </summary>
		public string Format(long amount)
		{
			if (amount > 1000000000)
				return string.Format("{0:F2}GB", amount / 1000000000d);
			else if (amount > 1000000)
				return string.Format("{0:F2}MB", amount / 1000000d);
			else if (amount > 1000)
				return string.Format("{0:F2}KB", amount / 1000d);
			else
				return string.Format("{0:F2}B", amount);
		}

		public override string ToString()
		{
			return string.Format("R: {0}, W: {1}", Format(_Readed), Format(_Written));
		}

	}


	/// <summary>
	/// Représente une colection de IOStats.
	/// </summary>
	public class IOStatsCollection
	{
		private static int NbLinkTypes = Enum.GetValues(typeof(LinkType)).Length;

		private ConcurrentDictionary<ListenAddressDirective, IOStats> _StatsPerBinding = new ConcurrentDictionary<ListenAddressDirective, IOStats>();

		private readonly IOStats[] _StatsPerLinkType;


		private DateTime _DrainSince = DateTime.UtcNow;

		public DateTime DrainSince
		{ get { return _DrainSince; } }

		private DateTime _CopiedSince = DateTime.UtcNow;
		/// <summary>
		/// Date d'instanciation de cet objet.
		/// Le dit retourné ne correspait donc pas à une durée de stockage.
		/// </summary>
		public DateTime CopiedSince
		{ get { return _CopiedSince; } }


		public IOStats this[ListenAddressDirective index]
		{
			get
			{
				IOStats ret;
				if (_StatsPerBinding.TryGetValue(index, out ret))
					return ret;

				return null;
			}
		}

		public ListenAddressDirective[] ListenAddresses
		{
			get
			{
				return _StatsPerBinding.Keys.ToArray();
			}
		}


		/// <summary>
		/// The array is indexed by the enum's integer value, so each LinkType must map to a value
		/// from 0 up to the member count minus one.
		/// </summary>
		public IOStats this[LinkType index]
		{
			get
			{
				return _StatsPerLinkType[(int)index];
			}
		}


		/// <summary>
		/// With dontInitialize the per-link-type slots stay null; only the minus operator and Copy
		/// use that, and they fill every slot themselves.
		/// </summary>
		public IOStatsCollection(bool dontInitialize=false)
		{
			_StatsPerLinkType = new IOStats[NbLinkTypes];

			if (!dontInitialize)
				for (int i = 0; i < _StatsPerLinkType.Length; i++)
					_StatsPerLinkType[i] = new IOStats();
		}

		/// <summary>
		/// GetOrAdd returns the single stored IOStats for the address even when two threads race to
		/// create it.
		/// </summary>
		public IOStats GetOrCreateForLAD(ListenAddressDirective lad)
		{
			return _StatsPerBinding.GetOrAdd(lad, (nlad)=>new IOStats());
		}

		public void Reset()
		{
			_DrainSince = DateTime.UtcNow;
			for (int i = 0; i < _StatsPerLinkType.Length; i++)
				_StatsPerLinkType[i].Reset();
			foreach (var kv in _StatsPerBinding)
				kv.Value.Reset();
		}

		/// <summary>
		/// Retourne une IOStatsCollection avec les statistiques calculés comme suit :
		/// c1 - c2
		/// </summary>
		public static IOStatsCollection operator -(IOStatsCollection c1, IOStatsCollection c2)
		{
			IOStatsCollection ret = new IOStatsCollection(true);

			for (int j = 0; j < c1._StatsPerLinkType.Length; j++)
				ret._StatsPerLinkType[j] = c1._StatsPerLinkType[j] - c2._StatsPerLinkType[j];

			foreach (var kv in c1._StatsPerBinding)
				if (c2._StatsPerBinding.ContainsKey(kv.Key))
					ret._StatsPerBinding.TryAdd(kv.Key, kv.Value - c2._StatsPerBinding[kv.Key]);
				else
					ret._StatsPerBinding.TryAdd(kv.Key, kv.Value.Copy());

			return ret;
		}

		/// <summary>
		/// Retourne une copie de cette collection.
		/// </summary>
		public IOStatsCollection Copy()
		{
			IOStatsCollection ret = new IOStatsCollection(true);

			ret._DrainSince = this._DrainSince;
			ret._CopiedSince = DateTime.UtcNow;

			for (int j = 0; j < _StatsPerLinkType.Length; j++)
				ret._StatsPerLinkType[j] = _StatsPerLinkType[j].Copy();

			foreach (var kv in _StatsPerBinding)
				ret._StatsPerBinding.TryAdd(kv.Key, kv.Value.Copy());

			return ret;
		}


	}
}
