using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EVRIVIK.Instrumentation;
using EVRIVIK.Progress;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class ProgressTests
    {
        /// <summary>
        /// A process like product 023's engines: fills a plan of steps, then runs each step to
        /// Complete, or throws on the step named in failAt.
        /// </summary>
        private class StepsProcess : Controllable
        {
            public string FailAt;
            public List<string> Ran = new List<string>();

            public override void FillExecutionPlan(ExecutionUnit unitRoot, object runConfiguration)
            {
                foreach (string name in (string[])runConfiguration)
                {
                    ExecutionStep step = new ExecutionStep(name);
                    step.Description = name;
                    step.SetExecution(4);
                    unitRoot.AddSubtask(step);
                }
            }

            public override RunResult Run(ExecutionUnit plan, object runConfiguration)
            {
                foreach (ExecutionStep step in plan.Subtasks)
                {
                    step.Status = ProgressStatus.Executing;
                    if (step.ID == FailAt)
                        throw new InvalidOperationException("step " + step.ID + " broke");
                    step.AddProgressUnits(4);
                    step.Status = ProgressStatus.Complete;
                    Ran.Add(step.ID);
                }
                RunResult res = new RunResult();
                res.Type = RunResultType.Success;
                return res;
            }
        }

        [Fact]
        public void Controller_RunsUnitAsyncToSuccess()
        {
            StepsProcess process = new StepsProcess();
            ExecutionUnit plan = new ExecutionUnit("merge");
            using (Controller controller = new Controller())
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                controller.AddExecutionUnit(process, plan, new[] { "load", "import", "save" });
                controller.FillExecutionPlan();
                controller.ExecutionCompleteEvent += () => done.Set();
                controller.Execute(true);
                Assert.True(done.WaitOne(10000));

                Assert.Equal(RunResultType.Success, controller.ExecutionResult.Type);
                Assert.Equal(new[] { "load", "import", "save" }, process.Ran);
                Assert.Equal(ProgressStatus.Complete, plan.Status);
                Assert.Equal(100, plan.PercentageOfCompletion);
                Assert.Equal(12, plan.UnitsComplete);
            }
        }

        [Fact]
        public void Controller_ExceptionFailsPlanAndStopsLaterUnits()
        {
            StepsProcess first = new StepsProcess { FailAt = "import" };
            StepsProcess second = new StepsProcess();
            ExecutionUnit plan1 = new ExecutionUnit("first");
            ExecutionUnit plan2 = new ExecutionUnit("second");
            using (Controller controller = new Controller())
            {
                controller.AddExecutionUnit(first, plan1, new[] { "load", "import" });
                controller.AddExecutionUnit(second, plan2, new[] { "save" });
                controller.FillExecutionPlan();
                controller.Execute(false);

                RunResult result = controller.ExecutionResult;
                Assert.Equal(RunResultType.Error, result.Type);
                Assert.Same(plan1, result.FailedTask);
                Assert.Equal("step import broke", plan1.ErrorInfo.Message);
                Assert.Equal(ProgressStatus.Failed, plan1.Status);
                Assert.Empty(second.Ran);
                Assert.Equal(ProgressStatus.NotStarted, plan2.Status);
            }
        }

        [Fact]
        public void Controller_RerunAfterFailureReportsNewResult()
        {
            StepsProcess process = new StepsProcess { FailAt = "import" };
            ExecutionUnit plan = new ExecutionUnit("merge");
            using (Controller controller = new Controller())
            {
                controller.AddExecutionUnit(process, plan, new[] { "load", "import" });
                controller.FillExecutionPlan();
                controller.Execute(false);
                Assert.Equal(RunResultType.Error, controller.ExecutionResult.Type);

                process.FailAt = null;
                controller.Execute(false);
                Assert.Equal(RunResultType.Success, controller.ExecutionResult.Type);
            }
        }

        [Fact]
        public void Unit_StatusAndPercentageRollUpFromSteps()
        {
            ExecutionUnit unit = new ExecutionUnit();
            ExecutionStep light = new ExecutionStep();
            ExecutionStep heavy = new ExecutionStep();
            heavy.Weight = 3;
            unit.AddSubtask(light);
            unit.AddSubtask(heavy);

            light.Status = ProgressStatus.Complete;
            heavy.Status = ProgressStatus.Executing;
            Assert.Equal(ProgressStatus.PartiallyComplete, unit.Status);
            Assert.Equal(25, unit.PercentageOfCompletion);

            heavy.Status = ProgressStatus.Failed;
            Assert.Equal(ProgressStatus.PartiallyFailed, unit.Status);
            unit.CanBePartial = false;
            Assert.Equal(ProgressStatus.Failed, unit.Status);

            Assert.Throws<ArgumentException>(() => light.Status = ProgressStatus.PartiallyComplete);
        }

        [Fact]
        public void QueuedCalls_RunWorkPushedRightAfterConstruction()
        {
            int ran = 0;
            for (int i = 0; i < 20; i++)
            {
                using (var calls = new PayloadBasedQueuedCalls<int, string>())
                {
                    calls.PushExecutionRequest(calls.PrepareExecutionRequest("row", (id, p) => Interlocked.Increment(ref ran)));
                }
            }
            Assert.Equal(20, ran);
        }

        [Fact]
        public void QueuedCalls_StopOnTheSuppliedFinishEvent()
        {
            for (int i = 0; i < 20; i++)
            {
                using (ManualResetEvent finish = new ManualResetEvent(false))
                {
                    var calls = new PayloadBasedQueuedCalls<int, string>(new PayloadBasedQueuedCalls<int, string>.Options() { EvtFinish = finish });
                    Assert.True(Task.Run(() => calls.Dispose()).Wait(5000));
                }
            }
        }

        [Fact]
        public void QueuedCalls_BlockingCallRefusedByThrottlingReturns()
        {
            using (ManualResetEvent cancelled = new ManualResetEvent(true))
            {
                CallThrottling throttling = new CallThrottling(1);
                throttling.ConfigureCancellationEvent(cancelled);
                using (var calls = new PayloadBasedQueuedCalls<int, string>(new PayloadBasedQueuedCalls<int, string>.Options() { Throttling = throttling }))
                {
                    Assert.True(Task.Run(() => calls.PushExecutionRequest(calls.PrepareExecutionRequest("row"), true)).Wait(5000));
                }
            }
        }

        [Fact]
        public void AsyncCalls_RemovingARunningCallLetsItFinishQuietly()
        {
            Exception error = null;
            using (AsyncCallsContainer calls = new AsyncCallsContainer())
            using (ManualResetEvent started = new ManualResetEvent(false))
            using (ManualResetEvent release = new ManualResetEvent(false))
            {
                AsyncCall call = calls.BeginCall("load", () => { started.Set(); release.WaitOne(); }, c => c.OnUnhandledException = (c2, ex) => error = ex);
                Assert.True(started.WaitOne(5000));
                calls.RemoveCall(call.Id);
                release.Set();
                Assert.True(call.WaitUntilFinished(5000));
                Assert.Null(error);
                Assert.Equal(AsyncCallStatus.Complete, call.Status);
            }
        }
    }
}
