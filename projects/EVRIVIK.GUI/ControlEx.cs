using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;
using System.Reflection.Emit;

namespace EVRIVIK.GUI
{
#region GUIRelatedHelpers

    /// <summary>
    /// Extension of universal statical type Control class that provides
    /// additional functionality
    /// </summary>
    public static class ControlEx
    {
        /// <summary>
        /// Collects all controls of a specified type via going through all child controls in all their hierarchy
        /// </summary>
        /// <typeparam name="TControl">
        /// Required control type
        /// </typeparam>
        /// <param name="ctrl">
        /// The parent control
        /// </param>
        /// <returns>
        /// Found controls
        /// </returns>
        public static List<TControl> GetControlsOfType<TControl>(this Control ctrl) where TControl: Control
        {
            // Collects in depth-first order: each control comes before its own children, and
            // siblings follow the order of the Controls collection. When nothing matches, the
            // result is an empty list, not null.
            List<TControl> controls = new List<TControl>();
            GetRecursivelyControlsOfType<TControl>(ctrl, controls);
            return controls;
        }

        private static void GetRecursivelyControlsOfType<TControl>(Control ctrl, List<TControl> controls)
            where TControl : Control
        {
            foreach (Control c in ctrl.Controls)
            {
                if (c is TControl)
                {
                    controls.Add(c as TControl);
                }
                // Recursion continues below a matching control, so matches nested inside matches
                // are also collected.
                GetRecursivelyControlsOfType<TControl>(c, controls);
            }
        }

        /// <summary>
        /// This function is used in order to ensure that the new handler of an event under 
        /// the specified name will be executed during the event processing before all previously
        /// subscribed handlers. 
        /// </summary>
        /// <param name="ctrl">
        /// This control will have the event handler appended (IMPORTANT: reset later !!!);
        /// </param>
        /// <param name="eventName">
        /// The name of the event (e.g., "KeyDown")
        /// </param>
        /// <param name="initialEventHandler">
        /// The handler to insert (which KeyDownEventHandler is assumed to be for "KeyDown")
        /// </param>
        public static void InsertNewEventHandlerBeforeExisting(Control ctrl, 
                                                               string eventName, 
                                                               Delegate initialEventHandler)
        {
            // Null or empty arguments make the call do nothing; only an unknown event name throws.
            if (ctrl == null ||
                String.IsNullOrEmpty(eventName) || 
                initialEventHandler == null)
            {
                return; // one of the arguments is empty or wrong
            }
            // Only public events are found, and the name is matched case-sensitively, so "keydown"
            // fails where "KeyDown" succeeds.
            EventInfo theEvent = ctrl.GetType().GetEvent(eventName);
            if (theEvent == null)
            {
                throw new ApplicationException(String.Format("Wrong event name {0}", eventName));
            }
            // first we get all previous event handlers and put them to the stack
            List<Delegate> directEventHandlers = GetEventHandlers(ctrl, theEvent) ?? new List<Delegate>();

            // An event can only append a handler at the end. So the existing handlers are taken
            // off, the new one is added, and the old ones are re-added in their original order. A
            // delegate subscribed twice is listed twice, removed twice and re-added twice, so
            // duplicates survive the reordering.
            foreach (Delegate directHand in directEventHandlers)
            {
                // We now remove the handlers from main trigger queue
                theEvent.RemoveEventHandler(ctrl, directHand);
            }
            // Then we add the handler that now wants to go before
            theEvent.AddEventHandler(ctrl, initialEventHandler);
            // and put back all direct handlers (which were removed).
            foreach (Delegate directHand in directEventHandlers)
            {
                // Add the direct handlers back to the main queue
                theEvent.AddEventHandler(ctrl, directHand);
            }
        }

