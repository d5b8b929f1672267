/*
 * Handles the Contacts endpoint with paging turned on. It builds the contact schema from
 * Contact.Schema, labels its columns with captions from the metadata call, and offers a static
 * Select that narrows results to one group.
 */
using DaltaLio.Support;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using EVRIVIK.Common;

using DaltaLio.DL.AE.API.Classes;

namespace DaltaLio.DL.AE.API
{
	public class ContactCalls : APICalls
	{
		protected override bool SupportPaging
		{
			get
			{
				return true;
			}
		}

		public static APICalls Resolve()
		{
			return APICalls.Resolve(typeof(ContactCalls));
		}

		protected override Type Entity
		{
			get
			{
				return typeof(Contact);
			}
		}

		protected override Type EntityList
		{
			get
			{
				return typeof(List<Contact>);
			}
		}

		protected override string APIObject
		{
			get
			{
				return "Contacts";
			}
		}

		protected override DataTable _Schema(DataSet ds)
		{
			return Contact.Schema(ds);
		}

		protected override DataTable _Schema(DataTable dt = null)
		{
			return Contact.Schema(dt);
		}


		/// <summary>
		/// Each metadata Name must match an existing column, because the indexer's result has its
		/// Caption set without a null check.
		/// </summary>
		protected override void FinishSchema(Connection conn, DataTable dt)
		{
			IList metadata = MetadataCalls.Select(conn);

			foreach (Metadata m in metadata)
			{
				dt.Columns[m.Name].Caption = m.Value;
			}
		}

		public static List<Contact> Select(Connection conn, string groupId, string filter = null)
		{
			// A non-empty groupId becomes the extra query groupId=<id>, and an empty one adds
			// nothing; the as cast yields null when Select found no contacts.
			return Resolve().Select(conn, filter, (groupId.IsNotEmpty() ? ("groupId=" + groupId) : "")) as List<Contact>;
		}

	}
}
