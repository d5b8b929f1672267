/*
 * Copies rows of DataTables into the ACT database through ACTFM as histories, notes,
 * opportunities, products, opportunity product lines and activities. Histories, notes and
 * activities walk every row of the table and create a new record for each one. Opportunities,
 * products and opportunity product lines walk a DataView of added, modified and deleted rows and
 * create, update or delete according to each row's RowState. Each row runs in its own try block,
 * and an exception is logged through Instrumentation.Exception before the loop moves on. After
 * each row, _WriteTracker is given the running count, and the writer returns as soon as it answers
 * false.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.GraphicsEx;

using SABuffer=Act.Shared.Buffer.Buffer;

using Act.Shared;
using Act.Shared.Buffer;
using Act.Shared.Collections;

using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Composers;
using Act.Framework.Contacts;
using Act.Framework.Events;
using Act.Framework.Groups;
using Act.Framework.Opportunities;

using Act.Framework.Activities;
using Act.Framework.Activities.Calendar;
using Act.Framework.Activities.Recurrence;

using Act.Framework.Audits;
using Act.Framework.ComponentModel;
using Act.Framework.Emails;
using Act.Framework.Entities;
using Act.Framework.Faxes;
using Act.Framework.Generics;
using Act.Framework.Histories;
using Act.Framework.Notes;
using Act.Framework.SupplementalFiles;
using Act.Framework.Users;

using DaltaLio.Support;


namespace DaltaLio.DL.ACT.DataAccess
{
	public partial class ACTConnection : DaltaLio.DL.DataAccess.DAConnection
	{
		#region ACT methods
		private void WriteHistory(DataTable dt, List<string> columns)
		{
			int counter = 0;
			foreach (DataRow row in dt.Rows)
			{
				try
				{
					DataRowAssistant ractRow = (DataRowAssistant)row;
					// The creator is the current user's own contact record from GetMyRecord, not
					// the managing user resolved further down.
					Act.Framework.Histories.History history = ACTFM.Histories.CreateHistory();
					history.CreateUserID = ACTFM.Contacts.GetMyRecord().ID;

					history.HistoryType = ACTFM.Histories.GetHistoryType(ractRow["HISTORY_TYPE"].TextValue);
					// Regarding falls back to the type name. For example, HISTORY_TYPE "Call" with
					// a blank REGARDING gives Regarding "Call".
					history.Regarding = ractRow["REGARDING"].IsNotBlank ? ractRow["REGARDING"].TextValue : ractRow["HISTORY_TYPE"].TextValue;
					history.Details = ractRow["DETAILS"];
					history.StartTime = ractRow["START_TIME"];

					// A missing end time makes the entry zero-length, ending at its start time.
					if (ractRow["END_TIME"].IsNull)
						history.EndTime = history.StartTime;
					else
						history.EndTime = ractRow["END_TIME"];

					// A null result from a lookup sets no link of that kind.
					List<Contact> contacts = LookupContacts(ractRow);
					if (contacts != null)
						foreach (Contact contact in contacts)
							history.ContactList = ACTFM.Contacts.GetContactAsContactList(contact);

					List<Company> companies = LookupCompanies(ractRow);
					if (companies != null)
						foreach (Company company in companies)
							history.CompanyList = ACTFM.Companies.GetCompanyAsCompanyList(company);

					List<Group> groups = LookupGroups(ractRow);
					if (groups != null)
						foreach (Group group in groups)
							history.GroupList = ACTFM.Groups.GetGroupAsGroupList(group);

					List<Opportunity> opportunities = LookupOpportunities(ractRow);
					if (opportunities != null)
						foreach (Opportunity opportunity in opportunities)
							history.OpportunityList = ACTFM.Opportunities.GetOpportunityAsOpportunityList(opportunity);

					// When no contact, company, group or opportunity resolved, the history is tied
					// to the current user's own contact so it is not left with no association.
					if (history.ContactList == null && history.CompanyList == null && history.GroupList == null && history.OpportunityList == null)
						history.ContactList = ACTFM.Contacts.GetContactAsContactList(ACTFM.Contacts.GetMyRecord());

					// An attachment is built only when a file name is present. A null from
					// GenerateAttachment leaves the history without one.
					if (ractRow["ATTACHMENT_FILENAME"].IsNotBlank)
					{
						Attachment attachment = GenerateAttachment(
							AttachmentMate.History,
							ractRow["ATTACHMENT_NAME"],
							ractRow["ATTACHMENT_FILENAME"],
							ractRow["ATTACHMENT_SHORTCUT"]);

						if (attachment != null)
							history.Attachment = attachment;
					}

					User managingUser = GetUser(ractRow);
					if (managingUser != null)
						history.ManageUserID = managingUser.ID;

					// Update commits the history. Any exception up to this point is caught below,
					// so the failing row is skipped and the loop continues.
					history.Update();
				}
				catch (Exception ex)
				{
					Instrumentation.Exception(ex, "");
				}

				// Failed rows are counted too, because the increment sits outside the try. When
				// _WriteTracker returns false, the remaining rows are not written.
				counter++;
				if (!_WriteTracker(dt, counter))
					return;
			}
		}


		private void WriteNotes(DataTable dt, List<string> columns)
		{
			int counter = 0;
			foreach (DataRow row in dt.Rows)
			{
				try
				{
					#region
					DataRowAssistant rowx = (DataRowAssistant)row;

					Note n = ACTFM.Notes.CreateNote();
					n.CreateUserID = ACTFM.Contacts.GetMyRecord().ID;

					// The note type is fixed for every row, whatever links the row resolves to.
					n.NoteType = new NoteType(SystemNoteType.AttachedToContact /* 100 */);
					n.NoteText = rowx["NOTE_TEXT"];
					// When NOTE_TIME is null, DisplayDate keeps whatever CreateNote gave it.
					if (!rowx["NOTE_TIME"].IsNull)
						n.DisplayDate = rowx["NOTE_TIME"];


					List<Contact> contacts = LookupContacts(rowx);
					if (contacts != null)
						foreach (Contact contact in contacts)
							n.ContactList = ACTFM.Contacts.GetContactAsContactList(contact);


					List<Company> companies = LookupCompanies(rowx);
					if (companies != null)
						foreach (Company company in companies)
							n.CompanyList = ACTFM.Companies.GetCompanyAsCompanyList(company);


					List<Group> groups = LookupGroups(rowx);
					if (groups != null)
						foreach (Group group in groups)
							n.GroupList = ACTFM.Groups.GetGroupAsGroupList(group);


					List<Opportunity> opportunities = LookupOpportunities(rowx);
					if (opportunities != null)
						foreach (Opportunity opportunity in opportunities)
							n.OpportunityList = ACTFM.Opportunities.GetOpportunityAsOpportunityList(opportunity);

					User managingUser = GetUser(rowx);
                    if (managingUser != null)
						n.ManageUserID = managingUser.ID;

					// Same fallback as for histories: a note with no resolved links is attached to
					// the current user's own contact.
					if (n.ContactList == null && n.CompanyList == null && n.GroupList == null && n.OpportunityList == null)
						n.ContactList = ACTFM.Contacts.GetContactAsContactList(ACTFM.Contacts.GetMyRecord());


					if (rowx["ATTACHMENT_FILENAME"].IsNotBlank)
					{
						Attachment a = GenerateAttachment(AttachmentMate.Note, rowx["ATTACHMENT_NAME"], rowx["ATTACHMENT_FILENAME"], rowx["ATTACHMENT_SHORTCUT"]);
						if (a != null)
							n.Attachment = a;
					}

					n.Update();
					#endregion
				}
				catch(Exception ex)
				{
					Instrumentation.Exception(ex, "");
				}

				counter++;
				if (!_WriteTracker(dt, counter))
					return;
			}
		}


		private void WriteOpportunities(DataTable dt, List<string> columns)
		{

			// Clears the products cache before this pass looks up products by code for the
			// optional product line.
			ResetProductsCache();


			#region
			/// entanglements occur with referential fields if present, so buh-bye!
			///
			///
			columns.Remove("STATUSNUM");
			// Taking these names out of the columns list keeps UpdateEntity from writing them
			// generically. Status and stage are set explicitly further down, and process only
			// selects the stage.
			columns.Remove("PROCESS");
			columns.Remove("STAGE");
			#endregion



			// Deleted rows are included. For them the DataRowView exposes the original values,
			// which is why the ID and references are read through viewx rather than the row.
			DataView view = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted);
			int counter = 0;


			/// might be a pricey proposition on large datasets
			///
			DBFieldDescriptor[] fields = this.GetFields("Opportunities", ACTDescriptorsOpportunities);


			foreach (DataRowView rowView in view)
			{
				try
				{
					DataRow row = rowView.Row;
					DataRowAssistant rowx = (DataRowAssistant)row;
					DataRowAssistant viewx = (DataRowAssistant)rowView;
					// Unchanged rows are skipped. Like every continue inside the try, this jumps
					// past the counter, so the row is not reported to _WriteTracker.
					if (row.RowState == DataRowState.Unchanged)
						continue;


					Opportunity o = null;


					/// load process/stage references
					///
					OpportunityProcess pr = OpportunityProcess.GetProcess(viewx["PROCESS"]);
					Stage st = null;
					if (pr != null)
						st = pr.GetStage(viewx["STAGE"]);


					// An added or modified row whose process or stage does not resolve is skipped
					// silently.
					if (row.RowState != DataRowState.Deleted)
					{
						if (pr == null || st == null)
							continue;
					}


					// Existing opportunities are fetched by the GUID in the entity ID column.
					// Element 0 of the result is the one requested.
					if (row.RowState == DataRowState.Modified || row.RowState == DataRowState.Deleted)
					{
						/// load an existing if modified or deleting...
						///
						System.Guid id = (Guid)GuidValue.Get((string)viewx[constACTEntityIDField]);
						o = ACTFM.Opportunities.GetOpportunities(new System.Guid[] { id }, null)[0];

						/// primitive remove should not create any side-effect
						/// history records... I think...
						///
						if (row.RowState == DataRowState.Deleted)
						{
							// After deletion the row needs no further work. The continue also
							// bypasses the counter.
							ACTFM.Opportunities.DeleteMutableEntity(o);
							continue;
						}
					}
					else if (row.RowState == DataRowState.Added)
					{
						/// handle BulkMerge and NewRows alike. (ACT seems to ignore ID's)
						///
						o = ACTFM.Opportunities.CreateOpportunity();
						if (o == null)
							continue;
					}

					/// manipulate remotely aggregate data sets via
					/// API
					///

					List<Contact> contacts = LookupContacts(rowx);
					if (contacts != null && contacts.Count > 0)
					{
						/// load up the id set
						///
						Guid[] gids = new Guid[contacts.Count];
						// Copies the IDs in lookup order into an array sized to the list.
						int counterz = 0;
						foreach (Contact c in contacts)
						{
							gids[counterz] = c.ID;
							counterz++;
						}

						/// add and remove contacts from relationship
						/// (2 optional params)
						///
						o.UpdateContacts(gids, null);
					}


					List<Company> companies = LookupCompanies(rowx);
					if (companies != null && companies.Count > 0)
					{
						/// load up the id set
						///
						Guid[] gids = new Guid[companies.Count];
						int counterz = 0;
						foreach (Company c in companies)
						{
							gids[counterz] = c.ID;
							counterz++;
						}

						/// add and remove companies from relationship
						/// (2 optional params)
						///
						o.UpdateCompanies(gids, null);
					}


					List<Group> groups = LookupGroups(rowx);
					if (groups != null && groups.Count > 0)
					{
						/// load up the id set
						///
						Guid[] gids = new Guid[groups.Count];
						int counterz = 0;
						foreach (Group g in groups)
						{
							gids[counterz] = g.ID;
							counterz++;
						}

						/// add and remove groups from relationship
						/// (2 optional params)
						///
						o.UpdateGroups(gids, null);
					}


					// With no resolvable managing user, the record manager is left as it is.
					User managingUser = GetUser(rowx);
                    if (managingUser != null)
						o.SetRecordManager(managingUser);




					#region status
					// Maps the literals ClosedWon and ClosedLost to Won and Lost before converting
					// by name to OpportunityStatus. Other literals are converted unchanged. Status
					// is assigned only when it differs.
					string viabilityLit = rowx["STATUSNUM"];
					if (viabilityLit == "ClosedWon")
						viabilityLit = "Won";

					if (viabilityLit == "ClosedLost")
						viabilityLit = "Lost";

					OpportunityStatus os = (OpportunityStatus)StringValue.Get(viabilityLit).ToEnum(typeof(OpportunityStatus));
					if (o.Status != os)
						o.Status = os;


					// st is non-null here, because added and modified rows without it were skipped
					// above and deleted rows have already left. The stage is replaced only when
					// the opportunity already has one with a different ID.
					Stage stage = o.Stage;
					if (stage != null)
					{
						if (!stage.ID.Equals(st.ID))
							o.Stage = st;
					}
					#endregion



					// UpdateEntity writes the remaining mapped columns using the field
					// descriptors. The first Update commits them before any product line is
					// attached.
					UpdateEntity(row, columns, o, fields);
					o.Update();

					// One optional product line per row, named by product code in __OPP_PROD__. If
					// the code does not resolve, no line is added.
					if (!(rowx["__OPP_PROD__"].IsBlank))
					{
						string prodCode = rowx["__OPP_PROD__"];

						decimal prodQty = rowx["__OPP_PRODQTY__"];
						decimal prodPrice = rowx["__OPP_PRODPRICE__"];
						decimal prodCost = rowx["__OPP_PRODCOST__"];
						decimal prodDis = rowx["__OPP_PRODDISCOUNT_"];

						Product product = GetProduct(prodCode);
						if (product != null)
						{
							// A zero quantity with a positive price becomes one. For example, qty
							// 0 and price 50 gives qty 1, price 50. Qty 0 with price 0 stays 0.
							if (prodQty == decimal.Zero && prodPrice > decimal.Zero)
								prodQty = decimal.One;

							// A zero price takes the catalog price from the product.
							if (prodPrice == decimal.Zero)
								prodPrice = product.Price;

							// Discounts of one or more are divided by SDKBUFFER. Values below one
							// are used as given.
							if (prodDis >= decimal.One)
								prodDis = prodDis / SDKBUFFER;

							// The line copies name and item number from the catalog product and is
							// committed with its own Update before being attached to the
							// opportunity.
							OpportunityProduct op = ACTFM.Products.OpportunityProductManager.CreateCustomEntity();
							op.Name = product.Name;
							op.ItemNumber = product.ItemNumber;

							op.ProductID = product.ID;
							op.Quantity = prodQty;
							op.Price = prodPrice;
							op.Cost = prodCost;
							op.Discount = prodDis;
							op.Update();
							o.UpdateProducts(new OpportunityProduct[] { op }, null);
						}
					}

					/// do final update, some stuff may not
					/// be supported... SetRecordManager (for one)
					/// Possible bug... if SetRecordManager is the
					/// last command then product lines do not commit
					/// but they do if the set is the 1st command
					/// kind of a hack to enforce ordering like so,
					/// then we will do a Final Update to ensure
					/// for all of these now buggy calls...
					///
					o.Update();
				}
				catch (Exception ex)
				{
					Instrumentation.Exception(ex, "");
				}

				counter++;
				if (!_WriteTracker(dt, counter))
					return;
			}
		}


		private void WriteProducts(DataTable dt, List<string> columns)
		{

			// Rebuilds the products cache from scratch so GetProduct by ID and the cache updates
			// below work against current data.
			ResetProductsCache();
			BuildProductsCache();

			DataView view = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted);
			int counter = 0;


			/// might be a pricey proposition on large datasets
			///
			DBFieldDescriptor[] fields = this.GetFields("Products", "GetFieldDescriptors");


			foreach (DataRowView rowView in view)
			{
				try
				{
					DataRow row = rowView.Row;
					DataRowAssistant rowx = (DataRowAssistant)row;
					DataRowAssistant viewx = (DataRowAssistant)rowView;
					if (row.RowState == DataRowState.Unchanged)
						continue;

					Product p = null;
					string pname = "", pupc = "";
					decimal pcost = 0, pprice = 0;
					// Field values are read only for live rows. A deleted DataRow's current values
					// cannot be read.
					if (row.RowState != DataRowState.Deleted)
					{
						pname = rowx["NAME"];
						pupc = rowx["ITEMNUMBER"];
						pcost = rowx["COST"];
						pprice = rowx["PRICE"];
					}

					// The product to change or delete is looked up by its entity ID. A product
					// that cannot be found is skipped.
					if (row.RowState == DataRowState.Modified || row.RowState == DataRowState.Deleted)
					{
						/// load an existing if modified or deleting...
						///
						System.Guid id = (Guid)GuidValue.Get((string)viewx[constACTEntityIDField]);
						Product p2 = GetProduct(id);
						if (p2 == null)
							continue;
						p = p2;


						if (p != null)
						{
							if (row.RowState == DataRowState.Deleted)
							{
								Product[] products = { p };
								// Removes the product from the cache before deleting it, so later
								// lookups in this pass do not return it.
								this.UncacheProduct(p);
								ACTFM.Products.DeleteProducts(products);
								continue;
							}
							else
							{
								// Modified rows overwrite name, price, cost and item number from
								// the row before the generic column update.
								p.Name = pname;
								p.Price = pprice;
								p.Cost = pcost;
								p.ItemNumber = pupc;
							}
						}
					}
					else if (row.RowState == DataRowState.Added)
					{
						// New products are created with the row's name, item number, price and
						// cost, then cached so later rows in the same table can find them.
						Product p2 = ACTFM.Products.CreateProduct(pname, pupc, pprice, pcost);
						if (p2 != null)
							this.CacheProduct(p2);
						p = p2;
					}

					// UpdateEntity then writes any other mapped columns onto the product.
					UpdateEntity(row, columns, p, fields);
				}
				catch (Exception ex)
				{
					Instrumentation.Exception(ex, "");
				}

				counter++;
				if (!_WriteTracker(dt, counter))
					return;
			}
		}


		private void WriteOppProducts(DataTable dt, List<string> columns)
		{
			// The products cache is rebuilt so GetProduct(rowx) can resolve the row's product
			// reference.
			ResetProductsCache();
			BuildProductsCache();

			DataView view = new DataView(dt, "", "", DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted);
			int counter = 0;


			/// might be a pricey proposition on large datasets
			///
			DBFieldDescriptor[] fields = ACTFM.Products.OpportunityProductManager.GetFieldDescriptors();


			foreach (DataRowView rowView in view)
			{
				try
				{
					DataRow row = rowView.Row;
					DataRowAssistant rowx = (DataRowAssistant)row;
					DataRowAssistant viewx = (DataRowAssistant)rowView;
					if (row.RowState == DataRowState.Unchanged)
						continue;

					OpportunityProduct op = null;

					// Both references are resolved up front from the row's own values.
					Opportunity opp = GetOpportunity(rowx);
					Product product = this.GetProduct(rowx);

					if (row.RowState == DataRowState.Modified || row.RowState == DataRowState.Deleted)
					{
					}
					else if (row.RowState == DataRowState.Added)
					{
						// Throwing here lands in the catch below, so the row is logged and still
						// counted, unlike rows skipped with continue.
						if (opp == null)
							throw new ApplicationException("Cannot resolve opportunity reference");


						if (product == null)
							throw new ApplicationException("Cannot resolve product reference");


						op = ACTFM.Products.OpportunityProductManager.CreateCustomEntity();
						op.ProductID = product.ID;
					}


					// Name, item number, price and cost are copied from the catalog product and
					// the discount is reset to zero. UpdateEntity may then override these with
					// values from the row's columns.
					op.Name = product.Name;
					op.ItemNumber = product.ItemNumber;
					op.Price = product.Price;
					op.Cost = product.Cost;
					op.Discount = decimal.Zero;



					UpdateEntity(row, columns, op, fields);
					op.Update();
					// The committed line is attached to the resolved opportunity.
					opp.UpdateProducts(new OpportunityProduct[] { op }, null);
				}
				catch (Exception ex)
				{
					Instrumentation.Exception(ex, "");
				}

				counter++;
				if (!_WriteTracker(dt, counter))
					return;
			}
		}


		private void WriteActivities(DataTable dt, List<string> columns)
		{
			int counter = 0;
			foreach (DataRow row in dt.Rows)
			{
				try
				{
					DataRowAssistant rowx = (DataRowAssistant)row;

					// The activity type is looked up by its name, and the end time defaults to the
					// start time.
					ActivityType at = ACTFM.Activities.GetActivityType(rowx["ACTIVITY_TYPE"].TextValue);
					DateTime stime = rowx["START_TIME"];
					DateTime etime = stime;

					if (!rowx["END_TIME"].IsNull)
						etime = rowx["END_TIME"];



					User managingUser = GetUser(rowx);



					Contact primContact = null;

					Company primCompany = null;

					Opportunity primOpportunity = null;

					Group primGroup = null;


					// When a managing user resolves, the activity is created under that user's ID.
					// Otherwise the overload without a user is used.
					ActivityTemplate actMaster = null;
					if (managingUser != null)
						actMaster = ACTFM.Activities.CreateActivity(at, stime, etime, managingUser.ID);
					else
						actMaster = ACTFM.Activities.CreateActivity(at, stime, etime);




					// The first entry of each lookup is remembered as the primary contact,
					// company, group or opportunity. Every contact is added to ActivityContacts.
					List<Contact> contacts = LookupContacts(rowx);
					if (contacts != null)
						foreach (Contact contact in contacts)
						{
							if (primContact == null)
								primContact = contact;

							actMaster.ActivityContacts.Add(contact);
						}

					List<Company> companies = LookupCompanies(rowx);
					if (companies != null)
						foreach (Company company in companies)
						{
							if (primCompany == null)
								primCompany = company;

							actMaster.SetCompanies(ACTFM.Companies.GetCompanyAsCompanyList(company));
						}


					List<Group> groups = LookupGroups(rowx);
					if (groups != null)
						foreach (Group group in groups)
						{
							if (primGroup == null)
								primGroup = group;

							actMaster.SetGroups(ACTFM.Groups.GetGroupAsGroupList(group));
						}


					List<Opportunity> opportunities = LookupOpportunities(rowx);
					if (opportunities != null)
						foreach (Opportunity opportunity in opportunities)
						{
							if (primOpportunity == null)
								primOpportunity = opportunity;

							actMaster.SetOpportunities(ACTFM.Opportunities.GetOpportunityAsOpportunityList(opportunity));
						}




					// An activity always gets at least one contact: the managing user's contact
					// when one resolved, otherwise the current user's own record.
					if (primContact == null)
					{
						Contact me = managingUser != null ? managingUser.Contact : ACTFM.Contacts.GetMyRecord();
						actMaster.ActivityContacts.Add(me);
						primContact = me;
					}



					// An unparseable colour, returned as Color.Empty, leaves the banner colour
					// unchanged.
					if (rowx["BANNERCOLOR"].IsNotBlank)
					{
						Color c = ColorServices.ParseColor(rowx["BANNERCOLOR"]);
						if (c != Color.Empty)
							actMaster.BannerColor = c;
					}


					// Regarding falls back to the activity type name when blank, as for histories.
					actMaster.Regarding = rowx["REGARDING"].IsNotBlank ? rowx["REGARDING"] : rowx["ACTIVITY_TYPE"];
					actMaster.Details = rowx["DETAILS"];
					actMaster.IsTimeless = rowx["ISTIMELESS"];
					actMaster.IsAlarmed = rowx["ISALARMED"];
					actMaster.LeadMinutes = rowx["LEADMINUTES"];
					actMaster.UseAllDayBanner = rowx["USEBANNER"];
					actMaster.ExternalId = rowx["EXTERNALID"];
					actMaster.IsEvent = rowx["ISEVENT"];
					actMaster.IsPrivate = rowx["ISPRIVATE"];
					actMaster.Location = rowx["LOCATION"];




					if (rowx["PRIORITY"].IsNotBlank)
					{
						// A priority name that does not resolve leaves the default priority.
						ActivityPriority ap = ACTFM.Activities.GetActivityPriority(rowx["PRIORITY"].TextValue);
						if (ap != null)
							actMaster.Priority = ap;
					}


					// SOURCENUM is parsed by enum name, ignoring case. An unmatched value throws
					// before Update, so the activity for that row is not saved.
					if (rowx["SOURCENUM"].IsNotBlank)
						actMaster.SourceId = (ActivityRecordSource)System.Enum.Parse(typeof(ActivityRecordSource), rowx["SOURCENUM"], true);


					if (rowx["ATTACHMENT_FILENAME"].IsNotBlank)
					{
						Attachment a = GenerateAttachment(AttachmentMate.Activity, rowx["ATTACHMENT_NAME"], rowx["ATTACHMENT_FILENAME"], rowx["ATTACHMENT_SHORTCUT"]);
						if (a != null)
							actMaster.Attachment = a;
					}

					// The activity is committed before any clearing, because clearing finds it
					// again by ActivityId.
					actMaster.Update();



					// A cleared activity also gets a completion history. A blank ISCOMPLETE counts
					// as complete, and the type comes from ActivityType2HistoryType using the
					// activity's type and that flag.
					if (rowx["ISCLEARED"].BoolValue)
					{
						ValueAssistant complete = rowx["ISCOMPLETE"];
						bool compl = true;
						if (!complete.IsBlank)
							compl = complete;
						History h = ACTFM.Histories.CreateHistory();
						h.CreateUserID = ACTFM.Contacts.GetMyRecord().ID;
						h.HistoryType = new HistoryType(ActivityType2HistoryType(actMaster.Type, compl));
						h.StartTime = actMaster.StartTime;
						h.EndTime = actMaster.EndTime;
						h.Regarding = actMaster.Regarding;
						h.Details = actMaster.Details;

						if (companies != null)
							foreach (Company company in companies)
								h.CompanyList = ACTFM.Companies.GetCompanyAsCompanyList(company);


						if (opportunities != null)
							foreach (Opportunity opportunity in opportunities)
								h.OpportunityList = ACTFM.Opportunities.GetOpportunityAsOpportunityList(opportunity);


						if (groups != null)
							foreach (Group group in groups)
								h.GroupList = ACTFM.Groups.GetGroupAsGroupList(group);


						// The history is linked only to the primary contact, not to every contact
						// on the activity.
						if (primContact != null)
							h.ContactList = ACTFM.Contacts.GetContactAsContactList(primContact);


						h.Update();


						if (primContact != null)
						{
							// The saved activity is found again in the primary contact's
							// activities by matching ActivityId. If no match is found, the history
							// remains but the activity is not cleared.
							ActivityList actMasters = ACTFM.Activities.GetActivitiesForContact(primContact, FirstInstanceRestriction.IgnoreRepeating);
							if (actMasters != null && actMasters.Count > 0)
							{
								Activity childActivity = null;
								foreach (Activity rs in actMasters)
								{
									if (rs.ActivityId == actMaster.ActivityId)
									{
										childActivity = rs;
										break;
									}
								}

								if (childActivity != null)
									ACTFM.Activities.ClearActivity(childActivity, null, h);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Instrumentation.Exception(ex, "");
				}

				counter++;
				if (!_WriteTracker(dt, counter))
					return;
			}
		}
		#endregion
	}
}
