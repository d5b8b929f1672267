/*
 * Subclass of XmlTypeAttribute that adds no members; both constructors pass straight to the base.
 */
namespace EVRIVIK.Common
{
	using System.Xml.Serialization;

	public class XmlTypeCollectionAttribute : XmlTypeAttribute
	{
        public XmlTypeCollectionAttribute()
        {
        }
        public XmlTypeCollectionAttribute(string typeName)
            : base(typeName)
        {
        }
	}
}
