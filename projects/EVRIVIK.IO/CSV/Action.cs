/*
 * Defines a void callback that takes one T value and one U value.
 */
namespace EVRIVIK.IO.CSV
{
    public delegate void Action<T, U>(T obj, U obj1);
}
