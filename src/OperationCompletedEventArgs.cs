#region Using Statements
using System;
#endregion

namespace GameProject1
{
    /// <summary>
    /// Raised by the NetworkBusyScreen when its asynchronous operation has completed.
    /// </summary>
    public class OperationCompletedEventArgs : EventArgs
    {
        IAsyncResult mAsyncResult;

        public OperationCompletedEventArgs(IAsyncResult asyncResult)
        {
            // This is the result captured before NetworkBusyScreen cleared its own field, so it
            // stays valid for the handler.
            mAsyncResult = asyncResult;
        }

        /// <summary>
        /// The completed operation, to pass to the matching End method.
        /// </summary>
        public IAsyncResult AsyncResult
        {
            get { return mAsyncResult; }
        }
    }
}
