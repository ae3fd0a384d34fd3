/*
 * Declares the diff engine's shared types: effort levels, the status of each result span, an
 * internal match status with fixed values, and an indexable list interface.
 */
using System;
namespace SQLSprocCompareLibrary.DiffEngine
{
    public enum DiffEngineLevel
    {
        FastImperfect,
        Medium,
        SlowPerfect
    }
    public enum DiffResultSpanStatus
    {
        NoChange,
        Replace,
        DeleteSource,
        AddDestination
    }
    internal enum DiffStatus
    {
        Matched = 1,
        NoMatch = -1,
        Unknown = -2
    }
    public interface IDiffList
    {
        int Count();
        IComparable GetByIndex(int index);
    }
}
