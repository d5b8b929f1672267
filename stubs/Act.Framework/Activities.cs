// Stand-in for the ACT! SDK, written from the project's calls: activities, histories, notes and their attachments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Act.Framework.Activities;
using Act.Framework.Activities.Recurrence;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Notes;
using Act.Framework.Opportunities;
using Act.Framework.SupplementalFiles;
using Act.Shared.Collections;

namespace Act.Framework.Activities.Recurrence
{
    public enum RecurPeriod { None, Daily, Weekly, Monthly, Yearly }
}

namespace Act.Framework.Activities
{
    public enum StandardActivityType { Call = 1, Meeting = 2, ToDo = 3 }

    public enum ActivityRecordSource { Manual, Import, Synchronization }

    public enum FirstInstanceRestriction { OnlyFirstInstance, IgnoreRepeating }

    public class ActivityType
    {
        internal ActivityType(StandardActivityType type)
        {
            ActivityTypeId = (int)type;
            Name = ActivityManager.Words(type.ToString());
        }

        public string Name { get; }
        public int ActivityTypeId { get; }
        public bool IsCustom => false;
        public override string ToString() => Name;
    }

    public class ActivityPriority
    {
        public string Name { get; internal set; }
    }

    /// <summary>The people an activity is scheduled with, by contact id.</summary>
    public class ActivityContactCollection : List<KeyValuePair<Guid, Contact>>
    {
        internal ActivityContactCollection(IEnumerable contacts)
        {
            foreach (Contact c in contacts) Add(c);
        }

        public void Add(Contact contact)
        {
            Add(new KeyValuePair<Guid, Contact>(contact.ID, contact));
        }
    }

    public class ActivityTemplate : Entity
    {
        ActivityContactCollection contacts;

        public Guid ActivityId => ID;
        public ActivityType Type => ActivityManager.Types.FirstOrDefault(t => t.ActivityTypeId == G<int>("TYPEID"));
        public DateTime StartTime => G<DateTime>("STARTTIME");
        public DateTime EndTime => G<DateTime>("ENDTIME");
        public Guid ScheduledFor => G<Guid>("SCHEDULEDFOR");
        public RecurPeriod RecurPeriod => (RecurPeriod)G<int>("RECURPERIOD");
        public string Regarding { get { return G<string>("REGARDING"); } set { Set("REGARDING", value); } }
        public string Details { get { return G<string>("DETAILS"); } set { Set("DETAILS", value); } }
        public string Location { get { return G<string>("LOCATION"); } set { Set("LOCATION", value); } }
        public string ExternalId { get { return G<string>("EXTERNALID"); } set { Set("EXTERNALID", value); } }
        public bool IsAlarmed { get { return G<bool>("ISALARMED"); } set { Set("ISALARMED", value); } }
        public bool IsCleared { get { return G<bool>("ISCLEARED"); } set { Set("ISCLEARED", value); } }
        public bool IsEvent { get { return G<bool>("ISEVENT"); } set { Set("ISEVENT", value); } }
        public bool IsPrivate { get { return G<bool>("ISPRIVATE"); } set { Set("ISPRIVATE", value); } }
        public bool IsTimeless { get { return G<bool>("ISTIMELESS"); } set { Set("ISTIMELESS", value); } }
        public bool UseAllDayBanner { get { return G<bool>("USEBANNER"); } set { Set("USEBANNER", value); } }
        public int LeadMinutes { get { return G<int>("LEADMINUTES"); } set { Set("LEADMINUTES", value); } }
        public ActivityRecordSource SourceId { get { return (ActivityRecordSource)G<int>("SOURCEID"); } set { Set("SOURCEID", (int)value); } }
        public Attachment Attachment { get { return Att; } set { Att = value; } }

        /// <summary>An activity without a priority has the lowest one.</summary>
        public ActivityPriority Priority
        {
            get { return ActivityManager.Priorities.FirstOrDefault(p => p.Name == G<string>("PRIORITY")) ?? ActivityManager.Priorities[0]; }
            set { Set("PRIORITY", value?.Name); }
        }

        public Color BannerColor
        {
            get { string c = G<string>("BANNERCOLOR"); return c == null ? Color.Empty : ColorTranslator.FromHtml(c); }
            set { Set("BANNERCOLOR", ColorTranslator.ToHtml(value)); }
        }

