using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Fotobox.App.Camera;

/// <summary>
/// Builds the object a Sony callback argument is expected to be: a vptr at offset 0, pointing at a table
/// of native function pointers, one for every slot in <see cref="Slots"/>, so the SDK can call in the way
/// it would on a genuine C++ object.
/// </summary>
public sealed class SonyCallbackObject : IDisposable
{
    /// <summary>An empty body: the "slot" the SDK expects, which does nothing when invoked.</summary>
    public delegate void VoidFn(nint self);

    public delegate void U32Fn(nint self, uint value);

    public delegate void CodesFn(nint self, uint count, nint codes);

    public delegate void DownloadFn(nint self, nint fileName, uint type);

    public delegate void OperationFn(nint self, uint code, nint resultData);

    /// <summary>The callbacks, in the vptr slot order of the SDK's device callback interface.</summary>
    public static IReadOnlyList<string> Slots { get; } =
        new[]
        {
            "OnConnected",
            "OnDisconnected",
            "OnPropertyChanged",
            "OnPropertyChangedCodes",
            "OnLvPropertyChanged",
            "OnLvPropertyChangedCodes",
            "OnCompleteDownload",
            "OnCompleteOperation",
            "OnNotifyContentsTransfer",
            "OnWarning",
            "OnWarningExt",
            "OnError",
            "OnNotifyFTPTransferResult",
            "OnNotifyRemoteTransferResult(data)",
            "OnNotifyRemoteTransferResult(filename)",
            "OnNotifyRemoteTransferContentsListChanged",
            "OnNotifyRemoteFirmwareUpdateResult",
            "OnReceivePlaybackTimeCode",
            "OnReceivePlaybackData",
            "OnNotifyMonitorUpdated",
            "OnNotifyPostViewImage",
        };

    private readonly nint _memory;

    private readonly Action<long, nint>? _releaseResult;

    private readonly List<Delegate> _keepAlive = new();

    public SonyCallbackObject(ISonyEvents events, Action<long, nint>? releaseResult = null)
    {
        Events = events;
        _releaseResult = releaseResult;

        var functions = new Delegate[Slots.Count];
        // Every slot without a handler shares this one no-op, so the SDK never finds a null entry.
        Array.Fill(functions, new VoidFn(_ => { }));

        // Indices must match the order of Slots, and each delegate's signature must match the
        // native callback it replaces.
        functions[0] = new U32Fn((self, _) => Safe(() => Events.OnConnected()));
        functions[1] = new U32Fn((self, error) => Safe(() => Events.OnDisconnected(error)));
        functions[3] = new CodesFn((self, count, codes) => Safe(() => Events.OnPropertyChanged(ReadCodes(count, codes))));
        functions[6] = new DownloadFn((self, name, _) => Safe(() =>
        {
            string? file = Marshal.PtrToStringUni(name);
            if (file is { Length: > 0 })
            {
                Events.OnCompleteDownload(file);
            }
        }));
        functions[7] = new OperationFn((self, _, data) => Safe(() =>
        {
            if (data != nint.Zero)
            {
                // Handle is still 0 unless it was set before the operation completed.
                _releaseResult?.Invoke(Handle, data);
            }
        }));
        functions[9] = new U32Fn((self, warning) => Safe(() => Events.OnWarning(warning)));
        functions[11] = new U32Fn((self, error) => Safe(() => Events.OnError(error)));

        // One block: the function table first, the vptr the C++ object expects after it.
        _memory = Marshal.AllocHGlobal((Slots.Count + 2) * nint.Size);
        // The word ahead of the table stays zero, so the table itself starts one pointer in.
        Marshal.WriteIntPtr(_memory, nint.Zero);
        for (int i = 0; i < functions.Length; i++)
        {
            // Each delegate must stay referenced for as long as the SDK may call through its
            // function pointer; otherwise the GC could collect it and leave the pointer dangling.
            _keepAlive.Add(functions[i]);
            Marshal.WriteIntPtr(_memory, (i + 1) * nint.Size, Marshal.GetFunctionPointerForDelegate(functions[i]));
        }

        // Pointer is the address of the vptr word, which holds the table's address. With 21 slots
        // on 64-bit, the block is 23 × 8 = 184 bytes: the table sits at offsets 8–175 and the vptr
        // at 176.
        Pointer = _memory + (Slots.Count + 1) * nint.Size;
        Marshal.WriteIntPtr(Pointer, _memory + nint.Size);
    }

    public ISonyEvents Events { get; set; }

    public long Handle { get; set; }

    /// <summary>What is handed to the SDK as its callback reference.</summary>
    public nint Pointer { get; }

    public nint Slot(int slot) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(Pointer), slot * nint.Size);

    private static uint[] ReadCodes(uint count, nint codes)
    {
        // A null pointer, a zero count or more than 10,000 codes yields an empty array, which
        // bounds the copy.
        if (codes == nint.Zero || count == 0 || count > 10_000)
        {
            return Array.Empty<uint>();
        }

        // The values are read as int and then reinterpreted, which keeps the bit patterns
        // unchanged.
        var raw = new int[count];
        Marshal.Copy(codes, raw, 0, (int)count);
        return raw.Select(v => (uint)v).ToArray();
    }

    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // A throw must not cross back into the SDK: it would unwind through native frames.
            App.LogToFile(exception);
        }
    }

    /// <summary>
    /// The SDK must not use Pointer after this, because the whole block is freed.
    /// </summary>
    public void Dispose() => Marshal.FreeHGlobal(_memory);
}
