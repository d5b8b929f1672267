/*
 * An Engine whose plan step adds nothing and whose run step only sets Success;
 * EngineController.Init creates STEngine instead.
 */
namespace DaltaLio.Engine.Merge
{
    using System;
    using System.Data.OleDb;
    using DaltaLio.Engine.Documents;
    using EVRIVIK.Progress;

    class MTEngine : Engine
    {
        public MTEngine()
            : base()
        {
        }

        protected override void FillExecutionPlanImpl()
        {
        }

        protected override void RunImpl()
        {
            m_RunResult.Type = RunResultType.Success;
        }
    }
}
