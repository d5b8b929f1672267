/*
 * Builds an ORDER BY list of comma-joined fields, each suffixed with ASC or DESC and optionally
 * prefixed with a table alias.
 */
namespace EVRIVIK.DataAccess
{
    public class OrderByBuilder : FieldChainBuilder
    {
        public enum Order { ASC, DESC }

        public OrderByBuilder() : base("ORDER BY") { }

        public override void AddField(string strTable, string strField)
        {
            AddField(strTable, strField, DataAccess.OrderByBuilder.Order.ASC);
        }

        public void AddField(string strField, OrderByBuilder.Order order)
        {
            AddField("", strField, order);
        }

        /// <summary>
        /// ("o", "Date", Order.DESC) adds o.Date DESC; the overloads without an order use ASC.
        /// </summary>
        public void AddField(string strTable, string strField, OrderByBuilder.Order order)
        {
            string strExp = FullFieldName(strTable, strField) + " " + order.ToString();
            AddField(strExp);
        }
    }
}
