/*
 * Binds the generic APICalls base to Group records on the Groups API object, and adds helpers that
 * put contacts into a group. All four AddContacts overloads lead to the one that takes a Group and
 * a list of ids. Contact lists are reduced to their Id values, and a group id is first loaded with
 * Get. That last overload merges the new ids into group.Contacts without duplicates, then sends
 * the whole group back with Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaLio.DL.AE.API.Classes;
using DaltaLio.DL;
using DaltaLio.Support;
using System.Data;

namespace DaltaLio.DL.AE.API
{
    public class GroupCalls : APICalls
    {
        public static APICalls Resolve()
        {
            return APICalls.Resolve(typeof(GroupCalls));
        }

        protected override Type Entity
        {
            get { return typeof(DaltaLio.DL.AE.API.Classes.Group); }
        }

        protected override Type EntityList
        {
            get { return typeof(List<DaltaLio.DL.AE.API.Classes.Group>); }
        }

        protected override string APIObject
        {
            get { return "Groups"; }
        }

        protected override DataTable _Schema(DataSet ds)
        {
            return Group.Schema(ds);
        }

        protected override DataTable _Schema(DataTable dt = null)
        {
            return Group.Schema(dt);
        }

        public void AddContacts(Connection conn, string groupId, List<Contact> contacts)
        {
            AddContacts(conn, groupId, contacts.Select(c => c.Id).ToList());
        }

        public void AddContacts(Connection conn, string groupId, List<string> contacts)
        {
            // The cast throws InvalidCastException if Get returns anything other than a Group.
            Group group = (Group)Get(conn, groupId);
            AddContacts(conn, group, contacts);
        }

        public void AddContacts(Connection conn, Group group, List<Contact> contacts)
        {
            AddContacts(conn, group, contacts.Select(c => c.Id).ToList());
        }

        public void AddContacts(Connection conn, Group group, List<string> contacts)
        {
            // Keys both existing and newly added ids, so repeats in either list produce one entry
            // only.
            Dictionary<string, InteractionContact> ids = new Dictionary<string, InteractionContact>();

            // group.Contacts must not be null; duplicate ids already in it stay in the list but
            // are keyed once.
            foreach(InteractionContact ic in group.Contacts)
            {
                if(!ids.ContainsKey(ic.Id))
                {
                    ids.Add(ic.Id, ic);
                }
            }

            foreach(string id in contacts)
            {
                if(!ids.ContainsKey(id))
                {
                    // Example: existing ids a, b and input b, c, c add a single entry with Id c.
                    InteractionContact cnt = new InteractionContact { Id = id };
                    group.Contacts.Add(cnt);
                    ids.Add(id, cnt);
                }
            }

            // Update runs even when no id was new.
            Update(conn, group);
        }
    }
}