        public ActivityContactCollection ActivityContacts => contacts ?? (contacts = new ActivityContactCollection(Links<ContactList>(ActDb.TContact)));
        public CompanyList GetCompanies() => Opt<CompanyList>(ActDb.TCompany);
        public GroupList GetGroups() => Opt<GroupList>(ActDb.TGroup);
        public OpportunityList GetOpportunities() => Opt<OpportunityList>(ActDb.TOpportunity);
        public void SetCompanies(CompanyList companies) => SetLinks(ActDb.TCompany, companies);
        public void SetGroups(GroupList groups) => SetLinks(ActDb.TGroup, groups);
        public void SetOpportunities(OpportunityList opportunities) => SetLinks(ActDb.TOpportunity, opportunities);

        public override void Update()
        {
            Set(ActDb.TContact, ActivityContacts.Select(c => c.Key).Distinct().ToArray());
            base.Update();
        }
    }

    public class Activity : ActivityTemplate
    {
        public DateTime OccurTime => StartTime;
        public DateTime OccurEndTime => EndTime;
    }

    public class ActivityList : DataList<Activity> { }

    public class ActivityManager : DataManager
    {
        internal static readonly ActivityType[] Types = Enum.GetValues(typeof(StandardActivityType)).Cast<StandardActivityType>().Select(t => new ActivityType(t)).ToArray();
        internal static readonly ActivityPriority[] Priorities = new[] { "Low", "Medium", "High" }.Select(p => new ActivityPriority { Name = p }).ToArray();

        internal static string Words(string name) => System.Text.RegularExpressions.Regex.Replace(name, "(\\B[A-Z])", " $1");

        public ActivityType[] GetActivityTypes(bool all) => Types.ToArray();
        public ActivityType GetActivityType(string name) => Types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public ActivityPriority[] GetActivityPriorities(bool all) => Priorities.ToArray();
        public ActivityPriority GetActivityPriority(string name) => Priorities.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public DBFieldDescriptor[] GetFieldDescriptors() => Db.Descriptors<DBFieldDescriptor>(ActDb.TActivity);

        // No activity of this database recurs, so both restrictions give every activity once.
        public ActivityList GetActivitiesForContact(Contact contact, FirstInstanceRestriction restriction) => Db.LinkedTo<ActivityList>(ActDb.TActivity, contact, null);
        public ActivityList GetActivitiesForCompany(Company company, FirstInstanceRestriction restriction) => Db.LinkedTo<ActivityList>(ActDb.TActivity, company, null);
        public ActivityList GetActivitiesForGroups(Group group, FirstInstanceRestriction restriction) => Db.LinkedTo<ActivityList>(ActDb.TActivity, group, null);

        public ActivityTemplate CreateActivity(ActivityType type, DateTime start, DateTime end) => CreateActivity(type, start, end, Db.CurrentUser.ID);

        public ActivityTemplate CreateActivity(ActivityType type, DateTime start, DateTime end, Guid scheduledFor)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            var a = (Activity)Db.New(ActDb.TActivity);
            a.Set("TYPEID", type.ActivityTypeId);
            a.Set("STARTTIME", start);
            a.Set("ENDTIME", end);
            a.Set("SCHEDULEDFOR", scheduledFor);
            return a;
        }

        /// <summary>Marks the activity as done; the history that records it is written by the caller.</summary>
        public void ClearActivity(Activity activity, object options, Histories.History history)
        {
            activity.IsCleared = true;
            activity.Update();
        }
    }
}

namespace Act.Framework.Histories
{
    public enum SystemHistoryType { CallCompleted = 1, CallAttempted = 2, MeetingHeld = 3, MeetingNotHeld = 4, ToDoDone = 5, ToDoNotDone = 6, General = 8 }

    public class HistoryType
    {
        public HistoryType(SystemHistoryType type)
        {
            HistoryTypeId = (int)type;
            Name = ActivityManager.Words(type.ToString());
            ActivityTypeName = ActivityManager.Types.Select(t => t.Name).FirstOrDefault(n => Name.StartsWith(n)) ?? "";
        }

        public string Name { get; }
        public string ActivityTypeName { get; }
        public int HistoryTypeId { get; }
    }

    public class HistoryFieldDescriptor : DBFieldDescriptor { }

    public class HistorySortCriteria : SortCriteria
    {
        public HistorySortCriteria(HistoryFieldDescriptor field, System.ComponentModel.ListSortDirection direction) : base(field, direction) { }
    }

    public class History : LinkedEntity
    {
        public string Regarding { get { return G<string>("REGARDING"); } set { Set("REGARDING", value); } }
        public string Details { get { return G<string>("DETAILS"); } set { Set("DETAILS", value); } }
        public DateTime StartTime { get { return G<DateTime>("STARTTIME"); } set { Set("STARTTIME", value); } }
        public DateTime EndTime { get { return G<DateTime>("ENDTIME"); } set { Set("ENDTIME", value); } }

