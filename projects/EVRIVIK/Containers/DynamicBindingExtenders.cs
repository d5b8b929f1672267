/*
 * Extension methods that wrap arbitrary objects into DynamicBinding objects and collections, and
 * test a DynamicBinding.Object for validity without a separate null check at the call site.
 */
using System.Collections.Generic;

namespace EVRIVIK.Containers
{
    public static class DynamicBindingExtenders
    {
        /// <summary>
        /// A null reference counts as invalid, so callers can test a possibly-null result in one
        /// call; IsNotValid is its exact negation.
        /// </summary>
        public static bool IsValid(this DynamicBinding.Object o)
        {
            return o != null && o.Valid;
        }

        public static bool IsNotValid(this DynamicBinding.Object o)
        {
            return !IsValid(o);
        }

        public static DynamicBinding.Collection ObjectAsCollection(this DynamicBinding.Object obj, object metadataOwner = null)
        {
            return new DynamicBinding.Collection(new object[] { obj });
        }

        /// <summary>
        /// Wraps the object in a DynamicBinding.Object with the given metadata owner first, then
        /// uses the overload above to put that single object into a one-element collection.
        /// </summary>
        public static DynamicBinding.Collection ObjectAsCollection(this object obj, object metadataOwner = null)
        {
            return new DynamicBinding.Object(obj, metadataOwner).ObjectAsCollection();
        }

        public static DynamicBinding.Collection ToDynamicBindingCollection(this object collection)
        {
            return new DynamicBinding.Collection(collection);
        }


        public static IList<DynamicBinding.Object> ToDynamicBindingList(this object collection)
        {
            return collection.ToDynamicBindingCollection()?.Items;
        }

    }
}
