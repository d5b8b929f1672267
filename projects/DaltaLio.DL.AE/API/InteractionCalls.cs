/*
 * Handles the Interactions endpoint and adds two columns to the interaction schema that carry
 * linked contacts. FillRow flattens the entity's contact ids into a comma-separated LIST_Contacts
 * value. FillEntity rebuilds Contacts from that list plus the single REF_ContactId link, so a
 * mapping can attach one contact through REF_ContactId.
 */
using DaltaLio.Support;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using DaltaLio.DL.AE.API.Classes;

using EVRIVIK.Common;
using EVRIVIK.DataAccess;

namespace DaltaLio.DL.AE.API
{
	public class InteractionCalls : APICalls
	{
		public static APICalls Resolve()
		{
			return APICalls.Resolve(typeof(InteractionCalls));
		}

		protected override Type Entity
		{
			get
			{
				return typeof(Interaction);
			}
		}

		protected override Type EntityList
		{
			get
			{
				return typeof(List<Interaction>);
			}
		}

		protected override string APIObject
		{
			get
			{
				return "Interactions";
			}
		}

		protected override DataTable _Schema(DataSet ds)
		{
			return Interaction.Schema(ds);
		}

		protected override DataTable _Schema(DataTable dt = null)
		{
			return Interaction.Schema(dt);
		}


		protected override void FinishSchema(Connection conn, DataTable dt)
		{
			// LIST_Contacts is read-only, excluded from matching and mapping, and explicitly
			// exportable, so reads fill it but it is never offered as a mapping target.
			DataColumn dcContacts = dt.Columns.Add("LIST_Contacts");
			dcContacts.Caption = "List of Contact Ids";

			DASchema.ColumnProperties DALProp_Contacts = DASchema.AccessColumnProperties(dcContacts);
			DALProp_Contacts.IsReadOnly = true;
			DALProp_Contacts.ExcludeFromMatching = true;
			DALProp_Contacts.ExcludeFromMapping = true;
			DALProp_Contacts.ExplicitelyExportable = true;

			// REF_ContactId can be mapped but is never exported, so its only use is to feed an id
			// into writes through FillEntity.
			DataColumn dcContactId = dt.Columns.Add("REF_ContactId");
			dcContactId.Caption = "Link To: Contact by Contact Id";

			DASchema.ColumnProperties DALProp_ContactId = DASchema.AccessColumnProperties(dcContactId);
			DALProp_ContactId.ExcludeFromMatching = true;
			DALProp_ContactId.ExcludeFromMapping = false;
			DALProp_ContactId.ExplicitelyNonExportable = true;
		}

		public override DataRow FillRow(object entity, DataRow dr, DataTable dt, List<string> columns = null)
		{
			dr = base.FillRow(entity, dr, dt, columns);

			Interaction intr = (Interaction)entity;

			List<string> lContactIds = new List<string>();

			if (intr.Contacts.IsNotEmpty())
			{
				// Example: contacts with ids a1 and b2 give LIST_Contacts "a1,b2"; with no
				// contacts the column is left unset.
				lContactIds = intr.Contacts.Select((InteractionContact ic) => (ic.Id)).ToList<string>();

				dr["LIST_Contacts"] = lContactIds.Join(",");
			}

			return dr;
		}

		public override Object FillEntity(DataRow dr, object entity, List<string> columns = null)
		{
			entity = base.FillEntity(dr, entity, columns);

			Interaction intr = (Interaction)entity;

			DataRowAssistant dra = dr;

			ValueAssistant vaContactIds = dra["LIST_Contacts"];
			ValueAssistant vaContactId = dra["REF_ContactId"];

			List<string> lContactIds = new List<string>();

			// Example: LIST_Contacts "a1,b2" with REF_ContactId "b2" gives contacts a1 and b2,
			// while REF_ContactId "c3" instead appends c3 as a third.
			if (vaContactIds.IsNotBlank)
			{
				lContactIds.AddRange(vaContactIds.TextValue.Split(","));
			}

			if (vaContactId.IsNotBlank)
			{
				string strFKVal = (string)vaContactId;

				if (!lContactIds.Contains(strFKVal))
					lContactIds.Add(strFKVal);
			}

			// When both columns are blank, the Contacts that base.FillEntity produced are kept as
			// they are.
			if (lContactIds.IsNotEmpty())
			{
				intr.Contacts = new List<InteractionContact>();

				foreach (string strContactId in lContactIds)
				{
					intr.Contacts.Add(new InteractionContact { Id = strContactId });
				}
			}

			return entity;
		}
	}
}
