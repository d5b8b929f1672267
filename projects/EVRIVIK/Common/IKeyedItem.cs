/*
 * Lets an item report its key as an untyped object.
 */
namespace EVRIVIK.Common
{
    public interface IKeyedItem
    {
        object GetKey();
    }
}
