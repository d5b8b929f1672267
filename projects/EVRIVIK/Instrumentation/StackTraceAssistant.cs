/*
 * Finds frames and calling methods in a stack trace by skipping the frames that lie inside a given
 * class, namespace or assembly. Each public search wraps a scope test in a _ConditionChecker over
 * a frame's MethodBase. _FirstFrameOutsideOf passes over this class's own frames, finds the first
 * frame inside the scope and then the first frame after it that leaves the scope. The caller
 * methods turn that index into a method list and pick the entry iShift places further down. The
 * overloads without a trace argument capture one themselves, and the same skipping drops their own
 * frame.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using EVRIVIK.Common;

namespace EVRIVIK.Instrumentation
{
    public static class StackTraceAssistant
    {
        /// <summary>
        /// Scope test applied to the method of one frame; the loops stop or keep going depending on
        /// its answer.
        /// </summary>
        delegate bool _ConditionChecker(MethodBase mb);
        /// <summary>
        /// Matches only methods declared exactly on the stored type, because Predicate uses
        /// Type.Equals, so methods of nested or derived types do not match.
        /// </summary>
        class InsideClass
        {
            private Type m_tpClass;
            /// <summary>
            /// A Type argument is used as is, and any other object stands for its runtime type, so
            /// either an instance or its class can name the scope.
            /// </summary>
            internal InsideClass(object obj)
            {
                if (obj == null)
                    throw new ArgumentNullException("Object cannot be null");

                if (obj is Type)
                    m_tpClass = (Type)obj;
                else
                    m_tpClass = obj.GetType();
            }
            internal InsideClass(Type tpClass)
            {
                m_tpClass = tpClass;
            }
            public bool Predicate(MethodBase mb)
            {
                return mb.DeclaringType.Equals(m_tpClass);
            }
        }
        class InsideNamespace
        {
            private string m_Namespace;
            /// <summary>
            /// A Type gives its namespace, a string is taken as the namespace name itself, and any
            /// other object gives the namespace of its runtime type.
            /// </summary>
            internal InsideNamespace(object obj)
            {
                if (obj == null)
                    throw new ArgumentNullException("Object cannot be null");
                if (obj is Type)
                    m_Namespace = ((Type)obj).Namespace;
                else if (obj is string)
                    m_Namespace = (string)obj;
                else
                    m_Namespace = obj.GetType().Namespace;
            }
            internal InsideNamespace(Type tpClass)
            {
                m_Namespace = tpClass.Namespace;
            }
            internal InsideNamespace(string ns)
            {
                m_Namespace = ns;
            }
            /// <summary>
            /// True when the stored namespace is a whole-segment prefix of the method's namespace:
            /// a stored EVRIVIK.Instrumentation matches a method in EVRIVIK.Instrumentation.Sub,
            /// but a stored EVRIVIK.Instr does not match EVRIVIK.Instrumentation, because segments
            /// are compared and not characters.
            /// </summary>
            public bool Predicate(MethodBase mb)
            {
                string nsChk = m_Namespace;
                // A declaring type in the global namespace has a null Namespace, which is read as
                // empty here so that Split can run.
                string nsMb = mb.DeclaringType.Namespace ?? string.Empty;

                string[] tokenChk = nsChk.Split(".");
                string[] tokenMb = nsMb.Split(".");

                // A stored namespace with more segments than the method's cannot be its prefix,
                // and this check also keeps the loop below within tokenMb.
                if (tokenChk.Length > tokenMb.Length) return false;
                for (var i = 0; i < tokenChk.Length; i++)
                {
                    if (tokenChk[i] != tokenMb[i])
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Matches frames whose method's declaring type belongs to the stored assembly.
        /// </summary>
        class InsideAssembly
        {
            private Assembly m_Assembly;
            /// <summary>
            /// A string reaching this object overload is loaded as an assembly name with
            /// Assembly.Load, while the string overload below treats its argument as a file path
            /// for Assembly.LoadFrom; the argument's compile-time type decides which one runs.
            /// </summary>
            internal InsideAssembly(object obj)
            {
                if (obj == null)
                    throw new ArgumentNullException("Object cannot be null");

                if (obj is Type)
                    m_Assembly = ((Type)obj).Assembly;
                else if (obj is string)
                    m_Assembly = Assembly.Load((string)obj);
                else if (obj is Assembly)
                    m_Assembly = (Assembly)obj;
                else
                    m_Assembly = obj.GetType().Assembly;
            }
            internal InsideAssembly(Type tpClass)
            {
                m_Assembly = tpClass.Assembly;
            }
            internal InsideAssembly(Assembly asm)
            {
                m_Assembly = asm;
            }
            internal InsideAssembly(string asm)
            {
                m_Assembly = Assembly.LoadFrom(asm);
            }
            public bool Predicate(MethodBase mb)
            {
                return mb.DeclaringType.Assembly.Equals(m_Assembly);
            }
        }

        /// <summary>
        /// Sentinel with two meanings: as a start index it asks a loop to begin at the first frame
        /// outside this class, and as a result it means no frame was found.
        /// </summary>
        private const int SF_USEFUL = -1;
        /// <summary>
        /// Returns the index of the first frame at or after the start for which the predicate
        /// holds, with that frame in sf; when no frame matches, or the start lies past the last
        /// frame, it returns SF_USEFUL with sf null.
        /// </summary>
        private static int _LoopFramesUntil(this System.Diagnostics.StackTrace st, _ConditionChecker predicate, int iStart, out StackFrame sf)
        {
            sf = null;
            int iFrameStart = iStart;
            if (iStart == SF_USEFUL)
            {
                // ignore the stack trace before the _LoopFramesUntil is called, because _LoopFramesUntil itself may take one frame on the stack or many.
                iFrameStart = _FirstUsefulFrame(st, out StackFrame _);
            }
            // Reached only when _FirstUsefulFrame found nothing, which happens for a trace with no
            // frames; starting at zero then ends the search at the bounds check below.
            if (iFrameStart == SF_USEFUL)
            {
                iFrameStart = 0; // iFrameStart invalid, use default value..
            }
            sf = null;

            // An index equal to FrameCount comes from _LoopFramesWhile when every frame passed its
            // predicate, so it is treated as not found instead of being read.
            if (iFrameStart >= st.FrameCount)
            {
                sf = null;
                return SF_USEFUL;
            }
            for (int ifr = iFrameStart; ifr < st.FrameCount; ifr++)
            {
                System.Diagnostics.StackFrame _sf = st.GetFrame(ifr);
                System.Reflection.MethodBase mb = _sf.GetMethod();

                if (predicate(mb))
                {
                    sf = _sf;
                    return ifr;
                }
            }
            return SF_USEFUL;
        }
        /// <summary>
        /// Counterpart of _LoopFramesUntil: returns the index of the first frame at or after the
        /// start where the predicate fails. It returns FrameCount when every remaining frame
        /// passes, and SF_USEFUL only when the start is already past the end.
        /// </summary>
        private static int _LoopFramesWhile(this System.Diagnostics.StackTrace st, _ConditionChecker predicate, int iStart, out StackFrame sf)
        {
            sf = null;
            int iFrameStart = iStart;
            if (iStart == SF_USEFUL)
            {
                // ignore the stack trace before the _LoopFramesWhile is called, because _LoopFramesWhile itself may take one frame on the stack or many.
                iFrameStart = _FirstUsefulFrame(st, out StackFrame _);
            }
            if (iFrameStart == SF_USEFUL)
            {
                iFrameStart = 0; // iFrameStart invalid, use default value..
            }
            sf = null;
            if (iFrameStart >= st.FrameCount)
            {
                sf = null;
                return SF_USEFUL;
            }
            int ifr = iFrameStart;
            for (; ifr < st.FrameCount; ifr++)
            {
                System.Diagnostics.StackFrame _sf = st.GetFrame(ifr);
                System.Reflection.MethodBase mb = _sf.GetMethod();

                if (!predicate(mb))
                    break;
            }
            // result = stack frame at the position
            sf = st.GetFrame(ifr);
            return ifr; // frame index where predicate has failed.
        }
        /// <summary>
        /// Frame 0 of a trace captured inside this class is this class's own method, so the first
        /// frame not declared by StackTraceAssistant is where the caller's code begins; for
        /// example, frames [GetCaller, App.Log, Main] give index 1.
        /// </summary>
        private static int _FirstUsefulFrame(this System.Diagnostics.StackTrace st, out StackFrame sf)
        {
            // skip the frames of this helper class itself
            _ConditionChecker insideAssistant = new _ConditionChecker(new InsideClass(typeof(StackTraceAssistant)).Predicate);
            var iret = _LoopFramesWhile(st, insideAssistant, 0, out sf);
            return iret;
        }
        /// <summary>
        /// Example with class Logger as the scope and frames [StackTraceAssistant wrapper,
        /// Logger.Write, Logger.Info, App.Run, Main]: the first loop stops at 1, the second walks
        /// past 2 and stops at 3, so index 3 (App.Run, the method that called into Logger) comes
        /// back.
        /// </summary>
        private static int _FirstFrameOutsideOf(this System.Diagnostics.StackTrace st, _ConditionChecker predicate, out StackFrame sf)
        {
            // skip all arbitrary frames that do not obey a given predicate until we see another frame that obeys it
            int idx = st._LoopFramesUntil(predicate, SF_USEFUL, out sf);
            // if no such frame is found, the predicate is never satisfied
            if (idx == SF_USEFUL)
                return idx;
            // start from previously found frame (that satisfies predicate), find a first frame that does not satisfy predicate
            return st._LoopFramesWhile(predicate, idx, out sf);
        }

        // GetStackFrameOutsideOfClass() - First frame found that obeys "frame comes from function of a class different than given"
        public static int GetStackFrameOutsideOfClass(this System.Diagnostics.StackTrace st, object obj, out StackFrame sf)
        {
            // An object argument binds to the object constructor, where a Type passed as object
            // still names that type itself and not its runtime type class.
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideClass(obj).Predicate), out sf);
        }
        public static int GetStackFrameOutsideOfClass(this System.Diagnostics.StackTrace st, System.Type tp, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideClass(tp).Predicate), out sf);
        }

        // GetStackFrameOutsideOfNamespace()
        public static int GetStackFrameOutsideOfNamespace(this System.Diagnostics.StackTrace st, object obj, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideNamespace(obj).Predicate), out sf);
        }
        public static int GetStackFrameOutsideOfNamespace(this System.Diagnostics.StackTrace st, Type tp, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideNamespace(tp).Predicate), out sf);
        }
        public static int GetStackFrameOutsideOfNamespace(this System.Diagnostics.StackTrace st, string ns, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideNamespace(ns).Predicate), out sf);
        }

        // GetStackFrameOutsideOfAssembly()
        public static int GetStackFrameOutsideOfAssembly(this System.Diagnostics.StackTrace st, object obj, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideAssembly(obj).Predicate), out sf);
        }
        public static int GetStackFrameOutsideOfAssembly(this System.Diagnostics.StackTrace st, System.Type tp, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideAssembly(tp).Predicate), out sf);
        }
        public static int GetStackFrameOutsideOfAssembly(this System.Diagnostics.StackTrace st, System.Reflection.Assembly asm, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideAssembly(asm).Predicate), out sf);
        }
        /// <summary>
        /// The string argument binds to the string constructor of InsideAssembly, so asm here is a
        /// file path loaded with Assembly.LoadFrom and not an assembly name.
        /// </summary>
        public static int GetStackFrameOutsideOfAssembly(this System.Diagnostics.StackTrace st, string asm, out StackFrame sf)
        {
            return st._FirstFrameOutsideOf(new _ConditionChecker(new InsideAssembly(asm).Predicate), out sf);
        }

        // GetStackFrameByCondition()
        public static int GetStackFrameByCondition(this System.Diagnostics.StackTrace st, TypeConditionChecker tp, out StackFrame sf)
        {
            // The Type-based condition is applied to each frame's declaring type. Unlike the
            // OutsideOf searches, this returns the first frame that satisfies the condition after
            // this class's frames, or SF_USEFUL with sf null.
            return st._LoopFramesUntil(new _ConditionChecker((MethodBase mb) => { return tp(mb.DeclaringType); }), SF_USEFUL, out sf);
        }

        /// <summary>
        /// Copies frames from iStartFrame to the end in stack order; a start of SF_USEFUL is read
        /// as the top frame, and a start at or beyond FrameCount yields an empty list.
        /// </summary>
        public static List<System.Diagnostics.StackFrame> BuildStackTraceList(this System.Diagnostics.StackTrace st, int iStartFrame = 0)
        {
            List<System.Diagnostics.StackFrame> list = new List<System.Diagnostics.StackFrame>();
            if (st.FrameCount == 0)
                return list;
            if (iStartFrame == SF_USEFUL)
                iStartFrame = 0;
            for (int i = iStartFrame; i < st.FrameCount; i++)
            {
                System.Diagnostics.StackFrame sf = st.GetFrame(i);
                list.Add(sf);
            }
            return list;
        }
        /// <summary>
        /// Keeps one entry per frame in the same order, so an index into the frame list is also an
        /// index into this list.
        /// </summary>
        public static List<MethodBase> BuildStackTraceMethods(this List<StackFrame> trace)
        {
            List<MethodBase> list = new List<MethodBase>();
            foreach (var sf in trace)
                list.Add(sf.GetMethod());
            return list;
        }

        // GetCaller
        private static MethodBase _GetCaller(this System.Diagnostics.StackTrace st, int iCallerFrame, int iShift)
        {
            // Counts iShift frames down from iCallerFrame: for caller frame 3 and shift 1, the
            // method of frame 4 is returned, and a shift that reaches past the last frame gives
            // null.
            List<MethodBase> mList = st.BuildStackTraceList(iCallerFrame).BuildStackTraceMethods();
            if (mList.Count <= iShift)
                return null;
            return mList[iShift];
        }
        /// <summary>
        /// A non-null objOutsideOf goes on as object, so even a Type takes the object overload of
        /// GetCallerOutsideOfClass. With none given, shift 1 returns the caller of the method that
        /// called into StackTraceAssistant.
        /// </summary>
        public static MethodBase GetCaller(this System.Diagnostics.StackTrace st, object objOutsideOf = null, int iShift = 0) // return general caller starting from the last function that is outside of given class. if class=null, functions outside of STA class. (default shift = 0, we return first frame that is outside of STA class)
        {
            if (objOutsideOf != null)
                return st.GetCallerOutsideOfClass(objOutsideOf, iShift);

            int idx = SF_USEFUL;
            StackFrame _foo;
            idx = st._FirstUsefulFrame(out _foo);
            return st._GetCaller(idx, iShift);
        }
        public static MethodBase GetCallerOutsideOfClass(this System.Diagnostics.StackTrace st, object objOutsideOf, int iShift = 0) // return function by given shift starting from the last function that is outside of given class. 
        {
            int idx = SF_USEFUL;
            StackFrame _foo;
            // The index found is the first frame after the given class's run of frames, so shift 0
            // yields the method that called into that class and each further shift moves one
            // caller up.
            idx = st.GetStackFrameOutsideOfClass(objOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        public static MethodBase GetCallerOutsideOfClass(this System.Diagnostics.StackTrace st, Type tpOutsideOf, int iShift = 0) // return function by given shift starting from the last function that is outside of given class. 
        {
            int idx = SF_USEFUL;
            System.Diagnostics.StackFrame _foo;
            idx = st.GetStackFrameOutsideOfClass(tpOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        /// <summary>
        /// Uses the namespace prefix test, so calls that move between sub-namespaces of the given
        /// namespace all count as inside it, and the result is the first method outside the whole
        /// subtree.
        /// </summary>
        public static MethodBase GetCallerOutsideOfNamespace(this System.Diagnostics.StackTrace st, object objOutsideOf, int iShift = 0)
        {
            int idx = SF_USEFUL;
            StackFrame _foo;
            idx = st.GetStackFrameOutsideOfNamespace(objOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        public static MethodBase GetCallerOutsideOfNamespace(this System.Diagnostics.StackTrace st, Type tpOutsideOf, int iShift = 0)
        {
            int idx = SF_USEFUL;
            System.Diagnostics.StackFrame _foo;
            idx = st.GetStackFrameOutsideOfNamespace(tpOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        public static MethodBase GetCallerOutsideOfNamespace(this System.Diagnostics.StackTrace st, string nsOutsideOf, int iShift = 0)
        {
            int idx = SF_USEFUL;
            StackFrame _foo;
            idx = st.GetStackFrameOutsideOfNamespace(nsOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        /// <summary>
        /// An object argument that is a string is loaded as an assembly name, while the string
        /// overload below loads a file path.
        /// </summary>
        public static MethodBase GetCallerOutsideOfAssembly(this System.Diagnostics.StackTrace st, object objOutsideOf, int iShift = 0)
        {
            int idx = SF_USEFUL;
            StackFrame _foo;
            idx = st.GetStackFrameOutsideOfAssembly(objOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        public static MethodBase GetCallerOutsideOfAssembly(this System.Diagnostics.StackTrace st, Type tpOutsideOf, int iShift = 0)
        {
            int idx = SF_USEFUL;
            System.Diagnostics.StackFrame _foo;
            idx = st.GetStackFrameOutsideOfAssembly(tpOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        public static MethodBase GetCallerOutsideOfAssembly(this System.Diagnostics.StackTrace st, string asmOutsideOf, int iShift = 0)
        {
            int idx = SF_USEFUL;
            StackFrame _foo;
            idx = st.GetStackFrameOutsideOfAssembly(asmOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }
        public static MethodBase GetCallerOutsideOfAssembly(this System.Diagnostics.StackTrace st, System.Reflection.Assembly asmOutsideOf, int iShift = 0)
        {
            int idx = SF_USEFUL;
            StackFrame _foo;
            idx = st.GetStackFrameOutsideOfAssembly(asmOutsideOf, out _foo);
            return st._GetCaller(idx, iShift);
        }

        /// <summary>
        /// NoInlining keeps this method as its own frame, so the captured trace starts with a
        /// StackTraceAssistant frame, which the searches then skip, whatever the JIT's inlining
        /// choice.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCaller(object objOutsideOf = null, int iShift = 0)
        {
            // Captured in this frame, so the trace's frame 0 is this method, and the frames of the
            // extension call made next are not part of it.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCaller(st, objOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfClass(object objOutsideOf, int iShift = 0)
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfClass(st, objOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfClass(Type tpOutsideOf, int iShift = 0)
        {
            // A Type argument goes straight to InsideClass as that type, with no runtime-type
            // lookup.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfClass(st, tpOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfNamespace(object objOutsideOf, int iShift = 0)
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfNamespace(st, objOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfNamespace(Type tpOutsideOf, int iShift = 0)
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfNamespace(st, tpOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfNamespace(string nsOutsideOf, int iShift = 0)
        {
            // The string is taken as a namespace name and compared segment by segment against each
            // frame's namespace.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfNamespace(st, nsOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfAssembly(object objOutsideOf, int iShift = 0)
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfAssembly(st, objOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfAssembly(Type tpOutsideOf, int iShift = 0)
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfAssembly(st, tpOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfAssembly(string asmOutsideOf, int iShift = 0)
        {
            // The string overload chain ends in Assembly.LoadFrom, so asmOutsideOf is read as a
            // path to an assembly file.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfAssembly(st, asmOutsideOf, iShift);
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MethodBase GetCallerOutsideOfAssembly(System.Reflection.Assembly asmOutsideOf, int iShift = 0)
        {
            // The Assembly is compared directly with each frame's declaring-type assembly, so
            // nothing is loaded here.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            return StackTraceAssistant.GetCallerOutsideOfAssembly(st, asmOutsideOf, iShift);
        }
    }
}
