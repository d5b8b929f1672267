/*
 * Lazily creates a context held in the caller's reference and binds controls to its public fields
 * by name; subclasses veto creation, filter senders and clean up through the virtual hooks.
 */
using System;

using System.CodeDom;

using System.Reflection;

namespace EVRIVIK.Web
{
    public abstract class TemplateContext
    {
        public static void Init<T>(ref T ctx, object sender=null, string member="") where T : TemplateContext, new()
        {
            if(ctx == null)
            {
                ctx = new T();
                // A false _Init leaves the reference null, so the next call tries again.
                if(!ctx._Init(sender))
                {
                    ctx = null;
                    return;
                }
            }

            if(!ctx._Accept(sender))
            {
                return;
            }

            if(sender != null)
            {
                // set any control member
                System.Web.UI.Control ctrl = sender as System.Web.UI.Control;
                if(String.IsNullOrEmpty(member))
                {
                    member = ctrl.ID;
                }

                // if context has member with this name, assign to it
                FieldInfo fi = ctx.GetType().GetField(member);
                // Example: a sender with ID txtName is stored in a public field txtName if the
                // subclass declares one; otherwise nothing is assigned.
                if(fi != null)
                {
                    fi.SetValue(ctx, sender);
                }
            }
        }

        public static void Reset<T>(ref T ctx) where T : TemplateContext
        {
            if(ctx == null)
            {
                return;
            }

            ctx._Reset();

            // Nulling the reference means a later Init builds a fresh context.
            ctx = null;
        }

        protected virtual bool _Init(object sender)
        {
            return true;
        }

        protected virtual bool _Accept(object sender)
        {
            return true;
        }

        protected virtual void _Reset()
        {
        }
    }
}
