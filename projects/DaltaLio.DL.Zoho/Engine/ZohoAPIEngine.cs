/*
 * A facade that ties one set of credentials to a pooled connection and exposes CRM modules as
 * DataSet tables. Init must run before CreateSchema, Read, Write or the indexer. It fills Modules
 * with a ModuleProxy and field definitions for each module that is API-supported and editable, and
 * it loads users. FromDataTable finds a table's ModuleProxy in its DASchema table properties,
 * which routes Read and Write to the right module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web;
using System.Windows.Forms;

using EVRIVIK.Common;
using EVRIVIK.Net.Internet;
using EVRIVIK.IO;

using DaltaLio.DL.DataAccess;
using DaltaLio.DL.Zoho.Engine.API;

namespace DaltaLio.DL.Zoho.Engine
	{
	public class ZohoAPIEngine
		{
		public enum SchemaPurpose
			{
			Import,
			Export,
			Lookup
			}

		//-private autoconnecting
		internal API.Connection			m_Connection = null;

		//-constructors
		public ZohoAPIEngine(Credentials creds)
			{
			Creds = creds;
			}

		//-properties
		public Credentials Creds { get; private set; }

		//-public access
		internal Dictionary<string, ModuleProxy>		Modules { get; private set; }
		internal UsersProxy								Users { get; private set; }

		//-public connect
		public API.Connection Connect()
			{
			// The first successful connection is kept; after a failure, the next call asks the
			// pool again.
			if( m_Connection == null )
				m_Connection = ConnectionPool.Instance.Connect(Creds);

			// Adopts the pooled connection's Credentials, which may be an earlier object for the
			// same ClientID that holds a refresh token this one lacks.
			if( m_Connection != null )
				Creds = m_Connection.Creds;

			return m_Connection;
			}

		public void Init()//-optional method
			{
			API.Connection conn = Connect();
			if( conn == null )
				return;

			Modules = new Dictionary<string, ModuleProxy>();
		
			Dictionary<string, Metadata.Module> modules = Metadata.GetModules(conn);
			foreach( string api_name in modules.Keys )
				{
				Metadata.Module module = modules[api_name];
				// Only these modules get a proxy; all others are absent from Modules and from the
				// schema.
				if( module.api_supported && module.editable )
					{
					Dictionary<string, Metadata.Field> fields = Metadata.GetFields(conn, module);
					ModuleProxy mp = new ModuleProxy
						{
						Module = module,
						Fields = fields,
						Parent = this
						};
					mp.ProcessSpecialFields();
					Modules.Add(api_name, mp);
					}
				}

			Users = new UsersProxy() { Users = API.Users.GetUsers(conn) };
			Users.Index();
			}
		public bool IsConnected
			{
			get
				{
				return m_Connection != null;
				}
			}

		//-public API facade
		public DataSet CreateSchema(SchemaPurpose dir)
			{
			DataSet ds = new DataSet();
			ds.DataSetName = "ZohoCRM";

			foreach( ModuleProxy m in Modules.Values )
				m.CreateSchema(dir, ds);
	
			return ds;
			}
		public void Read(DataTable dt, SchemaPurpose dir, int recordsToReturn = -1, int recordsToSkip = -1)
			{
			ModuleProxy mp = FromDataTable(dt);

			// A fresh LookupProxy is built and initialised for this module on every call.
			LookupProxy lkp = new LookupProxy(this);
			lkp.Init(mp);

			mp.Read(dir, dt, lkp, recordsToReturn, recordsToSkip);
			}
		public void Write(DataTable dt, Action <int> updateNotification)
			{
			ModuleProxy mp = FromDataTable(dt);

			LookupProxy lkp = new LookupProxy(this);
			lkp.Init(mp);

			mp.Write(SchemaPurpose.Import, dt, lkp, updateNotification);
			}

		//-helper methods
		public ModuleProxy this[string apiModule]
			{
			get
				{
				ModuleProxy mp = null;
				Modules.TryGetValue(apiModule, out mp);
				return mp;
				}
			}

		public static ModuleProxy FromDataSet(DataSet ds, string apiModule)
			{
			if( !ds.Tables.Contains(apiModule) )
				return null;

			return FromDataTable(ds.Tables[apiModule]);
			}

		public static ModuleProxy FromDataTable(DataTable dt)
			{
			DASchema.TableProperties dataTableProperties = DASchema.AccessTableProperties(dt);
			if( dataTableProperties.AdditionalData == null )
				return null;

			// Throws if the table's name differs from the api name of the module whose proxy it
			// carries.
			ModuleProxy mp = ((ModuleProxy.APITableProperties) dataTableProperties.AdditionalData).APIModule;
			if( mp.Module.api_name != dt.TableName )
				throw new InvalidOperationException("Mismatch between Zoho module and related table");

			return mp;
			}

		public ModuleProxy ByModuleName(string moduleName)
			{
			// Matches module_name, not api_name; the first match wins, and null is returned if
			// none matches.
			return Modules.Values.FirstOrDefault(mp => mp.Module.module_name == moduleName);
			}
		}
	}
