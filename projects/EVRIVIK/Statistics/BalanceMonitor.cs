using System;
using System.Collections.Generic;
using System.Linq;

using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.Statistics
{
	/// <summary>
	/// We will be storing balance monitoring entries in a sparse array,
	/// to avoid allocation space per millisecond, but still guarantee
	/// order of transactions, and the preservation of the state
	/// for later consumption.
	/// </summary>
	public class BalanceMonitor<TBalance> where TBalance: IComparable, IConvertible
	{
		/// <summary>
		/// This is the baseline for our aggregations. Conversion to slots is O(1)
		/// </summary>
		private DateTime m_tsStart;
		/// <summary>
		/// The width of slot (in msec) is not allowed go beyond 2^31
		/// </summary>
		private int		m_TimeSlotWidth;


		private SparseArray<Entry> m_Container = new SparseArray<Entry>();

		/// <summary>
		/// To convert an event to a time unit we only need a subtraction, and 
		/// division
		/// </summary>
		private long _CurrentSlot() { return Slot(DateTime.Now); }
		/// <summary>
		/// Truncates toward zero, so a time before the start that is less than one slot away still
		/// maps to slot 0. With a 60000 msec width, 90000 msec after the start gives slot 1.
		/// </summary>
		public long Slot(DateTime t) { return (long)(t - m_tsStart).TotalMilliseconds / m_TimeSlotWidth; }
		/// <summary>
		/// The width times the unit is computed in long, because timeUnit is long, so large unit
		/// counts do not wrap. Unit 3 at a 60000 msec width is start plus 180000 msec.
		/// </summary>
		public DateTime TimeOfUnit(long timeUnit) { return m_tsStart.AddMilliseconds(m_TimeSlotWidth * timeUnit); }

		#region - - - - - - - - - - - - - Convenient factory methods - - - - - - - - - - - - -

		public static BalanceMonitor<TBalance> SetupDaily(int days = 1)
		{
			return SetupDaily(DateTime.Now, days);
		}
		public static BalanceMonitor<TBalance> SetupDaily(DateTime dtStart, int days = 1)
		{
			// The cast to long comes first so that the product can reach the range check in the
			// constructor rather than wrapping. 25 days is 2160000000 msec, which is over
			// Int32.MaxValue and gets rejected.
			return new BalanceMonitor<TBalance>(dtStart, (long)days * 24 * 3600 * 1000, 'd');
		}
		public static BalanceMonitor<TBalance> SetupHourly(int hours = 1)
		{
			return SetupHourly(DateTime.Now, hours);
		}
		public static BalanceMonitor<TBalance> SetupHourly(DateTime dtStart, int hours = 1)
		{
			// This product is int arithmetic and is never checked against the limit. Keep hours
			// small enough that hours * 3600000 fits in an int.
			return new BalanceMonitor<TBalance>(dtStart, hours * 3600 * 1000, 'h');
		}
		public static BalanceMonitor<TBalance> SetupPerMinute(int minutes = 1)
		{
			return SetupPerMinute(DateTime.Now, minutes);
		}
		public static BalanceMonitor<TBalance> SetupPerMinute(DateTime dtStart, int minutes = 1)
		{
			return new BalanceMonitor<TBalance>(dtStart, minutes * 60 * 1000, 'm');
		}
		public static BalanceMonitor<TBalance> SetupPerSecond(int seconds = 1)
		{
			return SetupPerSecond(DateTime.Now, seconds);
		}
		public static BalanceMonitor<TBalance> SetupPerSecond(DateTime dtStart, int seconds = 1)
		{
			return new BalanceMonitor<TBalance>(dtStart, seconds * 1000, 's');
		}
		public static BalanceMonitor<TBalance> Setup(int slotWidthMsec, char timeAlignment)
		{
			return Setup(DateTime.Now, slotWidthMsec, timeAlignment);
		}
		public static BalanceMonitor<TBalance> Setup(DateTime dtStart, int slotWidthMsec, char timeAlignment)
		{
			return new BalanceMonitor<TBalance>(dtStart, slotWidthMsec, timeAlignment);
		}

		#endregion - - - - - - - - - - - - - Convenient factory methods - - - - - - - - - - - - -

		/// <summary>
		/// The width is taken as long only so the day factory can be range checked. It is stored as
		/// int and used as a divisor, so it must be positive.
		/// </summary>
		private BalanceMonitor(DateTime dtStartTime, long slotWidthMsec, char timeAlignment)
		{
			if (slotWidthMsec > Int32.MaxValue)
				throw new ArgumentOutOfRangeException("The slot width cannot exceed int32 max of milliseconds");

			m_TimeSlotWidth = (int)slotWidthMsec;
			// Slot boundaries are measured from the aligned start, not from the raw start time
			// passed in.
			m_tsStart = dtStartTime.Align(timeAlignment);

		}

		public void PostBalanceUpdate(TBalance balance)
		{
			PostBalanceUpdate(DateTime.Now, balance);
		}

		public void PostBalanceUpdate(DateTime asOfTS, TBalance balance)
		{
			long nUnitIndex = Slot(asOfTS);

			// Updates that fall before the start slot are dropped without any error.
			if (nUnitIndex < 0)
				return;

			SparseArray<Entry>.Entry nextAssignment = m_Container.GetEntryForUpdate(nUnitIndex);

			// This branch runs only for the first update in a slot. Later updates to the same slot
			// go straight to PostBalance.
			if (nextAssignment.IsAssigned == false)
			{
				TBalance balanceToCarry = default(TBalance);

				//In case it is not an event of the new slot,
				//and the balance is already set for next slot
				//this event belongs too, tie up values of the older entry

				if (nextAssignment.KnownPriorValue != null)
				{
					// The earlier slot is closed out before its balance is carried forward, so its
					// time-weighted stats cover the full slot width.
					nextAssignment.KnownPriorValue.FinishUp(m_TimeSlotWidth);

					//If balance is valid and less than for the 
					//previous entries, we need to fill up 
					//We allow for a negative balance though....
					if (nextAssignment.KnownPriorValue.HasBalance)
					{
						// Slots skipped with no updates get the last balance, so the history has
						// no gaps. An index difference of 1 means the slots are adjacent and
						// nothing needs filling.
						if (nextAssignment.Index - nextAssignment.KnownPriorIndex > 1)
						{
							Entry fillEntry = new Entry(nextAssignment.KnownPriorValue.EndBalance);
							m_Container.FillGap(nextAssignment, fillEntry);
						}

						// Only a positive balance is carried into the new slot. A zero or negative
						// prior balance starts the slot from default(TBalance).
						balanceToCarry = nextAssignment.KnownPriorValue.EndBalance;
					}
				}

				nextAssignment.Value.Init(TimeOfUnit(nUnitIndex), balanceToCarry);
			}

			// Padding is on for updates in the current slot, so the time since the last transaction
			// is weighted into the stats before the new value is added.
			nextAssignment.Value.PostBalance(balance, nUnitIndex == _CurrentSlot());
		}

		public TBalance GetCurrentBalance()
		{
			// If the current slot has no update, the balance comes from the nearest earlier slot
			// that has an entry.
			Entry latestSlot = m_Container.Get(_CurrentSlot(), SparseArray<Entry>.AbsentValueBehavior.KnownPrior);

			if (latestSlot != null)
				return latestSlot.EndBalance;

			return default(TBalance);
		}

		public Entry Get(DateTime ts) { return Get(Slot(ts)); }
		public Entry Get(long timeUnit) { return m_Container.Get(timeUnit); }

		/// <summary>
		/// Allow monitoring of balances to cease
		/// </summary>
		/// <param name="terminateBalance"></param>
		public void PauseMonitoring(bool terminateBalance = true)
		{
			// A result of -1 means nothing has been recorded before the current slot, so there is
			// nothing to finish up.
			long lastUnitWithEntry = m_Container.GetKnownPriorIndex(_CurrentSlot());

			if (lastUnitWithEntry != -1)
			{
				Entry knownPriorEntry = m_Container[lastUnitWithEntry];

				knownPriorEntry.FinishUp(m_TimeSlotWidth);

				if (terminateBalance && knownPriorEntry.HasBalance)
				{
					Entry balanceTerminationEntry = new Entry();

					// A terminating entry goes into the next slot and drops the balance to
					// default. This ends any burst at that slot.
					balanceTerminationEntry.Init(TimeOfUnit(lastUnitWithEntry + 1), knownPriorEntry.EndBalance);
					// Padding is off because the entry was built in place and no real time has
					// passed for it.
					balanceTerminationEntry.PostBalance(default(TBalance), false);
					balanceTerminationEntry.FinishUp(m_TimeSlotWidth);

					m_Container.Set(lastUnitWithEntry + 1, balanceTerminationEntry);
				}


			}
		}

		/// <summary>
		/// Aggregated by time units
		/// </summary>
		public ListDictionary<long, Entry> GetByTimeRange()
		{
			long firstIdx, lastIdx; m_Container.GetKnownRange(out firstIdx, out lastIdx);

			// The range begins at unit 0 rather than firstIdx, so the result always starts from
			// the monitor's start slot.
			return m_Container.GetRange(0, lastIdx);
		}

		public ListDictionary<long, Entry> GetByTimeRange(long beginUnit, long endUnit)
		{
			return m_Container.GetRange(beginUnit, endUnit);
		}

		public ListDictionary<long, Entry> GetByTimeRange(DateTime tsBegin, DateTime tsEnd)
		{
			return m_Container.GetRange(Slot(tsBegin), Slot(tsEnd));
		}

		public BurstOfActivity GetBurstOfActivity(DateTime tsAroundTime) { return GetBurstOfActivity(Slot(tsAroundTime)); }
		public BurstOfActivity GetBurstOfActivity(long aroundTimeUnit)
		{
			ListDictionary<long, Entry> container = new ListDictionary<long, Entry>();

			Entry seed = m_Container.Get(aroundTimeUnit);

			//The seed entry has to have a positive balance for a burst
			if (seed.HasBalance == false)
				return null;

			long minKnownTimeUnit, maxKnownTimeUnit; m_Container.GetKnownRange(out minKnownTimeUnit, out maxKnownTimeUnit);

			if (minKnownTimeUnit == -1)  // Out of range...
				return null;

			//lookback...
			{
				List<Entry> lookbackEntries = new List<Entry>();
				long lookbackUnitForward;

				// Walks backward until it reaches the first inactive slot or unit 0. The entries
				// are collected newest first and reversed below, so the keys go into the result in
				// ascending order.
				for (lookbackUnitForward = aroundTimeUnit - 1; lookbackUnitForward >= 0; lookbackUnitForward--)
				{
					Entry lookbackEntry = m_Container.Get(lookbackUnitForward);
					if (lookbackEntry.IsActive == false)
						break;

					lookbackEntries.Add(lookbackEntry);
				}

				lookbackEntries.Reverse();

				for(int i = 0; i < lookbackEntries.Count; i++)
					container.Add(aroundTimeUnit - lookbackEntries.Count + i, lookbackEntries[i]);
			}

			container.Add(aroundTimeUnit, seed);

			//lookstream...
			foreach (KeyValuePair<long, Entry> entryInTime in m_Container.EnumerateRange(aroundTimeUnit + 1, maxKnownTimeUnit))
			{
				if (entryInTime.Value.IsActive == false)
					break;

				container.Add(entryInTime.Key, entryInTime.Value);
			}

			IEnumerable<long> slots = container.KeysAsAdded;

			return new BurstOfActivity
			{
				m_Parent = this,
				ActiveEntries = container,
				InitialSlot = slots.First(),
				LastSlot = slots.Last()
			};
		}

		public IEnumerable<BurstOfActivity> EnumerateBurstsOfActivity()
		{
			return new BurstsEnumerableImpl(this);
		}

		#region - - - - - - - - - - - - - - - -  Download all bursts into list - - - - - - - - - - - - - - -

		/// <summary>
		/// Download requests are to be classified as 'bulks' based on whether 
		/// initial points of SDP are achieved before the download completes.
		/// In other words, group non-zero positive balances wherever they occur.
		/// </summary>
		public List<BurstOfActivity> GroupActivitiesInBursts()
		{
			return new List<BurstOfActivity>(EnumerateBurstsOfActivity());
		}

		#endregion - - - - - - - - - - - - - - - -  Download all bursts into list - - - - - - - - - - - - - - -

		#region - - - - - - - - - - - - - - - - - - - -  public class Entry - - - - - - - - - - - - - - - - - -

		/// <summary>
		/// It is important to note that we keep balance as a value, but the number of transactions
		/// as raw ints. However, no one needs more than 2G transactions per millisecond... Or do we?
		/// </summary>
		public class Entry
		{
			private int    m_Transactions;

			private int    m_Additions;
			private int    m_Reductions;
			private TBalance m_BeginBalance;    //The balance is deferred. We centralize storage
			private DateTime m_tsSlotBegin = DateTime.MinValue;

			private DateTime m_tsLastTransaction = DateTime.MinValue;

			private AggregatedValue<TBalance> m_Av = new AggregatedValue<TBalance>();

			public Entry() { }

			public Entry(TBalance balance)
			{
				m_BeginBalance = balance;
				m_Av.Add(m_BeginBalance);
			}
			
			public void Init(DateTime tsSlot, TBalance balance)
			{
				m_BeginBalance = balance;
				m_Av.Add(m_BeginBalance);
				m_tsSlotBegin = tsSlot;
				m_tsLastTransaction = m_tsSlotBegin;
			}

			public TBalance BeginBalance { get { return m_BeginBalance; } }

			/// <summary>
			/// The last observed balance. Only last added value is to accounted for
			/// </summary>
			public TBalance EndBalance { get { return IsTransactionLess ? m_BeginBalance : m_Av.LastValue; }}
			/// <summary>
			/// A balance has to be strictly positive to count. Zero and negative balances count as
			/// no balance.
			/// </summary>
			public bool HasBalance { get { var bal = EndBalance; return bal.CompareTo(default(TBalance)) > 0; } }
			/// <summary>
			/// A slot is active if it holds a positive balance, or if it had any transaction, even
			/// one that brought the balance down to zero.
			/// </summary>
			public bool IsActive { get { return HasBalance || IsTransactionLess == false; } }

			/// <summary>
			/// Stats is aggregted over the collection of balance values.
			/// NOTE: unless PostBalance(..., true) is used for this entry, statistics
			/// are not weighted (by time) and are likely to be biased.
			/// </summary>
			public AggregatedValue<TBalance> Stats { get { return m_Av; } }

			public int TransactionsCount { get { return m_Transactions; } }
			public int NumberOfBalanceIncreases { get { return m_Additions; } }
			public int NumberOfBalanceDecreases { get { return m_Reductions; } }

			public bool IsTransactionLess { get { return m_Transactions == 0; } }

			public void PostBalance(TBalance balance, bool padLastValue)
			{
				if (m_tsLastTransaction == DateTime.MinValue)
					throw new InvalidOperationException("Entry is not initialized for modifications");


				if (padLastValue)
				{
					DateTime tsNow = DateTime.Now;

				    // One msec is taken off, probably because the Add below puts in one more
				    // sample for the new value. Anything under a msec is dropped.
				    int fillMsec = (int)((tsNow - m_tsLastTransaction).TotalMilliseconds - 1);

					if (fillMsec > 0) // less than 1 msec will be accounted for as
									  //loss of precision because of division	
						m_Av.Add(m_Av.LastValue, fillMsec);

					m_tsLastTransaction = tsNow;
				}

				// Increases and decreases are judged against the last aggregated value, and that
				// may be the padded carry value. An equal balance counts as neither.
				int compareResult = m_Av.LastValue.CompareTo(balance);

				if (compareResult > 0)
					m_Reductions++;
				else
				if (compareResult < 0)
					m_Additions++;

				m_Av.Add(balance);

				m_Transactions++;
			}

			public void FinishUp(int slotWidthMsec)
			{
				// In the balance monitor any balance that is not exercised
				// for the duration of the slot is back-filled. We do not
				// allow for quantum leaps in balance without supplying
				// an update to the monitor. If the balance was not updated
				// it has been the latest recorded balance for consecutive
				// subsequent time slots, and its VALUE is as it was carried
				// from the previous time slot.

				if (IsTransactionLess)
					return;

				// Treats the number of aggregated samples as msec already covered and fills the
				// rest up to the slot width. If a slot already holds more samples than its width,
				// nothing is added.
				int fillMsec = slotWidthMsec - m_Av.Count;

				if (fillMsec > 0)
					m_Av.Add(m_Av.LastValue, fillMsec);
			}

		}

		#endregion - - - - - - - - - - - - - - - - - - - -  public class Entry - - - - - - - - - - - - - - - - - -

		public class BurstOfActivity
		{
			internal BalanceMonitor<TBalance> m_Parent;

			public long InitialSlot { get; internal set; }
			public long LastSlot { get; internal set; }

			public DateTime BeginningOfBurst { get { return m_Parent.TimeOfUnit(InitialSlot); } }
			public DateTime EndOfBurst { get { return m_Parent.TimeOfUnit(LastSlot); } }

			public ListDictionary<long, Entry> ActiveEntries { get; internal set; }

			public ListDictionary<DateTime, Entry> GetTimedEntries()
			{
				ListDictionary<DateTime, Entry> timedEntries = new ListDictionary<DateTime, Entry>();

				foreach(long slot in ActiveEntries.KeysAsAdded)
					timedEntries.Add(m_Parent.TimeOfUnit(slot), ActiveEntries[slot]);

				return timedEntries;
			}
		}

		#region - - - - - - - - - - - - - -  Enumerating Bursts of Activity - - - - - - - - - - - - - - - -

		private class BurstsEnumerator : IEnumerator<BurstOfActivity>
		{
			private BalanceMonitor<TBalance> m_Parent;
			private BurstOfActivity m_Current;

			private IEnumerator<KeyValuePair<long, Entry>> m_SparseArrayEnumerator;
			private bool m_HasReachedEnd;

			internal BurstsEnumerator(BalanceMonitor<TBalance> parent)
			{
				m_Parent = parent;

				long firstIdx, lastIdx; m_Parent.m_Container.GetKnownRange(out firstIdx, out lastIdx);

				// A last index below 0, which means -1 for an empty container, gives no
				// bursts at all.
				if (lastIdx >= 0)
				{
					IEnumerable<KeyValuePair<long, Entry>> rangeEnumerable = m_Parent.m_Container.EnumerateRange(0, lastIdx);
					m_SparseArrayEnumerator = rangeEnumerable.GetEnumerator();
				}
			}


			public BurstOfActivity Current { get { return m_Current; } }

			object System.Collections.IEnumerator.Current { get { return m_Current; } }

			public void Dispose()
			{
				if (m_SparseArrayEnumerator != null)
				{
					m_SparseArrayEnumerator.Dispose();
					m_SparseArrayEnumerator = null;
				}
			}	

			public bool MoveNext()
			{
				if (m_SparseArrayEnumerator == null)
					return false;

				if (m_HasReachedEnd)
					return false;

				// Each call begins a new burst. The inactive slot that closed the previous one has
				// already been used up.
				m_Current = null;

				while (m_SparseArrayEnumerator.MoveNext())
				{
					KeyValuePair<long, Entry> nextAssigned = m_SparseArrayEnumerator.Current;

					if (nextAssigned.Value.IsActive)
					{
						//This point can be expected to be either the beginning of the burst
						//or a point within a burst after bursting time point.

						//If beginning of burst, initialize the burst entry
						//Whether fresh out the gate, or driven by
						//post BURST completion...
						if (m_Current == null)
						{
							m_Current = new BurstOfActivity();
							m_Current.m_Parent = m_Parent;
							m_Current.ActiveEntries = new ListDictionary<long,Entry>();
							m_Current.InitialSlot = nextAssigned.Key;
						}

						//Almost always will be rewriting the previous time unit
						m_Current.LastSlot = nextAssigned.Key;

						//Every time update the items.. It is also true at BOB
						m_Current.ActiveEntries.Add(nextAssigned.Key, nextAssigned.Value);
					}
					else
					{
						//This point is inactive, and beginning of burst has not been recorded
						//Since we have to always be prepared for a burst, we don't need to do anything

						if (m_Current != null)
						{
							//this point is inactive, has been preceeded by activity and as such
							//signifies the end of the burst. We are terminated the current enumeration
							//but only one burst at a time

							return true;
						}
					}
				} //while

				// Reaching the end of the range wraps up any burst still open, so a final burst
				// with no inactive slot after it is still returned.
				m_HasReachedEnd = true;

				return m_Current != null;
			}

			public void Reset()
			{
				if (m_SparseArrayEnumerator != null)
				{
					m_SparseArrayEnumerator.Reset();
					// m_HasReachedEnd is not cleared here.
					m_Current = null;
				}
			}
		}

		private class BurstsEnumerableImpl : IEnumerable<BurstOfActivity>
		{
			BalanceMonitor<TBalance> m_Parent;

			internal BurstsEnumerableImpl(BalanceMonitor<TBalance> parent)
			{
				m_Parent = parent;
			}

			public IEnumerator<BurstOfActivity> GetEnumerator()
			{
				return new BurstsEnumerator(m_Parent);
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return new BurstsEnumerator(m_Parent);
			}
		}
		#endregion - - - - - - - - - - - - - -  Enumerating Bursts of Activity - - - - - - - - - - - - - - - -
	}
}
