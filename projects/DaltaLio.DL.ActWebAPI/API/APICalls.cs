/*
 * Maps Act! Web API entity types to REST calls made through a Connection, and converts between
 * entity objects and DataTable rows. The static constructor creates each implementation found by
 * AssemblyAssistant and registers it under three keys: its own type name, its Entity type name and
 * its APIObject path. Resolve can then find it by any of them. Schema building and row/entity
 * conversion hand off to Classes.APIClass using Entity, and FinishSchema is a hook that subclasses
 * run last. Select, Get, Create, Update and Delete become GET, POST, PUT and DELETE calls on the
 * APIObject path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRIVIK.Common;
using EVRIVIK.Reflection;
using System.Reflection;
using System.Collections;
using System.Data;

namespace DaltaLio.DL.ActWebAPI.API
{
    public abstract class APICalls
    {
        protected abstract Type Entity { get; }
        protected abstract Type EntityList { get; }
        protected abstract string APIObject { get; }

        /// <summary>
        /// Sent as $top when SupportPaging is true; any page shorter than this ends the Select
        /// loop.
        /// </summary>
        const int maxPageSize = 100;

        /// <summary>
        /// One implementation can sit under several keys: its type full name, its Entity full name
        /// and its APIObject path.
        /// </summary>
        static Dictionary<string, APICalls> s_Implementations;
        static APICalls()
        {
            s_Implementations = new Dictionary<string, APICalls>();
            foreach (Type tp in AssemblyAssistant.CollectAssemblyImplementations(typeof(APICalls)))
            {
                // Each implementation needs a public parameterless constructor; an object that
                // does not cast to APICalls gives null and is skipped.
                var obj = tp.GetConstructor(new Type[] { }).Invoke(new object[] { }) as APICalls;
                if (obj != null)
                {
                    // Add throws if this key already exists, but the entity and path keys are
                    // added only when absent, so the first implementation registered for them
                    // keeps them.
                    s_Implementations.Add(tp.FullName, obj);
                    if (!s_Implementations.ContainsKey(obj.Entity.FullName))
                        s_Implementations.Add(obj.Entity.FullName, obj);
                    if (!s_Implementations.ContainsKey(obj.APIObject))
                        s_Implementations.Add(obj.APIObject, obj);
                }
            }
        }

        public static APICalls Resolve(Type tpEntityHandlingClass)
        {
            // Throws KeyNotFoundException when nothing was registered under the name; both the
            // implementation type and its entity type resolve.
            return s_Implementations[tpEntityHandlingClass.FullName];
        }

        public static APICalls Resolve(string strAPIObject)
        {
            return s_Implementations[strAPIObject];
        }

        IList CreateEmptyList()
        {
            // EntityList must have a public parameterless constructor and implement IList, or the
            // result is null.
            return EntityList.GetConstructor(new Type[] { }).Invoke(new object[] { }) as IList;
        }

        protected DataTable _Schema(DataSet ds, bool read)
        {
            return Classes.APIClass.Schema(Entity, read, ds);
        }

        protected DataTable _Schema(DataTable dt, bool read)
        {
            return Classes.APIClass.Schema(Entity, read, dt);
        }

        public virtual DataTable BuildSchema(Connection conn, bool read, DataSet ds, string name = "")
        {
            // The table is renamed only when a non-empty name is given, and FinishSchema runs
            // afterwards so overrides see the final name.
            var dt = _Schema(ds, read);
            if (name.IsNotEmpty())
                dt.TableName = name;
            FinishSchema(conn, dt, read);
            return dt;
        }

        public virtual DataTable BuildSchema(Connection conn, bool read, DataTable dt = null, string name = "")
        {
            dt = _Schema(dt, read);
            if (name.IsNotEmpty())
                dt.TableName = name;
            FinishSchema(conn, dt, read);
            return dt;
        }

        protected virtual void FinishSchema(Connection conn, DataTable dt, bool read)
        {
        }

        public virtual DataRow FillRow(object entity, DataRow dr, DataTable dt, List<string> columns = null)
        {
            Classes.APIClass.FillRow(entity, ref dr, dt, columns);
            return dr;
        }

        public virtual object FillEntity(DataRow dr, object entity, List<string> columns = null)
        {
            Classes.APIClass.FillClass(dr, ref entity, Entity, columns);
            return entity;
        }

        /// <summary>
        /// Reads the "Id" property by reflection; gives "" when the entity type has no Id property
        /// and null when the value is not a string.
        /// </summary>
        protected virtual string Id(object entity)
        {
            var tp = Entity;
            var fld = tp.GetProperty("Id");
            if (fld == null)
                return "";
            return fld.GetValue(entity, null) as String;
        }

        protected virtual void NewId(object entity)
        {
            var tp = Entity;
            var fld = tp.GetProperty("Id");
            if (fld == null)
                return;
            var id = Guid.NewGuid();
            // The "D" format writes the GUID as 32 hex digits grouped 8-4-4-4-12 with hyphens.
            fld.SetValue(entity, id.ToString("D"), null);
        }

        /// <summary>
        /// Create calls this so the entity is posted without an Id.
        /// </summary>
        protected virtual void ClearId(object entity)
        {
            var tp = Entity;
            var fld = tp.GetProperty("Id");
            if (fld == null)
                return;
            fld.SetValue(entity, null, null);
        }

        protected virtual bool SupportPaging { get { return false; } }

        public virtual IList Select(Connection conn, string filter = null, string query = null)
        {
            // Paging trace: the first call sends $skip=0&$top=100; if 100 come back, the next
            // sends $skip=100; if that returns 37, the loop stops with 137 results. Without paging
            // there is exactly one call.
            int currPos = 0;
            ArrayList results = new ArrayList();
            IList ret;
            while (true)
            {
                string qs = SupportPaging ? $"$skip={currPos}&$top={maxPageSize}" : "";
                if (query.IsNotEmpty())
                    qs = EVRIVIK.Net.Internet.QueryStringServices.CombineQueryString(qs, query);
                ret = conn.MakeCall(EntityList, APIObject, "GET", null, qs, filter) as IList;
                // A null response on any page ends the loop, and the pages already read are kept.
                if (ret == null)
                    break;
                results.AddRange(ret);
                currPos += ret.Count;

                if (!SupportPaging || ret.Count < maxPageSize)
                    break;
            }
            // No results gives null rather than an empty list, so callers must check for null.
            if (results.Count == 0)
                return null;
            ret = CreateEmptyList();
            foreach (var obj in results)
                ret.Add(obj);
            return ret;
        }

        public virtual object Get(Connection conn, string id)
        {
            return conn.MakeCall(Entity, APIObject, "GET", id);
        }

        public string Create(Connection conn, object entity)
        {
            ClearId(entity);
            object ret = conn.MakeCall(Entity, APIObject, "POST", null, null, null, entity);
            // The returned Id is taken from the entity in the server's response, not from the
            // entity passed in.
            return Id(ret);
        }

        public void Update(Connection conn, object entity)
        {
            conn.MakeCall(Entity, APIObject, "PUT", Id(entity), null, null, entity);
        }

        public void Delete(Connection conn, string id)
        {
            // A null or empty id sends no request.
            if (id.IsNullOrEmpty())
                return;
            conn.MakeCall<Classes.HttpResponseMessage>(APIObject, "DELETE", id);
        }
    }
}
