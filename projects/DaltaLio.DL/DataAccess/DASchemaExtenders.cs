using System.Data;

namespace DaltaLio.DL.DataAccess
{
    /// <summary>
    /// Extension forms of the DASchema accessors.
    /// </summary>
    public static class DASchemaExtenders
    {
        public static DASchema.SchemaProperties AccessSchemaProperties(this DataSet ds)
        {
            return DASchema.AccessSchemaProperties(ds);
        }

        public static void CloneSchemaProperties(this DataSet ds)
        {
            DASchema.CloneSchemaProperties(ds);
        }

        public static DASchema.TableProperties AccessTableProperties(this DataTable dt)
        {
            return DASchema.AccessTableProperties(dt);
        }

        public static void CloneTableProperties(this DataTable dt)
        {
            DASchema.CloneTableProperties(dt);
        }

        public static DASchema.ColumnProperties AccessColumnProperties(this DataColumn dc)
        {
            return DASchema.AccessColumnProperties(dc);
        }

        public static void CloneColumnProperties(this DataColumn dc)
        {
            DASchema.CloneColumnProperties(dc);
        }
    }
}
