/*
 * Provides fixed priority weight tables, a composite key that pairs a unique value with a
 * requestor type, and a generator of fresh unique values. CompositeId.GenerateUnique takes its
 * UniqueRef from UniqueIdFunction. CompositeId bases equality and hashing on UniqueRef and
 * RequestorType together, so it can serve as a dictionary or set key.
 */
using System;
using System.Collections.Generic;

namespace EVRIVIK.Instrumentation
{
    public static class QueuedCallsUtils
    {
        #region -- catgory support paradigms --
        /// <summary>
        /// Each table holds ten descending values ending at 1; the three differ only in how quickly
        /// the values fall from the first entry.
        /// </summary>
        public static readonly List<int> GradualPriority = new List<int>() { 100, 75, 50, 25, 15, 10, 5, 3, 2, 1 };
        public static readonly List<int> Steep2Priority = new List<int>() { 1000, 500, 250, 125, 75, 50, 25, 10, 5, 1 };
        public static readonly List<int> Steep4Priority = new List<int>() { 1000, 250, 125, 75, 50, 25, 10, 5, 3, 1 };

        public interface _IDefaultCheck
        {
            bool IsDefault { get; }
        }
        public interface _ICategoryCheck
        {
            string RequestorType { get; }
        }

        public class CompositeId<TUnderlyingType> : _IDefaultCheck, _ICategoryCheck

        {
            /// <summary>
            /// RequestorType is left null here, so a generated id matches only ids whose
            /// RequestorType is also null.
            /// </summary>
            internal static CompositeId<TUnderlyingType> GenerateUnique()
            {
                return new CompositeId<TUnderlyingType>()
                {
                    UniqueRef = UniqueIdFunction<TUnderlyingType>()
                };
            }

            public bool IsDefault
            {
                // The default is 0 for int, Guid.Empty for Guid and null for string.
                get { return UniqueRef == null || UniqueRef.Equals(default(TUnderlyingType)); }
            }

            public TUnderlyingType UniqueRef { get; set; }
            public string RequestorType { get; set; }

            private bool _hasCodeCached = false;
            private int _cachedHashCode = 0;

            public override int GetHashCode()
            {
                // The hash is computed once from the formatted text and never recomputed; for
                // example, UniqueRef 5 and RequestorType "x" give "5-x". Neither property should
                // change after the id is hashed or stored as a key.
                if (!_hasCodeCached)
                {
                    _cachedHashCode = string.Format("{0}-{1}", UniqueRef, RequestorType).GetHashCode();
                    _hasCodeCached = true;
                }

                return _cachedHashCode;
            }

            public override bool Equals(object obj)
            {
                if (obj is CompositeId<TUnderlyingType>)
                {
                    var thisId = this;
                    var checkId = obj as CompositeId<TUnderlyingType>;

                    if (thisId.RequestorType == checkId.RequestorType)
                    {
                        // A null UniqueRef equals only another null UniqueRef.
                        return EqualityComparer<TUnderlyingType>.Default.Equals(thisId.UniqueRef, checkId.UniqueRef);
                    } else
                    {
                        return false;
                    }
                } else
                {
                    return false;
                }
            }

        }
        #endregion -- catgory support paradigms --

        #region -- unique id function --
        private static object s_IdLock = new object();
        private static int s_NextId = 0;

        /// <summary>
        /// Only int, string and Guid are supported; any other type throws NotSupportedException.
        /// </summary>
        internal static TIdType UniqueIdFunction<TIdType>()
        {
            var typeOfId = typeof(TIdType);
            object uniqueId = null;

            if (typeOfId.Equals(typeof(int)))
            {
                lock (s_IdLock)
                    uniqueId = -1 * (++s_NextId + 100000000);
            }
            else if (typeOfId.Equals(typeof(string)))
            {
                uniqueId = Guid.NewGuid().ToString("N");
            }
            else if (typeOfId.Equals(typeof(Guid)))
            {
                uniqueId = Guid.NewGuid();
            }
            else
            {
                throw new NotSupportedException("Id must be int, string or Guid");
            }

            // Converts the boxed value back to the requested type.
            return (TIdType)Convert.ChangeType(uniqueId, typeof(TIdType));
        }
        #endregion -- unique id function --

    }
}