        public HistoryType HistoryType
        {
            get { return HistoryManager.Types.FirstOrDefault(t => t.HistoryTypeId == G<int>("HISTORYTYPE")); }
            set { Set("HISTORYTYPE", value?.HistoryTypeId); }
        }

        public override void Update()
        {
            if (HistoryType == null) throw new InvalidOperationException("A history needs a history type.");
            base.Update();
        }
    }

    public class HistoryList : DataList<History> { }

    public class HistoryManager : DataManager
    {
        internal static readonly HistoryType[] Types = Enum.GetValues(typeof(SystemHistoryType)).Cast<SystemHistoryType>().Select(t => new HistoryType(t)).ToArray();

        public History CreateHistory() => (History)Db.New(ActDb.THistory);
        public HistoryType[] GetHistoryTypes(bool system, bool erased) => Types.ToArray();
        public HistoryType GetHistoryType(string name) => Types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public HistoryFieldDescriptor[] GetFieldDescriptors() => Db.Descriptors<HistoryFieldDescriptor>(ActDb.THistory);

        /// <summary>The histories recorded for the entity itself.</summary>
        public HistoryList GetHistories(SortCriteria[] sort, MutableEntity entity) => Db.LinkedTo<HistoryList>(ActDb.THistory, entity, sort);
        public HistoryList GetHistories(SortCriteria[] sort, MutableEntity entity, AggregationType aggregation, object filter, bool option) => GetHistories(sort, entity);

        public void DeleteHistories(History[] histories)
        {
            foreach (History h in histories) Db.Remove(h);
        }
    }
}

namespace Act.Framework.Notes
{
    public enum SystemNoteType { AttachedToContact = 100 }

    public class NoteType
    {
        public NoteType(SystemNoteType type)
        {
            NoteTypeId = (int)type;
        }

        public int NoteTypeId { get; }
    }

    public class NoteFieldDescriptor : DBFieldDescriptor { }

    public class NoteSortCriteria : SortCriteria
    {
        public NoteSortCriteria(NoteFieldDescriptor field, System.ComponentModel.ListSortDirection direction) : base(field, direction) { }
    }

    public class Note : LinkedEntity
    {
        public string NoteText { get { return G<string>("NOTETEXT"); } set { Set("NOTETEXT", value); } }
        public DateTime DisplayDate { get { return G<DateTime>("DISPLAYDATE"); } set { Set("DISPLAYDATE", value); } }
        public NoteType NoteType { get { return new NoteType((SystemNoteType)G<int>("NOTETYPE")); } set { Set("NOTETYPE", value?.NoteTypeId); } }
    }

    public class NoteList : DataList<Note> { }

    public class NoteManager : DataManager
    {
        public Note CreateNote() => (Note)Db.New(ActDb.TNotes);
        public NoteFieldDescriptor[] GetFieldDescriptors() => Db.Descriptors<NoteFieldDescriptor>(ActDb.TNotes);

        /// <summary>The notes recorded for the entity itself.</summary>
        public NoteList GetNotes(SortCriteria[] sort, MutableEntity entity) => Db.LinkedTo<NoteList>(ActDb.TNotes, entity, sort);
        public NoteList GetNotes(SortCriteria[] sort, MutableEntity entity, object filter, bool option) => GetNotes(sort, entity);
        public NoteList GetNotes(SortCriteria[] sort, MutableEntity entity, AggregationType aggregation, object filter, bool option) => GetNotes(sort, entity);

        public void DeleteNotes(Note[] notes)
        {
            foreach (Note n in notes) Db.Remove(n);
        }
    }
}

namespace Act.Framework.SupplementalFiles
{
    public enum AttachmentMate { Note, History, Activity }

    public class Attachment
    {
        public string DisplayName { get; internal set; }
        public string FileName { get; internal set; }
        public bool Shortcut { get; internal set; }
    }

    /// <summary>Attached files are copied beside the database, in its "-files" folder; a shortcut only points at the file.</summary>
    public class SupplementalFileManager : DataManager
    {
        public Attachment CreateAttachment(AttachmentMate mate, string fileName, string displayName, bool option)
        {
            string dir = Path.Combine(Path.ChangeExtension(Db.Path, null) + "-files", mate + "Attachments");
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(fileName));
            File.Copy(fileName, target);
            return new Attachment { DisplayName = displayName, FileName = target };
        }

        public Attachment CreateShortcutAttachment(AttachmentMate mate, string fileName, string displayName, bool option)
        {
            return new Attachment { DisplayName = displayName, FileName = Path.GetFullPath(fileName), Shortcut = true };
        }
    }
}
