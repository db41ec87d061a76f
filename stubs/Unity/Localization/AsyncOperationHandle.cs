// Stand-in for Unity's Localization package: AsyncOperationHandle<T> of the ResourceManager it loads through;
// the stand-in's tables are read at once, so every handle it hands out is already complete.
using System;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;
        private readonly AsyncOperationStatus status;

        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status)
        {
            this.result = result;
            this.status = status;
        }

        internal static AsyncOperationHandle<TObject> Succeeded(TObject result) =>
            new AsyncOperationHandle<TObject>(result, AsyncOperationStatus.Succeeded);

        internal static AsyncOperationHandle<TObject> Failed() =>
            new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed);

        public bool IsDone => status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => status;
        public TObject Result => result;
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(result);

        /// <summary>Wie in Unity: wer sich bei einer fertigen Operation einträgt, wird nicht sofort,
        /// sondern im nächsten Durchlauf der Hauptschleife aufgerufen.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (value == null) return;
                AsyncOperationHandle<TObject> self = this;
                Engine.Context.Post(_ =>
                {
                    try { value(self); }
                    catch (Exception e) { Debug.LogException(e); }
                }, null);
            }
            remove { }
        }
    }
}
