/*
 * Hands out process-wide unique ids by atomically incrementing a counter seeded from the UTC tick
 * count at type initialization.
 */
namespace Welbetor.SytaTia.SizCa.AnalyzeComponent.NetCore
{
    /// <summary>
    /// データIDの採番(スレッドセーフ)
    /// </summary>
    public class IdGenerator
    {
        private static readonly IdGenerator _instance = new IdGenerator();
        private long _id = DateTime.UtcNow.Ticks;

        public static IdGenerator GetInstance() => _instance;

        public ulong GetId() => (ulong)Interlocked.Increment(ref _id);
    }
}