        /// <summary>
        /// Gets all event handlers that are currently subsribed to the event
        /// </summary>
        /// <param name="ctrl">
        /// The control to exploit
        /// </param>
        /// <param name="eventInfo">
        /// Information about the event (you can obtain it from propertis 
        /// of the control by using ctrl.GetType().GetEvents() -- BUT
        /// this will give you all control events, so you'll have to choose...
        /// </param>
        /// <returns>
        /// The list of all subscribed event handlers
        /// </returns>
        public static List<Delegate> GetEventHandlers(Control ctrl, EventInfo eventInfo)
        {
            // Null arguments give null, not an empty list.
            if (ctrl == null || eventInfo == null)
            {
                return null;
            }
            // Entries in the Events list are keyed by objects that are not exposed. A marker
            // handler is subscribed so the entry that belongs to this event can be recognised.
            Delegate injectedDelegate = GetNewDynamicEventHandlerForStaticMethod(typeof(DummyClassToSubscribeToEvents), eventInfo);
            
            // Adding the marker also creates the entry when the event has no handlers yet; the
            // result is then an empty list.
            eventInfo.AddEventHandler(ctrl, injectedDelegate);
            List<Delegate> handlers = GetEventHandlersMainProcessing(ctrl, eventInfo, injectedDelegate);
            // The marker is taken off again so the subscriptions are as they were before the call.
            eventInfo.RemoveEventHandler(ctrl, injectedDelegate);
            return handlers;
        }

        /// <summary>
        /// This method is responsible for the PRIVATE extraction of the event handlers.
        /// </summary>
        /// <param name="ctrl">
        /// Control to process
        /// </param>
        /// <param name="eventInfo">
        /// The event type carrier
        /// </param>
        /// <param name="injectedDelegate">
        /// The dynamically created event handler (made for a static class and stuffed 
        /// to the event handler queue before calling thic function)
        /// </param>
        /// <returns>
        /// List of event handlers subscribed to eventInfo's event except injectedDelegate 
        /// </returns>
        private static List<Delegate> GetEventHandlersMainProcessing(Control ctrl, EventInfo eventInfo, 
                                                                 Delegate injectedDelegate)
        {
            // Walks the private singly linked list behind the Events property from its head, one
            // entry per event key.
            for (object o = GetFirstElementOfEventHandlerList(ctrl);
                        o != null;
                        o = GetNextElementOfEventHandlerList(o))
            {
                List<Delegate> ds = GetDelegatesOfElementOfEventHandlerList(o);
                bool found = false;
                foreach (Delegate d in ds)
                {
                    // Delegate equality compares target and method. The marker wraps its own
                    // dynamic method, so no real handler can equal it.
                    if (d == injectedDelegate)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    // The remaining delegates keep invocation order, which
                    // InsertNewEventHandlerBeforeExisting relies on when it re-adds them.
                    ds.Remove(injectedDelegate);
                    return ds;
                }
            }
            // Null when no entry holds the marker, for example when the event keeps its handlers
            // outside the Events list.
            return null;
        }

        /// <summary>
        /// The function creates in-memory byte-code, which calls a static
        /// empty method and returns a dynamic scall-back used instead of a
        /// real event handler to define the event head (read: its coordinates) in the 
        /// event track
        /// </summary>
        /// <param name="typeToAddDynamicMethodTo">
        /// A type to attach the created in-memory byte-code. In our version the type 
        /// should be the static type and the method should be static.
        /// </param>
        /// <param name="eventInfo">
        /// Information about the original event
        /// </param>
        /// <returns>
        /// A pointer to the dynamically created event handler that should be 
        /// entered as an original event handler (in order to mark more seamless 
        /// the place slot where all events are aggregated while executed.
        /// </returns>
        private static Delegate GetNewDynamicEventHandlerForStaticMethod(Type typeToAddDynamicMethodTo,
                                                                  EventInfo eventInfo)
        {
            // Create the type for the method
            DynamicMethod dynamicMethod = new DynamicMethod(String.Format("Dyn_{0}", eventInfo.Name),
                                typeof(void), // only void types at the moment
                new Type[] { typeof(Object), typeof(EventArgs) }, // events have two args
                typeToAddDynamicMethodTo);
            // The signature is (object, EventArgs) returning void. CreateDelegate also accepts
            // handler types whose second parameter derives from EventArgs, such as
            // KeyEventHandler, because delegate parameters may be more derived than the method's.
            // An event of any other shape makes CreateDelegate throw ArgumentException.
            ILGenerator gen = dynamicMethod.GetILGenerator();
            // The body is a bare return, so the marker does nothing if the event fires while it is
            // attached.
            gen.Emit(OpCodes.Ret);
            // now return back the dynamic event handler
            return dynamicMethod.CreateDelegate(eventInfo.EventHandlerType);
        }

