/*
 * Provides a single process-wide flag that marks one document operation as running, released by
 * disposing the returned lease.
 */
using System;

namespace ParametricDieline
{
    internal static class DocumentOperation
    {
        private static bool active;

        public static IDisposable Enter()
        {
            if (active) throw new InvalidOperationException("当前文档任务正在执行，请完成后重试。");
            active = true;
            return new Lease();
        }

        private sealed class Lease : IDisposable
        {
            public void Dispose() { active = false; }
        }
    }
}
