/*
 * Reads, writes and deletes CRM records of one module through APIImpl.CallAPI. GetData pulls pages
 * of up to 200 records in order and crops the first and last pages to honour a skip count and a
 * record limit. Each raw JSON object is wrapped in a Record that also carries the module's field
 * definitions. Insert, update, upsert and delete split their input into chunks, send each chunk as
 * one request and report its size to an optional callback. Request, response and error bodies are
 * logged per module through Connection.LogResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using EVRIVIK.Common;
using EVRIVIK.Net.Internet;
using EVRIVIK.IO; //-json

using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace DaltaLio.DL.Zoho.Engine.API
	{
	//-integrated to zoho json responses
	public class Records : APIImpl
		{
		//-help handle serialization/deserialization for json communication
		private class RecordsCollection
			{
			public List<Dictionary<string, object>> data { get; set; }
			}

		//-access URL
		private static string RecordsUrl(string apiModule)
			{
			return Hosts.Api + string.Format("/crm/v2/{0}", apiModule);
			}
		private static string GetRecordsUrl(string apiModule, int pageNo, int pageSize, List<string> fields = null)
			{
			string url = RecordsUrl(apiModule) + string.Format("?page={0}&per_page={1}", pageNo, pageSize); 
			// A field selection is sent only for 1 to 9 fields; with none or with 10 or more, the
			// URL asks for all fields and every record carries them all.
			if( fields.IsNotEmpty() && fields.Count < 10 )//-less than 10 fields allowed in url
				url += "&fields=" + fields.Join(",");
			return url;
			}
		private static string UpsertRecordsUrl(string apiModule)
			{
			return RecordsUrl(apiModule) + "/upsert";
			}

		//-structure
		public class Record
			{
			/// <summary>
			/// One dictionary instance is shared by every Record of a read.
			/// </summary>
			public Dictionary<string, Metadata.Field> Fields { get; private set; }
			/// <summary>
			/// Raw values keyed by field api name; nested JSON objects and arrays stay as JToken
			/// values for AsObject to convert.
			/// </summary>
			public Dictionary<string, object> Data { get; private set; }

			internal Record(Dictionary<string, Metadata.Field> fields, Dictionary<string, object> data)
				{
				Fields = fields;
				Data = data;
				}
			public NameId AsLookupValue(object data)
				{
				return AsObject<NameId>(data);
				}
			public List<T> AsList<T>(object data)
				{
				return AsObject<List<T>>(data);
				}
			/// <summary>
			/// Plain cast: a value that is not a JToken, such as one set by hand, throws
			/// InvalidCastException.
			/// </summary>
			public T AsObject<T>(object data)
				{
				return ((JToken) data).ToObject<T>();
				}
			}

		//-get all data from zoho, for module, using selected fields
		public static List<Record> GetData(Connection conn, Metadata.Module module, Dictionary<string, Metadata.Field> fields = null, List<string> fieldsToLoad = null, int recordsToReturn = -1, int recordsToSkip = -1)
			{
			// Without field definitions an extra call loads them. -1 for either count means no
			// limit or no skip.
			if( fields == null)
				fields = Metadata.GetFields(conn, module);

			conn.KeepAlive();

			List<Record> records = new List<Record>();

			int pageNo = 1;
			int pageSize = 200; //-this is hardcoded, due to unknown rules for large pages (max allowed is 200 per zoho doc?)

			int skipPage = -1;
			int skipRow = -1;
			int takePage = -1;
			int takeRow = -1;
			// Converts absolute counts into 1-based page numbers and 0-based rows. Skipping 250
			// with pages of 200 gives skipPage 2 and skipRow 50; returning 100 then gives x 350,
			// takePage 2 and takeRow 149, so rows 50..149 of page 2 are kept.
			if( recordsToSkip > 0 )
				{
				skipPage = (recordsToSkip / pageSize) + 1;
				skipRow = recordsToSkip % pageSize;
				}
			if( recordsToReturn > 0 )
				{
				if( recordsToSkip == -1 )
					{
					skipPage = 1;
					skipRow = 0;
					}

				int x = (recordsToSkip != -1 ? recordsToSkip : 0) + recordsToReturn; 
				takePage = (x / pageSize) + 1;
				takeRow = (x % pageSize) - 1;
				// An x on an exact page boundary, such as 400, would point at row -1 of page 3;
				// this moves it to row 199 of page 2.
				if( takeRow == -1 )
					{
					takePage--;
					takeRow = pageSize - 1;
					}
				}


			bool keepRollin = true;
			while( keepRollin )
				{
				// A null page, from an empty or null-deserializing body, ends the read.
				IEnumerable<Record> pageData = _GetPageData(conn, module, fields, fieldsToLoad, pageNo, pageSize);
				if( pageData == null )
					break;

				int count = pageData.Count();
				// Pages before skipPage add nothing but are still fetched, since paging always
				// starts at page 1.
				if( count > 0 && (skipPage == -1 || skipPage <= pageNo) && (takePage == -1 || takePage >= pageNo) )
					{
					//-cropping first page: start at skipRow
					//-cropping last page: stop at takeRow
					//-first and last pages may be the same
					int startRow = 0;
					int endRow = count - 1;
					if( pageNo == skipPage )
						startRow = skipRow;
					if( pageNo == takePage )
						endRow = takeRow;

					// A skipRow beyond the end of a short page adds nothing.
					if( startRow < count )
						{
						if( endRow >= count )
							endRow = count - 1;
						int rowsToTake = endRow - startRow + 1;

						var recs = pageData;
						if( startRow > 0 )
							recs = recs.Skip(startRow);
						recs = recs.Take(rowsToTake);

						records.AddRange(recs);
						}
					}

				// A short page means the module has no more records, and reaching takePage means
				// the limit is met.
				if( count < pageSize || ( takePage != -1 && takePage <= pageNo ) )
					break;
				pageNo++;
				}

			return records;
			}

		private static IEnumerable<Record> _GetPageData(Connection conn, Metadata.Module module, Dictionary<string, Metadata.Field> fields, List<string> fieldsToLoad, int pageNo, int pageSize)
			{
			return CallAPI(conn, "GET", GetRecordsUrl(module.api_name, pageNo, pageSize, fieldsToLoad), null,
				resp =>
					{
					string text = resp.ReadString();
					if( text.IsNullOrEmpty() )
						return null;

					RecordsCollection rc = JSON.Deserialize<RecordsCollection>(text);
					if( rc == null )
						return null;

					string flds = "";
					if( fieldsToLoad.IsNotEmpty() )
						flds = string.Format("Flds{0}.", fieldsToLoad.Count);

					conn.LogResponse(module.api_name + ".Records." + flds + pageNo + ".txt", text);

					// Lazy: the Record objects are built when GetData counts and copies the page.
					return rc.data.Select(d => new Record(fields, d));
					},
				(error, code) =>
					{
					conn.LogResponse(module.api_name + ".Records..Exception." + code + ".txt", error);
					}
				);
			}

		//-write data to zoho using API
		//-updateNotification receives same number of records affected
		public static void InsertData(Connection conn, Metadata.Module module, List<Record> records, Action<int> updateNotification)
			{
			UpsertData(conn, "POST", module, records, updateNotification);
			}
		public static void UpdateData(Connection conn, Metadata.Module module, List<Record> records, Action<int> updateNotification)
			{
			UpsertData(conn, "PUT", module, records, updateNotification);
			}
		public static void UpsertData(Connection conn, Metadata.Module module, List<Record> records, Action<int> updateNotification)
			{
			UpsertData(conn, "UPSERT", module, records, updateNotification);
			}
		private static void UpsertData(Connection conn, string command, Metadata.Module module, List<Record> records, Action<int> updateNotification)
			{
			// offset carries over between chunks, so records are sent in list order. An empty list
			// sends nothing and never calls updateNotification.
			int offset = 0;
			int take = 50; //-self-imposed max chunk size

			while( offset < records.Count )
				{
				List<Record> chunk = new List<Record>();
				for( ; offset < records.Count && chunk.Count <= take ; offset++ )
					chunk.Add(records[offset]);

				_UpsertData(conn, command, module, chunk);

				if( updateNotification != null )
					updateNotification(chunk.Count);
				}
			}
		private static void _UpsertData(Connection conn, string command, Metadata.Module module, List<Record> records)
			{
			string url = RecordsUrl(module.api_name);
			// UPSERT is not an HTTP verb: it selects the /upsert endpoint and is sent as POST.
			if( command == "UPSERT" )
				{
				url += "/upsert";
				command = "POST";
				}

			// One timestamp names the request, result and exception log files of this chunk so
			// they can be matched up.
			DateTime dtNow = DateTime.Now;
			// The body becomes {"data":[...]}, built from each record's Data dictionary.
			RecordsCollection submission = new RecordsCollection() { data = records.Select(r => r.Data).ToList() };
			CallAPI(conn, command, url,
				req =>
					{
					string reqtext = JSON.Serialize(submission);
					conn.LogResponse(module.api_name + ".Upsert." + dtNow.ToString("yyyyMMdd-HHmmssfff") + ".Request.txt", reqtext);
					req.SetData("application/json", reqtext);
					},
				resp =>
					{
					string respText = resp.ReadString();
					conn.LogResponse(module.api_name + ".Upsert." + dtNow.ToString("yyyyMMdd-HHmmssfff") + ".Result.txt", respText);
					Trace.WriteLine(respText);
					},
				(error, code) =>
					{
					conn.LogResponse(module.api_name + ".Upsert." + dtNow.ToString("yyyyMMdd-HHmmssfff") + ".Exception." + code + ".txt", error);
					}
				);
			}//-_UpsertData

		//-delete data from zoho using API
		//-updateNotification receives same number of records affected
		public static void DeleteData(Connection conn, Metadata.Module module, List<string> records, Action<int> updateNotification)
			{
			int offset = 0;
			int take = 50; //-self-imposed max chunk size

			while( offset < records.Count )
				{
				List<string> chunk = new List<string>();
				for( ; offset < records.Count && chunk.Count <= take ; offset++ )
					chunk.Add(records[offset]);

				_DeleteData(conn, module, chunk);

				if( updateNotification != null )
					updateNotification(chunk.Count);
				}
			}
		private static void _DeleteData(Connection conn, Metadata.Module module, List<string> records)
			{
			DateTime dtNow = DateTime.Now;
			string submission = records.Join(",");
			// The ids travel comma-separated in the query string.
			string url = RecordsUrl(module.api_name) + "?ids=" + submission;
			CallAPI(conn, "DELETE", url,
				req =>
					{
					string reqtext = JSON.Serialize(submission);
					conn.LogResponse(module.api_name + ".Delete." + dtNow.ToString("yyyyMMdd-HHmmssfff") + ".Request.txt", reqtext);
					req.SetData("application/json", reqtext);
					},
				resp =>
					{
					string respText = resp.ReadString();
					conn.LogResponse(module.api_name + ".Delete." + dtNow.ToString("yyyyMMdd-HHmmssfff") + ".Result.txt", respText);
					Trace.WriteLine(respText);
					},
				(error, code) =>
					{
					conn.LogResponse(module.api_name + ".Delete." + dtNow.ToString("yyyyMMdd-HHmmssfff") + ".Exception." + code + ".txt", error);
					}
				);
			}

		}//-Records
	}//-ns