        /// <summary>
        /// Converts all stored event links of a control to the dictionary. With 
        /// this dictionary we do not loose event linkage with event types
        /// </summary>
        /// <param name="ctrl">
        /// The controls to investigate
        /// </param>
        /// <param name="dictEventHandlersByEventName">
        /// The dictionary by event names, where values are the lists of event handlers
        /// </param>
        public static void CreateDictEventHandlersByEventName(Control ctrl, 
                              Dictionary<String, List<Delegate>> dictEventHandlersByEventName)
        {
            // Null arguments return quietly. Lists already in the result dictionary are extended,
            // not replaced.
            if (ctrl == null || dictEventHandlersByEventName == null)
            {
                return;
            }

            // Maps each marker back to the event it was attached to. This is the only link from an
            // unnamed list key to an event name.
            Dictionary<Delegate, EventInfo> dictInjectedDelegatesToEventInfos =
                new Dictionary<Delegate, EventInfo>();
            
            // Keyed by the private list keys; entries that share a key are merged by ReadLink.
            Dictionary<object, List<Delegate>> dictEventHandlersByEventType =
                new Dictionary<object, List<Delegate>>();
            Dictionary<object, EventInfo> dictEventInfosByRepresentativeDelegates =
                new Dictionary<object, EventInfo>();
            // For each event type of the control we will:
            //      1) create a dynamic EventHandler that calls an empty static method
            //      2) we will remember this delegate to the temporary data structure
            //      3) We will add it to the each event handler of the event
            // There will be a direct link for anyone who would be interested which handler is
            // empty.
            foreach (EventInfo eventInfo in ctrl.GetType().GetEvents())
            {
                // Each event gets its own dynamic method, so markers of different events never
                // compare equal.
                Delegate injectedDelegate = GetNewDynamicEventHandlerForStaticMethod(typeof(DummyClassToSubscribeToEvents),
                                                                                     eventInfo);

                // After this loop, every public event that stores handlers in the Events list has
                // an entry, even if it had no handlers.
                eventInfo.AddEventHandler(ctrl, injectedDelegate);
                dictInjectedDelegatesToEventInfos[injectedDelegate] = eventInfo;
            }
            // Now we read the main queue items -- smart iteration
            // we read the link to the next in the line, since after reading this one may become
            // incorrect. The ugly code changes however always are connected to this variable,
            // because otherwise the data would be curupted.
            for (object oLink = GetFirstElementOfEventHandlerList(ctrl), oNext; 
                         oLink != null;
                         oLink = oNext)
            {
                // ReadLink updates the dictionaries with the data stored at the link and reads the
                // next link for us, so the interface of the function is not so pure
                ReadLink(oLink, dictEventHandlersByEventType, out oNext);
            }
            // Here we scan each event type (linked to key objects)
            List<object> objectsToDelete = new List<object>();
            // Only the value lists change inside this loop. Key removal waits for objectsToDelete,
            // because changing the dictionary would break the enumeration.
            foreach(object eventType in dictEventHandlersByEventType.Keys)
            {
                // we get the list of delegates linked to the event along with the representative delegate
                List<Delegate> ds = dictEventHandlersByEventType[eventType];
                // this copy list will houls all injected delegates that we will remove
                // we cannot remove them within the loop -- as the loop will become corrupted 
                // and generate an InvalidOperationExcdeption at the next MoveNext()
                List<Delegate> dsInjected = new List<Delegate>();
                // The following loop checks whether the delegates are the injected ones.
                // In future main loop we remove the injected delegate and ascribe the event
                // type to the events parsed at the current event slot
                foreach (Delegate d in ds)
                {
                    // We just see whether we can map the dleagte to EventInfo representing the event
                    // Obviosly if we can, then this delegate is injected and we MUST remove it.
                    // Remember that an event slot could have several delegates but one EventInfo...
                    if (dictInjectedDelegatesToEventInfos.ContainsKey(d))
                    {
                        // we take the event info
                        EventInfo eventInfo = dictInjectedDelegatesToEventInfos[d];
                        // if the slot contains anything else except the injected event handler then
                        // we must remember the slot and associate propriate event to it through
                        // position at dycctionaty. We assume that the slot keys do no coinside so
                        // that we can read the link and immediately obtain the event (EventInfo object)
                        // that behind it stands.
                        if (ds.Count > 1)
                        {
                            // A key gets an event only when its entry holds real handlers besides
                            // the marker. Marker-only entries become empty below and are dropped.
                            dictEventInfosByRepresentativeDelegates[eventType] = eventInfo;
                        }
                        // The marker is unsubscribed from the control here, so the control's
                        // subscriptions are unchanged when the method returns.
                        dsInjected.Add(d);
                        // here we remove the delegate (not event info)
                        eventInfo.RemoveEventHandler(ctrl, d);
                    }
                }
                // now we remove found injected delegates from the event slot at which 
                // they currently reside
                foreach (Delegate dInjected in dsInjected)
                {
                    ds.Remove(dInjected);
                }
                // if the slot becomes empty it is included to the temporary bucket for deletion
                // (see below)
                if (ds.Count == 0)
                {
                    // Events with no real handlers are left out of the result entirely instead of
                    // getting an empty list.
                    objectsToDelete.Add(eventType);
                }
            }
            // Now we remove all slots that were become empty after the pcleanup
            foreach (object o in objectsToDelete)
            {
                dictEventHandlersByEventType.Remove(o);
            }
            // Now we transform the handlers stored at the slots of an event type 
            // to the dictionary by event names.
            foreach (object eventType in dictEventHandlersByEventType.Keys)
            {
                // for each event type (see the parameter of the dictionary) we detect the event name
                string eventName = dictEventInfosByRepresentativeDelegates[eventType].Name;
                // A handler subscribed several times to one event is recorded once. The result
                // lists distinct handlers in first-seen order.
                foreach (Delegate d in dictEventHandlersByEventType[eventType])
                {
                    if (!dictEventHandlersByEventName.ContainsKey(eventName))
                    {
                        // here we put them -- without worry that we replace the old 
                        // because the whole data will be deleted later
                        dictEventHandlersByEventName[eventName] = 
                            new List<Delegate>() { d };
                    }
                    else
                    {
                        // Nheere one single handler may be added only once
                        // becase otherwise if if is added several times to the 
                        // event, then it will also manifest itself several times,
                        // which is not desired.
                        if (!dictEventHandlersByEventName[eventName].Contains(d))
                        {
                            dictEventHandlersByEventName[eventName].Add(d);
                        }
                    }
                }
            }
            // Now we clean all dictionaries to GC will not feel our processing at all.
            dictInjectedDelegatesToEventInfos.Clear();
            dictEventHandlersByEventType.Clear();
            dictEventInfosByRepresentativeDelegates.Clear();
        }

