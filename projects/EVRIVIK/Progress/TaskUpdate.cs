/*
 * Callback types: one takes no arguments, the other receives TaskUpdateArgs.
 */
using System;

namespace EVRIVIK.Progress
{
    public delegate void Notify();

    public delegate void TaskUpdate(TaskUpdateArgs args);
}
