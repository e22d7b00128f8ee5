// Stand-in for the game that loads the mod: the game itself can't be had here, so this file holds
// only the members that the mod calls and that the example needs to drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using Mafi.Collections;

namespace Mafi
{
    /// <summary>
    /// Prints each message to the console with a level prefix; the game's Log records messages in
    /// its own log files.
    /// </summary>
    public static class Log
    {
        public static void Info(string message) => Console.WriteLine("[Info] " + message);

        public static void Warning(string message) => Console.WriteLine("[Warning] " + message);

        public static void Error(string message) => Console.WriteLine("[Error] " + message);
    }

    public readonly struct Option<T>
    {
        public T Value { get; }

        private Option(T value)
        {
            Value = value;
        }

        public static Option<T> Some(T value) => new Option<T>(value);
    }

    public readonly struct Quantity
    {
        // The mod reads this field and calls the constructor below by reflection.
        private readonly long m_value;

        private Quantity(long value)
        {
            m_value = value;
        }

        public static readonly Quantity Zero = new Quantity(0);
        public static readonly Quantity One = new Quantity(1);

        public int Value => (int)m_value;

        public static Quantity operator *(Quantity quantity, int factor) => new Quantity(quantity.m_value * factor);

        public static Quantity operator +(Quantity a, Quantity b) => new Quantity(a.m_value + b.m_value);

        public static Quantity operator -(Quantity a, Quantity b) => new Quantity(a.m_value - b.m_value);

        public override string ToString() => m_value.ToString();
    }

    public readonly struct Percent
    {
        private readonly int m_points;

        private Percent(int points)
        {
            m_points = points;
        }

        public static readonly Percent Hundred = new Percent(100);

        public static Percent operator *(int factor, Percent percent) => new Percent(factor * percent.m_points);

        public int Apply(int value) => value * m_points / 100;

        public override string ToString() => m_points + "%";
    }

    public readonly struct Duration
    {
        public int Ticks { get; }

        public Duration(int ticks)
        {
            Ticks = ticks;
        }

        public static readonly Duration Zero = new Duration(0);

        public override string ToString() => Ticks + " ticks";
    }

    public readonly struct VersionSlim
    {
    }

    public static class MafiMath
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        // Rounds toward negative infinity, unlike the / operator.
        public static int FloorDiv(int a, int b)
        {
            int q = a / b;
            return (a % b != 0 && (a < 0) != (b < 0)) ? q - 1 : q;
        }
    }
}

namespace Mafi.Collections
{
    public class Lyst<T> : List<T>
    {
        public T First => this[0];
    }

    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T> : IEnumerable<T>
    {
        private readonly T[] m_items;

        internal ImmutableArray(T[] items)
        {
            m_items = items;
        }

        public int Length => m_items.Length;

        public T this[int index] => m_items[index];

        public Lyst<T> ToLyst()
        {
            var lyst = new Lyst<T>();
            lyst.AddRange(m_items);
            return lyst;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(params T[] items) => new ImmutableArray<T>((T[])items.Clone());
    }
}
