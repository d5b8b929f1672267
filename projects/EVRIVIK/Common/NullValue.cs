/*
 * A ValueAssistant that resolves to null and is both null and blank.
 */
namespace EVRIVIK.Common
{
public class NullValue : ValueAssistant
{
    protected override void Resolve(out object val, out bool isNull, out bool isBlank)
    {
        val = null;
        isNull = isBlank = true;
    }
}

}
