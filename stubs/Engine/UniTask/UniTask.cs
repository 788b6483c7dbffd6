// Stand-in for Cysharp UniTask: a UniTask over a plain Task (an async UniTask method runs synchronously until its first await), and Forget.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task task;
        public UniTask(Task task) { this.task = task; }
        public static UniTask CompletedTask => default;
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();
        internal Task AsTask() => task ?? Task.CompletedTask;
    }

    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder builder;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { builder = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult() => builder.SetResult();
        public void SetException(Exception exception) => builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public static class UniTaskExtensions
    {
        // Fire and forget; a failure is written to the console as UniTask's unobserved-exception log does.
        public static void Forget(this UniTask task)
        {
            Task t = task.AsTask();
            // Failures go to the console through Console.WriteLine, where UniTask's default
            // handling of unobserved exceptions reports them through Debug.LogException.
            if (t.IsFaulted) Console.WriteLine($"[UniTask] {t.Exception?.InnerException}");
            else if (!t.IsCompleted) t.ContinueWith(x => Console.WriteLine($"[UniTask] {x.Exception?.InnerException}"), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
