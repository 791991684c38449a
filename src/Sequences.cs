using System;

/// <summary>
/// The tick count StringResolver mixes into its key.
/// </summary>
internal static class TickCounter
{
    public static long GetTicks()
    {
        return Environment.TickCount;
    }
}

internal abstract class ValueSequence<T>
{
    public abstract ValueEnumerator<T> GetEnumerator();
}

internal abstract class ValueEnumerator<T> : IDisposable
{
    public abstract bool MoveNext();

    public abstract T GetCurrent();

    public virtual void Dispose()
    {
    }
}

internal static class Sequences
{
    /// <summary>
    /// Counts a given number of values up from Seed.
    /// </summary>
    internal sealed class CountingSource : ValueSequence<int>
    {
        private readonly int count;

        public CountingSource(int count)
        {
            this.count = count;
        }

        public int Seed { get; set; }

        public override ValueEnumerator<int> GetEnumerator()
        {
            return new Counter(Seed, count);
        }

        private sealed class Counter : ValueEnumerator<int>
        {
            private readonly int first;
            private readonly int count;
            private int index = -1;

            public Counter(int first, int count)
            {
                this.first = first;
                this.count = count;
            }

            public override bool MoveNext()
            {
                if (index + 1 >= count)
                {
                    return false;
                }
                index++;
                return true;
            }

            public override int GetCurrent()
            {
                return unchecked(first + index);
            }
        }
    }
}
