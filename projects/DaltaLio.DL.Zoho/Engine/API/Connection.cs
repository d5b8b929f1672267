/*
 * Authenticates to the Zoho CRM OAuth service, keeps one connection per client ID and issues
 * authorized REST calls for module and field metadata. ConnectionPool hands out a Connection,
 * which either redeems a stored refresh token or runs the interactive Auth dialog. Every call
 * through APIImpl.CallAPI first asks the connection to refresh an expired access token. It then
 * sends the request with that token as bearer and passes the response to a caller-supplied
 * handler. Metadata builds on CallAPI to list modules and their fields, keyed by api_name, and
 * logs raw responses when a log folder is configured.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Net;
using System.IO;
using System.Web;
using System.Configuration;

using EVRIVIK.Common;
using EVRIVIK.Net.Internet;
using EVRIVIK.IO;

namespace DaltaLio.DL.Zoho.Engine.API
	{
	/// <summary>
	/// Settings that one connection is built from. PermanentToken holds an OAuth refresh token and
	/// is overwritten by Connection.ObtainAuthToken after an interactive login, so a caller that
	/// keeps this object can reconnect later without the dialog.
	/// </summary>
	public class Credentials
		{
		public const string DefaultApplicationName = "DaltaLio";
		public const string DefaultRedirectUrl = "http://www.app-vendor.example/zohoconnect";

		//-properties
		public string Name { get; set; }
		public string RedirectUrl { get; set; }
		/// <summary>
		/// Also the key in ConnectionPool and the name of the log subfolder under DataLogRoot, so
		/// two credential sets with the same ClientID share one pooled connection.
		/// </summary>
		public string ClientID { get; set; }
		public string ClientSecret { get; set; }
		public string PermanentToken { get; set; }
		/// <summary>
		/// Folder for raw response logs; null or empty turns logging off in Connection.LogResponse.
		/// </summary>
		public string DataLogRoot { get; set; }
		}

	//-base addresses: the program's .config may point them elsewhere (ZohoAccountsUrl, ZohoApiUrl)
	internal static class Hosts
		{
		/// <summary>
		/// A missing key yields null from Setting and falls back to the public host. The value must
		/// be a base address without a trailing slash, because every path appended to it starts
		/// with /.
		/// </summary>
		internal static string Accounts { get { return Setting("ZohoAccountsUrl") ?? "https://accounts.zoho.com"; } }
		internal static string Api { get { return Setting("ZohoApiUrl") ?? "https://www.zohoapis.com"; } }

		//-read from the .config file itself: under Mono, ConfigurationManager.AppSettings of a second application domain (a test runner's) turns empty once System.Web's HttpUtility has run
		private static string Setting(string key)
			{
			return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;
			}
		}

	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	public partial class ConnectionPool : Singleton<ConnectionPool>
		{
		/// <summary>
		/// Live connections keyed by Credentials.ClientID; only connections whose Connect succeeded
		/// are stored here.
		/// </summary>
		private Dictionary<string, Connection>		m_ConnectedInstances = new Dictionary<string, Connection>();
		}
	public partial class ConnectionPool
		{
		private ConnectionPool()
			{
			}
		/// <summary>
		/// Reuses the pooled connection for this client ID and refreshes its token if expired.
		/// Otherwise it builds a new one, which may show the login dialog, and returns null without
		/// pooling it when that fails; the error text is dropped here.
		/// </summary>
		public Connection Connect(Credentials creds)
			{
			Connection conn = null;
			if( ! m_ConnectedInstances.TryGetValue(creds.ClientID, out conn) )
				{
				string error = "";
				conn = new Connection(creds);
				if( conn.Connect(out error) )
					m_ConnectedInstances.Add(creds.ClientID, conn);
				else
					return null;
				}
			else
				conn.KeepAlive();

			return conn;
			}
		/// <summary>
		/// Only drops the pool entry; an unknown ID is ignored, and the Connection object stays
		/// usable by whoever still holds it.
		/// </summary>
		public void Disconnect(string clientID)
			{
			m_ConnectedInstances.Remove(clientID);
			}
		public void Reset()
			{
			m_ConnectedInstances.Clear();
			}
		}

	//-------------------------
	public class Connection
		{
		/// <summary>
		/// Shape of the token endpoint's JSON reply; property names match the JSON keys, hence the
		/// lowercase names.
		/// </summary>
		private class TokenResponse
			{
			public string access_token { get; set; }
			public string refresh_token { get; set; }
			public int    expires_in_sec { get; set; }
			public int    expires_in { get; set; }
			public string token_type { get; set; }
			public string api_domain { get; set; }
			}

		//-private members
		private DateTime	m_TokenExpiration;
		/// <summary>
		/// Used by RefreshToken; set from Creds.PermanentToken or from the authorization-code
		/// exchange, and left unchanged by a refresh.
		/// </summary>
		private string		m_RefreshToken;
		private string		m_TokenType;

		//-properties
		public Credentials Creds { get; private set; }
		/// <summary>
		/// Access token sent as bearer by APIImpl.CallAPI; null until the first token request
		/// succeeds.
		/// </summary>
		public string Token { get; private set; }

		//-constructors
		internal Connection(Credentials creds)
			{
			Creds = creds;
			}

		/// <summary>
		/// With a stored refresh token no UI is shown. Otherwise the modal Auth dialog is given
		/// this connection and an OK result counts as success. Any exception, including a failed
		/// refresh, is turned into false plus its message.
		/// </summary>
		internal bool Connect(out string error)
			{
			error = "";

			try
				{
				if( Creds.PermanentToken.IsNotEmpty() )
					{
					m_RefreshToken = Creds.PermanentToken;
					RefreshToken();
					return true;
					}

				//-quirky: we need a full FORM to gain access to WebBrowser control and we also need a WebBrowser control to do what we need to do in the form
				using( Auth dlg = new Auth(this) )
					{
					if( dlg.ShowDialog() != DialogResult.OK )
						{
						error = "Connection not accepted";
						return false;
						}
					}
				return true;
				}
			catch(Exception xe)
				{
				error = xe.Message;
				return false;
				}
			}

		/// <summary>
		/// Builds the browser URL that starts the authorization-code flow. access_type=offline asks
		/// for a refresh token as well, and the redirect URI is URL-encoded because it is itself a
		/// URL inside the query. The scope list fixes which CRM data the token can reach.
		/// </summary>
		internal string GetCodeUrl()
			{
			string scopes = "ZohoCRM.modules.ALL,ZohoCRM.settings.READ,ZohoCRM.users.ALL,ZohoCRM.org.ALL";

			return Hosts.Accounts + string.Format("/oauth/v2/auth?scope={0}&client_id={1}&response_type=code&access_type=offline&prompt=consent&redirect_uri={2}", scopes, Creds.ClientID, HttpUtility.UrlEncode(Creds.RedirectUrl));
			}

		internal void KeepAlive()
			{
			// m_TokenExpiration starts at DateTime.MinValue, so a connection that never got a
			// token refreshes on its first check.
			if( DateTime.Now > m_TokenExpiration )
				RefreshToken();
			}

		/// <summary>
		/// Exchanges the code returned to the redirect URL for access and refresh tokens. It copies
		/// the refresh token into Creds.PermanentToken, so the next Connect with these credentials
		/// takes the no-dialog path.
		/// </summary>
		internal void ObtainAuthToken(string code)
			{
			var resp = JSON.Deserialize<TokenResponse>(HttpPost.GetText(GetNewTokenUrl(code), "POST"));
			Token = resp.access_token;
			m_RefreshToken = resp.refresh_token;
			m_TokenExpiration = DateTime.Now.AddMilliseconds(resp.expires_in);
			m_TokenType = resp.token_type;
			Creds.PermanentToken = m_RefreshToken;
			}

		/// <summary>
		/// Gets a new access token from the stored refresh token; the refresh token itself is kept
		/// as is.
		/// </summary>
		private void RefreshToken()
			{
			var resp = JSON.Deserialize<TokenResponse>(HttpPost.GetText(GetRefreshTokenUrl(), "POST"));
			Token = resp.access_token;
			m_TokenExpiration = DateTime.Now.AddMilliseconds(resp.expires_in);
			m_TokenType = resp.token_type;
			}

		private string GetNewTokenUrl(string code)
			{
			// Index {3} is the encoded redirect URI, which must equal the one sent by GetCodeUrl
			// for the code exchange to be accepted.
			return Hosts.Accounts + string.Format("/oauth/v2/token?code={0}&redirect_uri={3}&client_id={1}&client_secret={2}&grant_type=authorization_code", code, Creds.ClientID, Creds.ClientSecret, HttpUtility.UrlEncode(Creds.RedirectUrl));
			}

		private string GetRefreshTokenUrl()
			{
			return Hosts.Accounts + string.Format("/oauth/v2/token?refresh_token={0}&client_id={1}&client_secret={2}&grant_type=refresh_token", m_RefreshToken, Creds.ClientID, Creds.ClientSecret);
			}

		/// <summary>
		/// Writes text to DataLogRoot/ClientID/fileName, creating the folder first. Callers build
		/// names from module, page or timestamp so that separate calls land in separate files.
		/// </summary>
		internal void LogResponse(string fileName, string responseText)
			{
			if( Creds.DataLogRoot.IsNullOrEmpty() )
				return;

			string dataLogPath = Path.Combine(Creds.DataLogRoot, Creds.ClientID);
			DirectoryEx.EnsurePath(dataLogPath);

			TextIO.ToTextFile(Path.Combine(dataLogPath, fileName), responseText);
			}
		}

	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	public class NameId
		{
		/// <summary>
		/// Matches the name/id pairs the API uses for references such as modified_by, profiles and
		/// lookup values.
		/// </summary>
		public string name { get; set; }
		public string id { get; set; }
		}

	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	public class APIImpl
		{
		//-protected -- children APIs use it
		protected static void CallAPI(Connection conn, string verb, string url,
			Action<HttpPost.Request> requestPrephandler,
			Action<HttpPost.Response> callResultHandler,
			Action<string, int> callErrorHandler
			)
			{
			// The refresh runs before the bearer token is read, so an expired token is not sent.
			// Connection, request and response are disposed once the handler returns, so the
			// handler must read all it needs from resp.
			try
				{
				conn.KeepAlive();
				using( HttpPost.Connection pc = new HttpPost.Connection() )
					{
					using( HttpPost.Request req = pc.CreateRequest(url, verb, new HttpPost.Request.Options() { BearerAuthentication = true, Bearer = conn.Token }) )
						{
						if( requestPrephandler != null )
							requestPrephandler(req);

						using( HttpPost.Response resp = req.Send() )
							{
							// Required: it is called without a null check.
							callResultHandler(resp);
							}
						}
					}
				}
			catch(WebException we )
				{
				ExceptionHandler(conn, we, callErrorHandler);
				// Reached only when ExceptionHandler returns, which happens for WebExceptions
				// other than protocol errors; protocol errors leave as ApplicationException
				// instead.
				throw;
				}
			}

		protected static TValue CallAPI<TValue>(Connection conn, string verb, string url,
			Action<HttpPost.Request> requestPrephandler,
			Func<HttpPost.Response, TValue> callResultHandler,
			Action<string, int> callErrorHandler
			)
			{
			try
				{
				conn.KeepAlive();
				using( HttpPost.Connection pc = new HttpPost.Connection() )
					{
					using( HttpPost.Request req = pc.CreateRequest(url, verb, new HttpPost.Request.Options() { BearerAuthentication = true, Bearer = conn.Token }) )
						{
						if( requestPrephandler != null )
							requestPrephandler(req);

						using( HttpPost.Response resp = req.Send() )
							{
							// Returned from inside the using blocks, so the value is computed
							// before the response is disposed.
							return callResultHandler(resp);
							}
						}
					}
				}
			catch(WebException we )
				{
				ExceptionHandler(conn, we, callErrorHandler);
				throw;
				}
			}

		/// <summary>
		/// Turns HTTP error responses into ApplicationException with the WebException as inner
		/// exception. 401 and 429 throw at once without reaching callErrorHandler. Any other status
		/// has its body read and passed on with the code; for example, a 400 with a JSON body
		/// reaches the handler as (body, 400) before the generic exception. Failures while reading
		/// the body or inside the handler are swallowed so that the generic exception is still
		/// thrown.
		/// </summary>
		private static void ExceptionHandler(Connection conn, WebException webcalle, Action<string, int> callErrorHandler)
			{
			//-quirky but effective detection of probable error
			if( webcalle.Status == WebExceptionStatus.ProtocolError )
				{
				HttpWebResponse wre = webcalle.Response as HttpWebResponse;
				if( wre != null )
					{
					int err = (int) wre.StatusCode;
					switch( err )
						{
						case 401: //-Unauthorised
							throw new ApplicationException("Unauthorized API call", webcalle);

						case 429: //-too many requests
							throw new ApplicationException("Number of API calls exceeded the allowed limit", webcalle);

						default:
							try
								{
								string error = "";
								using( Stream responseStream = wre.GetResponseStream() )
									{
									using( StreamReader jsonResponse = new StreamReader(responseStream) )
										error = jsonResponse.ReadToEnd();
									}

								if( error.IsNotEmpty() && callErrorHandler != null )
									callErrorHandler(error, err);
								}
							catch{}
							break;
						}
					}

				// Also thrown when the protocol error carries no HttpWebResponse.
				throw new ApplicationException("API call error", webcalle);
				}
			}//-ExceptionHandler
		}

	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	public partial class Metadata : APIImpl
		{	
		public const string IdFieldName = "id";
		}
	public partial class Metadata
		{
		private class ModulesResponse
			{
			public List<Module> modules { get; set; }
			}

		//-access URL
		private static string GetModulesUrl()
			{
			return Hosts.Api + "/crm/v2/settings/modules";
			}

		//-get all modules
		public static Dictionary<string, Module> GetModules(Connection conn)
			{
			// The raw text is logged after deserialization. The result is keyed by api_name, the
			// name that field and record URLs take.
			return CallAPI(conn, "GET", GetModulesUrl(), null,
				resp =>
					{
					string text = resp.ReadString();
					ModulesResponse mr = JSON.Deserialize<ModulesResponse>(text);
					conn.LogResponse("GetModules.txt", text);
					return mr.modules.ToSafeDictionary(m => m.api_name);
					},
				(error, code) =>
					{
					conn.LogResponse(string.Format("GetModules.Exception.{0}.txt", code), error);
					}
				);
			}

		/// <summary>
		/// Picks the api name of the field that holds a record's display name. Contacts are
		/// special-cased. Modules with generated_type "default" get singular label plus _Name
		/// (singular_label "Account" gives "Account_Name"), and all others use "Name".
		/// </summary>
		public static string NameFieldName(Module module)
			{
			if( module.api_name == "Contacts" )//-jesus save this zoho teamwork for later... hope they learn from this glitch
				return "Full_Name";

			if( module.generated_type == "default" )
				return module.singular_label + "_Name";

			return "Name";
			}
		}//-class Metadata

	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	public partial class Metadata
		{
		/// <summary>
		/// One entry of the modules listing, filled from its JSON by matching property names;
		/// api_name identifies the module in field and record URLs.
		/// </summary>
		public class Module
			{
			public string id { get; set; }
			public int sequence_number { get; set; }
			public bool api_supported { get; set; }
			public string api_name { get; set; }
			public string module_name { get; set; }
			public string plural_label { get; set; }
			public string singular_label { get; set; }
			public int visibility { get; set; }
			public bool deletable { get; set; }
			public bool creatable { get; set; }
			public bool quick_create { get; set; }
			public bool convertable { get; set; }
			public bool editable { get; set; }
			public bool viewable { get; set; }
			public bool global_search_supported { get; set; }
			public bool flter_supported { get; set; }
			public bool feeds_required { get; set; }
			public bool scoring_supported { get; set; }
			public bool presence_sub_menu { get; set; }
			public int business_card_field_limit { get; set; }
			public string web_link { get; set; }
			public DateTime modified_time { get; set; }
			public NameId modified_by { get; set; }
			public List<NameId> profiles { get; set; }
			public object[] arguments { get; set; }
			public NameId parent_module { get; set; }
			public string generated_type { get; set; }
			}
		}//-class Metadata

	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	public partial class Metadata
		{
		//-help receiving json fields structure
		public class PickListValue
			{
			public string display_value { get; set; }
			public string actual_value { get; set; }
			}

		//-help receiving json fields structure
		public class FormulaDefinition
			{
			public string return_type { get; set; }
			}

		//-help receiving json fields structure
		public class LookupDefinition
			{
			public string module { get; set; }
			public string api_name { get; set; }
			public string display_label { get; set; }
			public string id { get; set; }
			}

		//-help receiving json fields structure
		public class MultiLookupDefinition
			{
			public string connected_module { get; set; }
			public string linking_module { get; set; }
			public string api_name { get; set; }
			public string display_label { get; set; }
			public string id { get; set; }
			}

		//-help receiving json fields structure
		public class Field
			{
			/// <summary>
			/// One field definition of a module; formula, lookup and multiselectlookup carry the
			/// extra definition for those field kinds.
			/// </summary>
			public string id { get; set; }
			public string api_name { get; set; }
			public string field_label { get; set; }
			public string data_type { get; set; }
			public string json_type { get; set; }
			public int length { get; set; }
			public List<PickListValue> pick_list_values { get; set; }
			public bool custom_field { get; set; }
			public bool visible { get; set; }
			public bool read_only { get; set; }
			public bool unique_value { get; set; }
			public bool required { get; set; }
			public FormulaDefinition formula { get; set; }
			public LookupDefinition lookup { get; set; }
			public MultiLookupDefinition multiselectlookup { get; set; }
			}
		}//-class Metadata

	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	//-------------------------
	public partial class Metadata
		{
		//-requesting fields of specific module
		private class FieldsResponse
			{
			public List<Field> fields { get; set; }
			}

		//-access URL
		private static string GetFieldsUrl(string apiModule)
			{
			// The module name is appended without encoding, as it comes from GetModules.
			return Hosts.Api + "/crm/v2/settings/fields?module=" + apiModule;
			}

		//-call for fields of module
		public static Dictionary<string, Field> GetFields(Connection conn, Module module)
			{
			// The log file is named after the module, for example Leads.txt, and error bodies go
			// to names like Leads.Exception.400.txt.
			return CallAPI(conn, "GET", GetFieldsUrl(module.api_name), null,
				resp =>
					{
					string text = resp.ReadString();
					FieldsResponse fr = JSON.Deserialize<FieldsResponse>(text);
					conn.LogResponse(module.api_name + ".txt", text);
					return fr.fields.ToSafeDictionary(f => f.api_name);
					},
				(error, code) =>
					{
					conn.LogResponse(module.api_name + string.Format(".Exception.{0}.txt", code), error);
					}
				);
			}
		}//-class Metadata
	}//-ns DaltaLio.DL.Zoho.Engine