        /// <summary>
        /// Converts the current link in the event handler list to a triple of main parameters and
        /// finds for us the next in the queue. If such object does not exist the function returns
        /// null as the third parameter.
        /// </summary>
        /// <param name="oLink">
        /// Link of type EventHandlerList+ListEntry that can be obtained
        /// by going down the line through EventHandlerList.head and 
        /// EventHanlderList.Next references
        /// </param>
        /// <param name="dictEventHandlersByEventType">
        /// The main dictionary -- where key is an event type and value is a list of 
        /// event handlers that currently correspond to this event 
        /// </param>
        /// <param name="oNext">
        /// The next link in the queue or null if the link does not exists.
        /// </param>
        private static void ReadLink(object oLink, Dictionary<object, List<Delegate>> dictEventHandlersByEventType, out object oNext)
        {
            // The list returned here becomes the dictionary value itself, so later merges and
            // removals change it in place.
            List<Delegate> handler = GetDelegatesOfElementOfEventHandlerList(oLink);
            object key = GetKeyOfElementOfEventHandlerList(oLink);
            if (!dictEventHandlersByEventType.ContainsKey(key))
            {
                // there is no information at the dictionary about the event 
                // so we just create the list and assign it to the event
                dictEventHandlersByEventType[key] = handler;
            }
            else
            {
                foreach (Delegate d in handler)
                {
                    // we append the list of delegates to the entry in the dictionary 
                    // corresponding to the event
                    dictEventHandlersByEventType[key].Add(d);
                }
            } 
            // read the link to the next item (we assume that it henceforth will not be changed)
            oNext = GetNextElementOfEventHandlerList(oLink);
        }

        /// <summary>
        /// A self-discussable wrapper to get Events property of a control by invokation
        /// </summary>
        /// <returns>The first link of the event handler list</returns>
        private static object GetFirstElementOfEventHandlerList(Control ctrl)
        {
            // Returns the first element, which lefts linked by EventHandlerList.Head field           
            EventHandlerList list = (EventHandlerList)typeof(Control)
                                    .GetProperty("Events",
                                                  BindingFlags.NonPublic
                                                | BindingFlags.Instance
                                                | BindingFlags.Public
                                                | BindingFlags.NonPublic
                                                | BindingFlags.IgnoreCase
                                                | BindingFlags.FlattenHierarchy
                                                | BindingFlags.GetProperty)
                                  .GetValue(ctrl, null);
            // Reads the private field head. This field and the fields handler, key and next are
            // looked up by name, as .NET names them or, failing that, as Mono does (_head etc.).
            return ListField(typeof(EventHandlerList), "head",
                                                  BindingFlags.NonPublic
                                                | BindingFlags.Instance
                                                | BindingFlags.Public
                                                | BindingFlags.NonPublic
                                                | BindingFlags.IgnoreCase
                                                | BindingFlags.FlattenHierarchy
                                                | BindingFlags.GetField)
                                      .GetValue(list);
        }

