/*
 * Stand-in for UniTask (Il2CppCysharp.Threading.Tasks): a task that the spawn pool completes on a
 * later frame, polled through its awaiter.
 */
namespace Il2CppCysharp.Threading.Tasks;

public sealed class UniTaskSource<T>
{
    public bool Done { get; private set; }
    public T Result { get; private set; }
    public void SetResult(T result) { Result = result; Done = true; }
}

public readonly struct UniTask<T>
{
    private readonly UniTaskSource<T> source;
    public UniTask(UniTaskSource<T> source) => this.source = source;
    public bool IsCompleted => source.Done;
    public Awaiter GetAwaiter() => new(source);

    public readonly struct Awaiter
    {
        private readonly UniTaskSource<T> source;
        public Awaiter(UniTaskSource<T> source) => this.source = source;
        public bool IsCompleted => source.Done;
        public T GetResult() => source.Result;
    }
}
