/*
 * Maps each entity type of the REST API to one handler object that builds DataTable schemas,
 * copies values between entities and DataRows, and issues GET, POST, PUT and DELETE calls through
 * Connection.MakeCall. The static constructor creates one instance of each type collected by
 * AssemblyAssistant and registers it in a shared dictionary under three keys: its own type name,
 * its entity type name and its API object name. Resolve can then look a handler up by any of
 * these. Subclasses supply the entity and list types, the API object path and the schema, and
 * BuildSchema runs _Schema before the FinishSchema hook.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Reflection;
using System.Data;

using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.Net;
using EVRIVIK.Net.Internet;
using EVRIVIK.Reflection;

using Newtonsoft.Json.Linq;

using DaltaLio.DL.AE.API.Classes;

namespace DaltaLio.DL.AE.API
{

	public abstract class APICalls
	{
		/// <summary>
		/// Number of records asked for per GET through $top; Select also takes a page of at least
		/// this size as a sign that more may follow.
		/// </summary>
		private const int PageSize = 100;

		private static Dictionary<string, APICalls> s_Implementations = null;

		protected abstract Type Entity
		{
			get;
		}

		protected abstract Type EntityList
		{
			get;
		}

		protected abstract string APIObject
		{
			get;
		}

		protected abstract DataTable _Schema(DataSet ds);
		protected abstract DataTable _Schema(DataTable dt);

		static APICalls()
		{
			s_Implementations = new Dictionary<string, APICalls>();
			List<Type> lstImplementations = AssemblyAssistant.CollectAssemblyImplementations(typeof(APICalls));

			foreach (Type tp in lstImplementations)
			{
				// Each collected type needs a public parameterless constructor, because ci is
				// invoked without a null check.
				ConstructorInfo ci = tp.GetConstructor(Type.EmptyTypes);
				object o = ci.Invoke(new object[] { });

				APICalls apiEntity = (o as APICalls);

				if (apiEntity != null)
				{
					s_Implementations.Add(tp.FullName, apiEntity);
					// The entity and API object keys go to the first handler registered, so a
					// subclass that inherits both, as CompletedInteractionCalls does from
					// InteractionCalls, is reachable only through its own type name.
					if (! s_Implementations.ContainsKey(apiEntity.Entity.FullName))
					{
						s_Implementations.Add(apiEntity.Entity.FullName, apiEntity);
					}
					if (!s_Implementations.ContainsKey(apiEntity.APIObject))
					{
						s_Implementations.Add(apiEntity.APIObject, apiEntity);
					}

				}
			}

		}

		/// <summary>
		/// An unregistered name makes the dictionary indexer throw KeyNotFoundException instead of
		/// returning null.
		/// </summary>
		public static APICalls Resolve(Type tpEntityHandlingClass)
		{
			return s_Implementations[tpEntityHandlingClass.FullName];
		}

		public static APICalls Resolve(string strAPIObject)
		{
			return s_Implementations[strAPIObject];
		}

		/// <summary>
		/// Builds an instance of EntityList so Select returns the exact list type callers cast to,
		/// such as List&lt;Contact&gt;; the as cast gives null if that type is not an IList.
		/// </summary>
		private System.Collections.IList CreateEmptyList()
		{
			ConstructorInfo ci = EntityList.GetConstructor(Type.EmptyTypes);
			object o = ci.Invoke(new object[] { });

			return (o as System.Collections.IList);
		}

		public virtual DataTable BuildSchema(Connection conn, DataSet ds, string name = "")
		{
			DataTable dt = _Schema(ds);

			if (name.IsNotEmpty())
			{
				dt.TableName = name;
			}

			FinishSchema(conn, dt);

			return dt;
		}

		/// <summary>
		/// A null dt is passed straight to _Schema, which decides whether to create the table; a
		/// rename happens only when name is non-empty.
		/// </summary>
		public virtual DataTable BuildSchema(Connection conn, DataTable dt = null, string name = "")
		{
			dt = _Schema(dt);

			if (name.IsNotEmpty())
			{
				dt.TableName = name;
			}

			FinishSchema(conn, dt);

			return dt;
		}


		protected virtual void FinishSchema(Connection conn, DataTable dt)
		{
		}

		/// <summary>
		/// Returning dr after the ref call hands back whatever row APIClass.FillRow left in it, not
		/// necessarily the one passed in.
		/// </summary>
		public virtual DataRow FillRow(object entity, DataRow dr, DataTable dt, List<string> columns = null)
		{
			APIClass.FillRow(entity, ref dr, dt, columns);

			return dr;
		}

		public virtual Object FillEntity(DataRow dr, object entity, List<string> columns = null)
		{
			APIClass.FillClass(dr, ref entity, Entity, columns);

			return entity;
		}

		/// <summary>
		/// Reads the Id property by reflection; gives empty when the type has no Id, and null when
		/// the value is null or not a string.
		/// </summary>
		protected virtual string Id(object entity)
		{
			PropertyInfo pi = Entity.GetProperty("Id");
			if (pi == null)
			{
				return "";
			}

			return pi.GetValue(entity, null) as String;
		}

		/// <summary>
		/// Writes a new GUID in its hyphenated D form, 32 hex digits in groups of 8-4-4-4-12.
		/// </summary>
		protected virtual void NewId(object entity)
		{
			PropertyInfo pi = Entity.GetProperty("Id");
			if (pi == null)
			{
				return;
			}

			Guid gNew = Guid.NewGuid();

			pi.SetValue(entity, gNew.ToString("D"), null);
		}

		/// <summary>
		/// Create calls this before its POST so the posted entity carries no Id of its own; types
		/// without an Id are left untouched.
		/// </summary>
		protected virtual void ClearId(object entity)
		{
			PropertyInfo pi = Entity.GetProperty("Id");
			if (pi == null)
			{
				return;
			}

			pi.SetValue(entity, null, null);
		}

		// Some API extractions utilize paging
		protected virtual bool SupportPaging
		{
			// Only when a subclass returns true does Select fetch more than the first page of
			// PageSize records.
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Loops with $skip and $top, merged with any extra query, until a page comes back null or
		/// short. Example with paging: 230 records take calls at skip 0, 100 and 200, and the last
		/// one returns 30 and ends the loop. The result is null, not an empty list, when nothing
		/// came back.
		/// </summary>
		public virtual System.Collections.IList Select(Connection conn, string filter = null, string query = null)
		{
			int iSkip = 0;
			ArrayList la = new ArrayList();

			System.Collections.IList lEntities;

			do
			{
				string qs = string.Format("$skip={0}&$top={1}", iSkip, PageSize);

				if (query.IsNotEmpty())
				{
					qs = qs.CombineQueryString(query);
				}

                lEntities = (System.Collections.IList)conn.MakeCall(
                    EntityList,
                    APIObject, "GET", null, qs, filter);

                if (lEntities == null)
                    break;

                la.AddRange((ICollection)lEntities);
                // Advancing by the count actually returned keeps skip aligned even if the server
                // sends fewer records than asked for.
                iSkip += lEntities.Count;

            } while (SupportPaging && (lEntities.Count >= PageSize));


			if (la.Count == 0)
				return null;

			System.Collections.IList l = CreateEmptyList();

			foreach (object o in la)
				l.Add(o);

			return l;
		}

		public virtual Object Get(Connection conn, string id)
		{
			return conn.MakeCall(Entity, APIObject, "GET", id);
		}

		public string Create(Connection conn, object entity)
		{
			// Clear the Id before creating
			ClearId(entity);

			// Create Entity
			object o = conn.MakeCall(Entity, APIObject, "POST", null, null, null, entity);

			// The Id comes from the entity the POST response deserializes to, not from the object
			// passed in.
			return Id(o);
		}


		public void Update(Connection conn, object entity)
		{
			// Edit entity
			conn.MakeCall(Entity, APIObject, "PUT", Id(entity), null, null, entity);
		}

		public void Delete(Connection conn, string id)
		{
			// A null or empty id sends no request; otherwise the response body, if any, is
			// deserialized as HttpResponseMessage.
			if (id.IsNullOrEmpty())
			{
				return;
			}

			conn.MakeCall<HttpResponseMessage>(APIObject, "DELETE", id);
		}


	}


}
