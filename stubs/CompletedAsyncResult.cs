// The Begin/End operations of the stand-ins (networking, storage) run at once, in the caller's thread: the
// IAsyncResult they return has already completed, and End gives its result or throws what the operation threw.
using System;
using System.Threading;

namespace Microsoft.Xna.Framework
{
    internal class CompletedAsyncResult : IAsyncResult
    {
        private object mState;
        private object mResult;
        private Exception mError;
        private ManualResetEvent mWaitHandle;

        private CompletedAsyncResult(object state)
        {
            mState = state;
        }

        public static IAsyncResult Run(Func<object> operation, AsyncCallback callback, object state)
        {
            CompletedAsyncResult result = new CompletedAsyncResult(state);
            try
            {
                result.mResult = operation();
            }
            catch (Exception e)
            {
                result.mError = e;
            }
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        public static object End(IAsyncResult result)
        {
            CompletedAsyncResult completed = (CompletedAsyncResult)result;
            if (completed.mError != null)
            {
                throw completed.mError;
            }
            return completed.mResult;
        }

        public object AsyncState
        {
            get { return mState; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                if (mWaitHandle == null)
                {
                    mWaitHandle = new ManualResetEvent(true);
                }
                return mWaitHandle;
            }
        }

        public bool CompletedSynchronously
        {
            get { return true; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }
    }
}
