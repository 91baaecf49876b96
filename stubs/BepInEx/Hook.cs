/*
 * Stand-in for BepInEx's native detours, and for the machine code of the process that they patch.
 * NativeCode is a table from code address to function: the stand-in game puts its native
 * functions at their addresses and calls them through the table, so a detour applied at an
 * address is reached just as a patched jump would be. Dispose puts the original back.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace BepInEx.Unity.IL2CPP.Hook;

public interface INativeDetour : IDisposable
{
    static INativeDetour CreateAndApply<T>(IntPtr from, T to, out T original) where T : Delegate
    {
        var detour = new NativeDetour(from, NativeCode.At(from), to);
        original = Marshal.GetDelegateForFunctionPointer<T>(detour.Original);
        return detour;
    }
}

/// <summary>Stand-in only: the code at each address of the process.</summary>
public static class NativeCode
{
    private static readonly ConcurrentDictionary<IntPtr, IntPtr> _functions = new();

    public static void Define(IntPtr address, IntPtr function) => _functions[address] = function;

    public static IntPtr At(IntPtr address) => _functions.TryGetValue(address, out IntPtr function)
        ? function
        : throw new AccessViolationException($"no function at 0x{address.ToInt64():X}");
}

internal sealed class NativeDetour : INativeDetour
{
    private readonly IntPtr _from;
    /// <summary>Kept so the delegate behind the function pointer stays alive while applied.</summary>
    private readonly Delegate _target;

    public NativeDetour(IntPtr from, IntPtr original, Delegate target)
    {
        _from = from;
        _target = target;
        Original = original;
        NativeCode.Define(from, Marshal.GetFunctionPointerForDelegate(target));
    }

    public IntPtr Original { get; }

    public void Dispose() => NativeCode.Define(_from, Original);
}
