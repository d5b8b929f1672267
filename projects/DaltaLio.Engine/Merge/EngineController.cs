/*
 * Sets up and launches a merge run through the Controller base. Init validates the MergeContext,
 * creates the single-table engine and wraps it, with the context and a root ExecutionUnit named
 * Merge, into a ControllableUnit. It registers that unit, fills the plan and returns the root for
 * display. RunUI or RunUnattended then hands the report's log channel to the engine and starts
 * execution, so Init must come first. Completion writes a summary log entry and raises
 * EngineExecutionCompleteEvent.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using DaltaLio.Engine.Merge;
using DaltaLio.Engine.Logging;

using EVRIVIK.Common;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging;
using EVRIVIK.Progress;
using EVRIVIK.Reflection;

using DaltaLio.Support;
using DaltaLio.DL.DataAccess;

namespace DaltaLio.Engine.Merge
{
    public class EngineController : Controller
    {
        #region Fields

        private MergeContext m_Context;
        private Engine m_Engine = null;

        private LoggingChannel m_LogChannel;

        #endregion


        public EngineController()
        {
        }

        public ExecutionUnit Init(MergeContext context)
        {
            // Cleared first so that a failed Init leaves no engine from an earlier call.
            m_Engine = null;
            if (context == null)
            {
                throw new EngineException("Merge Context is not specified.", null);
             }

            if (context.Definition == null)
            {
                throw new EngineException("Merge Context does not have Definition object specified.", null);
            }

            m_Context = context;

            // The multi-table EngineException is thrown inside this try. Callers therefore receive
            // it as the inner exception of 'Cannot create Engine.', the same way as any failure
            // while reading the provider capabilities.
            try
            {
                if (context.Definition.Source.Provider.ProviderCapabilities.IsMultiTable)
                {
                    throw new EngineException("MultiTable processing is not supported in current version.", null);
                }
                else
                {
                    m_Engine = new DaltaLio.Engine.Merge.STEngine();
                }
            }
            catch (Exception x)
            {
                throw new EngineException("Cannot create Engine.", x);
            }

            ControllableUnit cu = new ControllableUnit();

            // create the root unit of the tree
            ExecutionUnit tskMerge = new ExecutionUnit("Merge");
            tskMerge.Cancellable = true;
            tskMerge.CanBePartial = false;
            tskMerge.Description = "In progress";
            tskMerge.StatusDisplay = StatusDisplayOption.ProgressBar;

            cu.ExecutionPlan = tskMerge;

            cu.UnitOfExecution = m_Engine;
            cu.Params = m_Context;

            AddExecutionUnit(cu);
            FillExecutionPlan();

            return tskMerge;
        }

        public void RunUI(DaltaLio.Engine.Logging.ExecutionReport executionReport)
        {
            this.m_LogChannel = executionReport.Channel;
            // m_Engine is set only by Init. If Init has not succeeded, this call throws a
            // NullReferenceException.
            this.m_Engine.SetLogChannel(this.m_LogChannel);

            // This priority field of the base controller is set only on the UI path. Engine.Run
            // separately sets its own thread to Lowest.
            this.m_ThreadPriority = ThreadPriority.BelowNormal;
            LaunchExecution(true);
        }

        public void RunUnattended(DaltaLio.Engine.Logging.ExecutionReport executionReport)
        {
           this.m_LogChannel = executionReport.Channel;
           this.m_Engine.SetLogChannel(this.m_LogChannel);

           LaunchExecution(false);
        }

        private void LaunchExecution(bool bAsync)
        {
            LoggingChannel.Buffer buffer = 
                this.m_LogChannel.AllocateBuffer(
                    LoggingLevel.InformationLevel1, 
                    "Merge Controller", 
                    "Merge process started.",
                    "", 
                   "");

            // A null buffer skips the entry. Otherwise the profile XML is appended and committed
            // as one log entry.
            if (buffer != null)
            {
                buffer.AppendXML(m_Context.Profile.XML);
                buffer.Commit();
            }


            buffer =
                this.m_LogChannel.AllocateBuffer(
                LoggingLevel.InformationLevel1,
                "Merge Controller",
                "Vital information.",
                "",
                "");

            if (buffer != null)
            {
                ContextInstrumentation.DumpVitalInformation(buffer.Builder);
                buffer.Commit();
            }


            // In the async path the handler is subscribed before Execute starts, so completion
            // cannot be missed. The sync path calls the same handler directly once Execute
            // returns.
            if (bAsync)
            {
                ExecutionCompleteEvent += new Notify(EngineController_ExecutionCompleteEvent);
            }
            this.Execute(bAsync);
            if (!bAsync)
            {
                this.EngineController_ExecutionCompleteEvent();
            }
            
        }

        // This event is raised when we call back to the UI level of the program
        public event Notify EngineExecutionCompleteEvent;

        /// <summary>
        /// Builds the final log entry from ExecutionResult. Success and Canceled each get their own
        /// message, and every other result type is reported as errors. It then notifies subscribers
        /// and detaches itself, so repeated async launches do not stack handlers. On the sync path
        /// the handler was never attached, and the removal does nothing.
        /// </summary>
        private void EngineController_ExecutionCompleteEvent()
        {
            string message = "";

            #region Prepare appropriate result message of execution completion
            if (this.ExecutionResult.Type == RunResultType.Success)
            {
                message = "Merge process successfully finished.";
            }
            else if (this.ExecutionResult.Type == RunResultType.Canceled)
            {
                message = "Merge process cancelled.";
            }
            else
            {
                message = "Merge terminated with errors.";
            }
            #endregion // Prepare appropriate result message of execution completion

            #region Insert final info entry
            LoggingChannel.Buffer buffer =
                m_LogChannel.AllocateBuffer(
                    LoggingLevel.InformationLevel1,
                    "Merge Controller",
                    message,
                    "", 
                    "");

            if (buffer != null)
            {
                // The elapsed time comes from ExecutionResult.ExecutionTime, rendered by
                // DisplayedAsFloatingTimeEx with an hours-and-minutes pattern and seconds
                // patterns.
                buffer.Builder.Append("Execution time: ").AppendLine(
                   AssistedValueExtenders.AssistedObjectValue(this.ExecutionResult.ExecutionTime).DisplayedAsFloatingTimeEx(
                   "{1} hrs {4} min",
                   null,
                   null,
                   "{6} sec",
                   "{6} sec")
                   );

                buffer.Commit();
            }
            #endregion

            if (this.EngineExecutionCompleteEvent != null)
            {
                this.EngineExecutionCompleteEvent();
            }

            // Removing a fresh delegate works because delegates compare by target and method, so
            // it matches the one added in LaunchExecution.
            ExecutionCompleteEvent -= new Notify(EngineController_ExecutionCompleteEvent);
        }





    }
}
