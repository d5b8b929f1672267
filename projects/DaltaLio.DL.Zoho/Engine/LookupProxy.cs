using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using DaltaLio.DL.Zoho.Engine.API;

namespace DaltaLio.DL.Zoho.Engine
	{
	//-ids of the records and users that the lookup fields of one module point at, found by name
	public class LookupProxy
		{
		private ZohoAPIEngine									m_Engine;
		private Dictionary<string, Dictionary<string, string>>	m_Ids = new Dictionary<string, Dictionary<string, string>>();

		public LookupProxy(ZohoAPIEngine engine)
			{
			m_Engine = engine;
			}

		//-reads id and name of every record of each module that the module's lookup fields point at
		public void Init(ModuleProxy mp)
			{
			foreach( Metadata.Field f in mp.Fields.Values.Where(f => f.data_type == "lookup" && f.lookup != null) )
				{
				ModuleProxy related = m_Engine[f.lookup.module];
				if( related == null || m_Ids.ContainsKey(f.lookup.module) )
					continue;

				DataSet ds = new DataSet();
				related.CreateSchema(ZohoAPIEngine.SchemaPurpose.Lookup, ds);
				DataTable dt = ds.Tables[0];
				string nameField = Metadata.NameFieldName(related.Module);
				if( !dt.Columns.Contains(nameField) )
					continue;

				related.Read(ZohoAPIEngine.SchemaPurpose.Lookup, dt, this, -1, -1);
				Dictionary<string, string> ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach( DataRow dr in dt.Rows )
					if( !dr.IsNull(nameField) )
						ids[dr[nameField].ToString()] = dr[Metadata.IdFieldName].ToString();
				m_Ids[f.lookup.module] = ids;
				}
			}

		//-the reference to the record (lookup) or user (owner) with this name; null when none has it
		public NameId Find(Metadata.Field f, string name)
			{
			string id = null;
			Dictionary<string, string> ids;
			if( f.data_type == "ownerlookup" )
				id = m_Engine.Users.Find(name)?.id;
			else if( f.lookup != null && m_Ids.TryGetValue(f.lookup.module, out ids) )
				ids.TryGetValue(name, out id);
			return id == null ? null : new NameId { id = id };
			}
		}

	//-the organisation's users, found by full name or e-mail
	public class UsersProxy
		{
		private Dictionary<string, API.Users.User>	m_Index;

		public List<API.Users.User> Users { get; set; }

		public void Index()
			{
			m_Index = new Dictionary<string, API.Users.User>(StringComparer.OrdinalIgnoreCase);
			foreach( API.Users.User u in Users ?? new List<API.Users.User>() )
				{
				m_Index[u.email ?? ""] = u;
				m_Index[u.full_name ?? ""] = u;
				}
			}

		public API.Users.User Find(string nameOrEmail)
			{
			API.Users.User u = null;
			m_Index.TryGetValue(nameOrEmail, out u);
			return u;
			}
		}
	}
