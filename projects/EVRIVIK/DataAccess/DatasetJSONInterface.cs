/*
 * Converts ADO.NET rows, views and tables to JSON text, and fills tables or a data set from JSON.
 * Each row becomes a dictionary, serialized either as one object or as an array of objects.
 * Reading works the other way: JSON.Deserialize gives a list of dictionaries per table, and
 * ImportDataRow adds them row by row.
 */
using EVRIVIK.Common;
using EVRIVIK.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace EVRIVIK.DataAccess {

    public static class DatasetJSONInterface {

        public static String ToJSON(this DataRow dr) {
            return dr.ToDictionary(false).ToJSON();
        }

        public static String ToJSON(this DataView dv) {
            var set = new List<Dictionary<String, Object>>();

            foreach (DataRowView drv in dv) {

                // Detached and deleted rows are skipped, so a view over pending deletes yields
                // only live rows; an empty view gives an empty array.
                if (drv.Row.RowState == DataRowState.Detached || drv.Row.RowState == DataRowState.Deleted)
                    continue;

                var dict = drv.Row.ToDictionary(false);
                set.Add(dict);
            }

            return set.ToJSON();
        }

        public static String ToJSON(this DataTable dt) {
            // The exact-type check sends only a plain DataTable to ObjectExtenders.ToJSON; a
            // derived table type is written as the rows of its default view.
            if (dt.GetType().Equals(typeof(DataTable))) {
                return ObjectExtenders.ToJSON(dt);
            }


            return dt.DefaultView.ToJSON();
        }

        /// <summary>
        /// A null table is replaced by a new empty one, so the caller must use the returned table;
        /// null or empty JSON deserializes to null and leaves the table unchanged.
        /// </summary>
        public static DataTable FromJSON(this DataTable dt, String json, bool createNewColumns = false) {
            if (dt == null) {
                dt = new DataTable();
            }

            var set = IO.JSON.Deserialize<List<Dictionary<String, Object>>>(json, (IO.JSON.DeserializeOptions)null);

            if (set != null) {
                foreach (var dict in set) {
                    dt.ImportDataRow(dict, createNewColumns);
                }
            }

            return dt;
        }

        public static DataSet FromJSON(this DataSet ds, String json, bool createNewTables = false, bool createNewColumns = false) {
            if (ds == null) {
                ds = new DataSet();
            }

            var set = IO.JSON.Deserialize<Dictionary<String, List<Dictionary<String, Object>>>>(json, (IO.JSON.DeserializeOptions)null);

            if (set == null) {
                return ds;
            }

            foreach (var kvp in set) {
                // Each top-level key names a table; with createNewTables false, keys with no
                // matching table are skipped, so {"Orders":[...],"Other":[...]} fills only an
                // existing Orders table.
                var dt = ds.Tables[kvp.Key];

                if (dt == null) {
                    if (createNewTables == false)
                        continue;

                    dt = ds.Tables.Add(kvp.Key);
                }


                foreach (var dict in kvp.Value) {
                    dt.ImportDataRow(dict, createNewColumns);
                }
            }

            return ds;
        }
    }
}
