using System;

namespace EVRIVIK.Progress
{
    /// <summary>
    /// Selects how a task's progress is shown; the "WhileExecuting" variants give a busy indicator
    /// while running instead of measured completion.
    /// </summary>
    public enum StatusDisplayOption
    {
        StatusDescription, //display description of progress status only
        ProgressBar, //display visual inforomation of unit completed
        ProgressBarWhileExecuting, //display visual busy indicator while exceuting
        Gauge, //display visual inforomation of unit completed
        GaugeWhileExecuting, //display visual busy indicator while exceuting
        Percentage,
        RunningNumber,
        RunningNumberOfTotalUnits,
        RunningNumberWhileExecuting,
        RunningNumberWithTotalUnitsWhileExecuting,
        ExecutionTime //display the time elapsed sincce the task has been changed to executing
    }
}
