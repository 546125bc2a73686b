using System;

namespace GameProject1
{
    /// <summary>
    /// The method that is called when a task finishes.
    /// </summary>
    public delegate void TaskComplete(Task task, Exception error);
    /// <summary>
    /// The method that will run on the background thread.
    /// </summary>
    public delegate void TaskFunction(object state);
}
