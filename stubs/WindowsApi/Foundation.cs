// Stand-in for Windows.Foundation (WinRT async operations and property sets) and AsyncInfo:
// an operation wraps a Task, can be awaited, and GetResults waits for it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
        void GetResults();

        TaskAwaiter GetAwaiter();
    }

    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();

        TaskAwaiter<TResult> GetAwaiter();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        private readonly Task<TResult> _task;

        internal AsyncOperation(Task<TResult> task)
        {
            _task = task;
        }

        public TResult GetResults() => _task.GetAwaiter().GetResult();

        void IAsyncAction.GetResults() => _task.GetAwaiter().GetResult();

        public TaskAwaiter<TResult> GetAwaiter() => _task.GetAwaiter();

        TaskAwaiter IAsyncAction.GetAwaiter() => ((Task)_task).GetAwaiter();
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }

    public class ValueSet : Dictionary<string, object>, IPropertySet
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        /// <summary>
        /// The provider always gets CancellationToken.None here; on Windows, AsyncInfo.Run passes a
        /// token that is cancelled when the operation is cancelled.
        /// </summary>
        public static global::Windows.Foundation.IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider) =>
            new global::Windows.Foundation.AsyncOperation<TResult>(taskProvider(CancellationToken.None));
    }
}
