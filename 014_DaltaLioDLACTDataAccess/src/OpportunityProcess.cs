/*
 * Keeps a static registry of the ACT opportunity processes that have at least one stage, keyed by
 * process name, and wraps each one with name lookups for its stages. Init must run before any
 * lookup; it clears and rebuilds the registry from the framework's active processes and remembers
 * the first one added. DefaultProcessName prefers the built-in sales cycle name, then that first
 * process, and otherwise returns an empty string. DefaultProcess resolves that name through
 * GetProcess.
 */
using System;
using System.Collections.Generic;
using Act.Framework.Opportunities;

namespace DaltaLio.DL.ACT.DataAccess
{
    /// <summary>
    /// Static list of opportunity processes.
    /// </summary>
    public class OpportunityProcess
    {
        #region Part1. STATIC INFORMATION
        private const String s_DefaultProcessName = "ACT! Sales Cycle";

        private static OpportunityProcess s_FirstProcess = null;
        private static Dictionary<String, OpportunityProcess> s_Processes = new Dictionary<string, OpportunityProcess>();

        public static void Init(Act.Framework.ActFramework ACTFM)
        {
            s_Processes.Clear();
            s_FirstProcess = null;

            foreach (Process process in ACTFM.StageManager.ActiveProcesses)
            {
                // Processes with no stages are skipped, so every registered process has a stage at
                // index 0 for DefaultStage.
                if (0 == process.Stages.Length)
                {
                    continue;
                }
                OpportunityProcess op = new OpportunityProcess(process);
                // Dictionary.Add throws if two active processes share a name, which would stop
                // Init part way through.
                s_Processes.Add(op.Name, op);
                if (null == s_FirstProcess)
                {
                    s_FirstProcess = op;
                }
            }
        }

        public static String DefaultProcessName
        {
            get
            {
                if (s_Processes.ContainsKey(s_DefaultProcessName))
                {
                    return s_DefaultProcessName;
                }

                if (null != s_FirstProcess)
                {
                    return s_FirstProcess.Name;
                }

                // When nothing is registered, this empty name makes DefaultProcess return null.
                return "";
            }
        }

        public static OpportunityProcess DefaultProcess
        {
            get
            {
                return OpportunityProcess.GetProcess(DefaultProcessName);
            }
        }

        /// <summary>
        /// An unknown name returns null rather than throwing.
        /// </summary>
        public static OpportunityProcess GetProcess(String strProcess)
        {
            if (s_Processes.ContainsKey(strProcess))
            {
                return s_Processes[strProcess];
            }

            return null;
        }

        public static bool ProcessExists(String strProcess)
        {
            return s_Processes.ContainsKey(strProcess);
        }
        #endregion Part1. STATIC INFORMATION


        #region Part2. MEMBER  INFORMATION
        /// <summary>
        /// These are two views of the same stages: the list keeps the process's stage order, and
        /// the dictionary gives lookup by stage name.
        /// </summary>
        private List<Stage> m_StagesOrdered = new List<Stage>();
        private Dictionary<String, Stage> m_Stages = new Dictionary<string, Stage>();
        internal OpportunityProcess(Process process)
        {
            this.m_Process = process;

            //init stage list.
            foreach (Stage stage in m_Process.Stages)
            {
                m_StagesOrdered.Add(stage);
                // A repeated stage name within one process would make Add throw here.
                m_Stages.Add(stage.Name, stage);
            }
        }

        public String Name { get { return m_Process.Name; } }

        private Process m_Process;
        public Process Process { get { return m_Process; } }

        public bool StageExists(String strStageName)
        {
            return m_Stages.ContainsKey(strStageName);
        }

        public Stage GetStage(String strStage)
        {
            if (m_Stages.ContainsKey(strStage))
            {
                return m_Stages[strStage];
            }

            return null;
        }

        /// <summary>
        /// Returns the first stage in process order; Init registers only processes that have
        /// stages, so index 0 exists for those.
        /// </summary>
        public Stage DefaultStage { get { return m_StagesOrdered[0]; } }
        #endregion Part2. MEMBER  INFORMATION
    }
}
