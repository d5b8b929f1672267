/*
 * Removes every handler from a named event of an object through reflection. The event is found by
 * name, ignoring case, and the backing delegate field is then read from the type that declares the
 * event. Each delegate in its invocation list is removed through the event's remove accessor. If
 * the target is null or the event, field or delegate is not found, nothing changes.
 */
using System;
using System.Reflection;


namespace EVRIVIK.Reflection
{
    /// <summary>
    /// Removes at runtime all the handlers bound to an event of an object
    /// </summary>
    public static class Events
    {
        public static void Unbind(this object target, string evt)
        {
            Unbind(target, evt, null);
        }

        public static void Unbind(this object target, string evt, string fevt)
        {
            if (target != null)
            {
                var t = target.GetType();
                // IgnoreCase with both Public and NonPublic lets the name match any instance or
                // static event, whatever its case.
                var ei = t.GetEvent(
                                    evt,
                                    BindingFlags.IgnoreCase | 
                                    BindingFlags.Instance |
                                    BindingFlags.Static |
                                    BindingFlags.Public | BindingFlags.NonPublic);

                if (ei != null)
                {
                    // find the most basic type that defines this event and not its children
                    var declaringType = ei.DeclaringType;

                    // By default the backing field is assumed to share the event's name; fevt
                    // names a different field.
                    if (string.IsNullOrEmpty(fevt))
                        fevt = ei.Name;
                    // find the base event
                    var fldinfo = declaringType.GetField(
                                                                fevt,
                                                                BindingFlags.Instance | 
                                                                BindingFlags.NonPublic);
                    if (fldinfo != null)
                    {
                        // A field holding null, meaning no subscribers, is not a Delegate, so
                        // nothing is removed.
                        var val = fldinfo.GetValue(target);
                        if (val is Delegate multicastDelegate)
                        {
                            Delegate[] invocationList = multicastDelegate.GetInvocationList();
                            foreach (var invocation in invocationList)
                                ei.RemoveEventHandler(target, invocation);
                        }
                    }
                }
            }
        }
   
    }
}
