/*
 * Keeps a static registry of the Act framework's active opportunity processes keyed by name, each
 * wrapping its stages both in order and by name. Init must run before any lookup; it clears and
 * refills the registry, so the registry reflects the processes at the last call. Lookups by
 * process or stage name are exact and return null for unknown names.
 */
using Act.Framework;
using Act.Framework.Opportunities;
using Act.Shared.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DaltaLio.DL.ACT.DataAccess
{
    public class OpportunityProcess
    {
        const string s_DefaultProcess1 = "ACT! Sales Cycle";
        const string s_DefaultProcess2 = "CHT1 Sales";
        Process m_Process;

        /// <summary>
        /// Processes with no stages are skipped, so every registered process has a first stage for
        /// DefaultStage. Two active processes with the same name would make Dictionary.Add throw.
        /// </summary>
        public static void Init(Act.Framework.ActFramework ACTFM)
        {
            s_Processes.Clear();
            foreach (var process in ACTFM.StageManager.ActiveProcesses)
            {
                if (process.Stages.Length == 0)
                    continue;
                var p = new OpportunityProcess(process);
                s_Processes.Add(p.Name, p);
            }
        }
        
        /// <summary>
        /// Prefers the first named default, then the second. If neither is registered it returns an
        /// empty string, and DefaultProcess then returns null.
        /// </summary>
        public static string DefaultProcessName
        {
            get
            {
                if (s_Processes.ContainsKey(s_DefaultProcess1))
                    return s_DefaultProcess1;
                if (s_Processes.ContainsKey(s_DefaultProcess2))
                    return s_DefaultProcess2;
                return "";
            }
        }

        public static OpportunityProcess DefaultProcess
        {
            get { return GetProcess(DefaultProcessName); }
        }

        public static OpportunityProcess GetProcess(string strProcess)
        {
            if (s_Processes.ContainsKey(strProcess))
                return s_Processes[strProcess];
            return null;
        }

        public static bool ProcessExists(string strProcess)
        {
            return s_Processes.ContainsKey(strProcess);
        }

        static Dictionary<string, OpportunityProcess> s_Processes = new Dictionary<string, OpportunityProcess>();
        readonly List<Stage> m_StagesOrdered = new List<Stage>();
        readonly Dictionary<string, Stage> m_Stages = new Dictionary<string, Stage>();

        /// <summary>
        /// Stages are kept both in process order and by name; duplicate stage names make the
        /// constructor throw.
        /// </summary>
        internal OpportunityProcess(Process process)
        {
            m_Process = process;
            foreach (var stage in m_Process.Stages)
            {
                this.m_StagesOrdered.Add(stage);
                this.m_Stages.Add(stage.Name, stage);
            }
        }

        public string Name
        {
            get { return m_Process.Name; }
        }

        public Process Process
        {
            get { return m_Process; }
        }

        public bool StageExists(string strStageName)
        {
            return m_Stages.ContainsKey(strStageName);
        }

        public Stage GetStage(string strStage)
        {
            if (m_Stages.ContainsKey(strStage))
                return m_Stages[strStage];
            return null;
        }

        /// <summary>
        /// The first stage in process order; it throws for a process with no stages, which Init
        /// never registers.
        /// </summary>
        public Stage DefaultStage
        {
            get { return m_StagesOrdered[0]; }
        }

    }

}
