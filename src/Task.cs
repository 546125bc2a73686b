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

    /// <summary>
    /// A function queued on the ThreadPoolComponent, with what it is run with and what is called when it is done.
    /// </summary>
    public class Task
    {
        /// <summary>
        /// Only mState is handed to mFunction. This class only stores mUserData.
        /// </summary>
        public TaskFunction mFunction;
        public TaskComplete mCompletion;
        public object mState;
        public object mUserData;
        public Exception mError;

        /// <summary>
        /// mError is not set here and starts null.
        /// </summary>
        public Task(TaskFunction function, TaskComplete completion, object state, object userData)
        {
            mFunction = function;
            mCompletion = completion;
            mState = state;
            mUserData = userData;
        }
    }
}
