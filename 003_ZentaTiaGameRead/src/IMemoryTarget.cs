/*
 * Declares contracts for memory access: a per-region scan callback, class lookup by name and
 * namespace, and a thread-safe address-to-class-name cache.
 */
using System;
using System.Collections.Concurrent;

namespace ZentaTia.GameRead;

/// <summary>
/// Invoked with a region's start address and the bytes read from it.
/// </summary>
public delegate void MemoryRegionScan(long address, ReadOnlySpan<byte> bytes);

public interface IClassLocator
{
    long Find(string name, string expectedNamespace);
}

internal interface IClassNameCachedMemory
{
    ConcurrentDictionary<long, string> ClassNameCache { get; }
}