        /// <summary>
        /// This is to work with object obtained by starting link browsing with
        /// GetFirstElementOfQueue fucntion and NextElementOfQueue
        /// </summary>
        /// <param name="oLink">
        /// Link from which we read a list of event handlers (inside the assembly
        /// this type has name EventHandlerList+ListEntry, but it is not exposed 
        /// to the public
        /// </param>
        /// <returns>
        /// The actual event handler
        /// </returns>
        private static List<Delegate> GetDelegatesOfElementOfEventHandlerList(object oLink)
        {
            // The handler field holds one delegate that may be multicast. It is split into its
            // invocation list so each subscriber can be compared on its own.
            Delegate d = (Delegate)(ListField(oLink.GetType(), "handler",
                                                        BindingFlags.NonPublic
                                                        | BindingFlags.Instance
                                                        | BindingFlags.Public
                                                        | BindingFlags.NonPublic
                                                        | BindingFlags.IgnoreCase
                                                        | BindingFlags.FlattenHierarchy
                                                        | BindingFlags.GetField)
                                                      .GetValue(oLink));
            if (d == null)
            {
                return new List<Delegate>();
            }
            Delegate[] ds = d.GetInvocationList();
            List<Delegate> lds = new List<Delegate>();
            if (ds.Length != 0)
            {
                lds = new List<Delegate>();
                lds.AddRange(ds);
            }
            else
            {
                // wrap the handler to the list
                lds = new List<Delegate>() { d };
            }
            return lds;
        }

        /// <summary>
        /// Obtains the key object of the link in the event handler list
        /// </summary>
        /// <param name="oLink">
        /// The link in the list
        /// </param>
        /// <returns>
        /// The object corresponding to the event type (the exact type is
        /// unknown, but every event stores a key object that represents it
        /// with key unique for its event
        /// </returns>
        private static object GetKeyOfElementOfEventHandlerList(object oLink)
        {
            // The key is the object the control registered the event under; it is only compared,
            // never interpreted.
            return ListField(oLink.GetType(), "key",
                                        BindingFlags.NonPublic
                                        | BindingFlags.Instance
                                        | BindingFlags.Public
                                        | BindingFlags.NonPublic
                                        | BindingFlags.IgnoreCase
                                        | BindingFlags.FlattenHierarchy
                                        | BindingFlags.GetField)
                                      .GetValue(oLink);
        }

        /// <summary>
        /// Gets the link to the next element of the event handler list (may
        /// be null if the current link is the last one. 
        /// </summary>
        /// <param name="oLink">
        /// The current link in the list
        /// </param>
        /// <returns>
        /// The link to the next one or null if the current one is the last.
        /// </returns>
        private static object GetNextElementOfEventHandlerList(object oLink)
        {
            // Null at the last entry, which ends both list walks.
            return ListField(oLink.GetType(), "next",
                                    BindingFlags.NonPublic
                                    | BindingFlags.Instance
                                    | BindingFlags.Public
                                    | BindingFlags.NonPublic
                                    | BindingFlags.IgnoreCase
                                    | BindingFlags.FlattenHierarchy
                                    | BindingFlags.GetField)
                                  .GetValue(oLink);
        }

        /// <summary>
        /// The field of EventHandlerList (or of its entry) by its .NET name, else by Mono's name
        /// with a leading underscore.
        /// </summary>
        private static FieldInfo ListField(Type type, string name, BindingFlags flags)
        {
            return type.GetField(name, flags) ?? type.GetField("_" + name, flags);
        }
    }

    /// <summary>
    /// This is a helper class that is used as the owner type of the injected
    /// dynamic event handlers. It has no method. We inject the dynamic method
    /// into an event handler list and when iterating we recognize the link
    /// containing the injected event handler.
    /// </summary>
    public class DummyClassToSubscribeToEvents
    {
    }

#endregion
}
