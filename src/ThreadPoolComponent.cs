/*
 * Runs work on .NET thread-pool threads and hands the results back to the game thread. AddTask
 * queues the task; RunTask runs its function on a worker and adds the finished task to a locked
 * list. Update, called by the game each frame, empties that list and runs the completions, so a
 * completion runs on some Update after its work ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    /// <summary>
    /// Runs tasks on worker threads while the game keeps updating and drawing,
    /// and calls each task's completion on the game thread from Update once it is done.
    /// </summary>
    public class ThreadPoolComponent : GameComponent
    {
        private List<Task> mFinishedTasks = new List<Task>();

        public ThreadPoolComponent(Game game)
            : base(game)
        {
        }

        public Task AddTask(TaskFunction function, TaskComplete completion, object state, object userData)
        {
            Task task = new Task(function, completion, state, userData);
            ThreadPool.QueueUserWorkItem(RunTask, task);
            return task;
        }

        private void RunTask(object taskObject)
        {
            Task task = (Task)taskObject;
            try
            {
                // An exception is kept in mError for the completion to see. Without a completion
                // it is rethrown on the worker thread, and the task never reaches the finished
                // list.
                task.mFunction(task.mState);
            }
            catch (Exception e)
            {
                if (task.mCompletion == null)
                    throw;
                task.mError = e;
            }

            lock (mFinishedTasks)
            {
                mFinishedTasks.Add(task);
            }
        }

        public override void Update(GameTime gameTime)
        {
            Task[] finishedTasks;
            // The list is copied and cleared under the lock and the completions run outside it, so
            // workers finishing meanwhile are not blocked and are picked up on the next Update.
            lock (mFinishedTasks)
            {
                finishedTasks = mFinishedTasks.ToArray();
                mFinishedTasks.Clear();
            }

            foreach (Task task in finishedTasks)
            {
                if (task.mCompletion != null)
                    task.mCompletion(task, task.mError);
            }
        }
    }
}
