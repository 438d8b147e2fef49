/*
 * Runs PTP operations through the Windows Portable Devices SendCommand interface and parses the
 * bytes they return. Every call passes through Send, which tags it with the MTP extension category
 * and throws PtpException on a failing HRESULT. Read and Write each open a transfer that yields a
 * Context string, move data under that context, then close it to obtain the PTP response code.
 * PtpReader then walks a returned byte array field by field, tracking its place in Pos.
 */
using System.IO;
using System.Text;
using static BrimeDor.Camera.Wpd;

namespace BrimeDor.Camera;

public class PtpException : Exception { public PtpException(string msg) : base(msg) { } }

/// <summary>PTP operations (MTP vendor extension) over an open WPD device.
/// Send a command category GUID plus CommandId; data is read/written in chunks under a `Context`.</summary>
public class Ptp
{
    const uint SendRequest = 12, StartRead = 13, StartWrite = 14, ReadData = 15, WriteData = 16, EndRead = 17, EndWrite = 17;

    IPortableDevice dev;
    public Ptp(IPortableDevice dev) => this.dev = dev;

    /// <summary>
    /// Sets the category GUID and command ID before fill adds the operation's own fields. Any
    /// nonzero HRESULT in the reply becomes a PtpException, so a result is returned only when the
    /// command succeeded.
    /// </summary>
    IPortableDeviceValues Send(uint cmd, Action<IPortableDeviceValues> fill)
    {
        var p = NewValues();
        Guid g = MtpExt;
        p.SetGuidValue(ref CommandCategory, ref g);
        p.SetUnsignedIntegerValue(ref CommandId, cmd);
        fill(p);
        dev.SendCommand(0, p, out var res);
        res.GetErrorValue(ref HResult, out var hr);
        if (hr != 0) throw new PtpException($"WPD command {cmd} failed: HRESULT 0x{hr:X8}");
        return res;
    }

    static uint Resp(IPortableDeviceValues r) { r.GetUnsignedIntegerValue(ref RespCode, out var rc); return rc; }

    /// <summary>
    /// Sends the operation and its 32-bit parameters with no data phase and returns only the
    /// response code.
    /// </summary>
    public uint NoData(ushort op, params uint[] prm) =>
        Resp(Send(SendRequest, p => { p.SetUnsignedIntegerValue(ref OpCode, op); p.SetIPortableDevicePropVariantCollectionValue(ref OpParams, Params(prm)); }));

    public (uint rc, byte[] data) Read(ushort op, params uint[] prm)
    {
        var rq = Send(StartRead, p => { p.SetUnsignedIntegerValue(ref OpCode, op); p.SetIPortableDevicePropVariantCollectionValue(ref OpParams, Params(prm)); });
        rq.GetStringValue(ref Context, out var ctx);
        rq.GetUnsignedLargeIntegerValue(ref TotalSize, out var total);
        // Chunks default to 256 KiB unless the device reports a positive optimal buffer size. If
        // that value is absent, the exception from reading it is ignored.
        uint chunk = 256 * 1024;
        try { rq.GetUnsignedIntegerValue(ref OptimalBuf, out var ob); if (ob > 0) chunk = ob; } catch { }
        var ms = new MemoryStream();
        // For example, a 600 KiB total with 256 KiB chunks asks for 256, 256 and then 88 KiB. A
        // reply of zero bytes ends the loop early, so the returned array can be shorter than
        // TotalSize.
        while ((ulong)ms.Length < total)
        {
            uint want = (uint)Math.Min(chunk, total - (ulong)ms.Length);
            var r = Send(ReadData, p => { p.SetStringValue(ref Context, ctx); p.SetUnsignedIntegerValue(ref BytesToRead, want); p.SetBufferValue(ref Data, new byte[want], want); });
            r.GetUnsignedIntegerValue(ref BytesRead, out var n);
            // The buffer arrives as CoTaskMem memory, so it is copied into a managed array and
            // then freed. Only the smaller of BytesRead and the buffer size is copied.
            r.GetBufferValue(ref Data, out var b, out var bsz);
            var part = new byte[Math.Min(n, bsz)];
            System.Runtime.InteropServices.Marshal.Copy(b, part, 0, part.Length);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(b);
            ms.Write(part);
            if (n == 0) break;
        }
        return (Resp(Send(EndRead, p => p.SetStringValue(ref Context, ctx))), ms.ToArray());
    }

    /// <summary>
    /// Declares the total size at StartWrite, then sends the whole array in a single WriteData
    /// call, with no chunking, and returns the response code from the closing call.
    /// </summary>
    public uint Write(ushort op, byte[] data, params uint[] prm)
    {
        Send(StartWrite, p => { p.SetUnsignedIntegerValue(ref OpCode, op); p.SetIPortableDevicePropVariantCollectionValue(ref OpParams, Params(prm)); p.SetUnsignedLargeIntegerValue(ref TotalSize, (ulong)data.Length); })
            .GetStringValue(ref Context, out var ctx);
        Send(WriteData, p => { p.SetStringValue(ref Context, ctx); p.SetUnsignedIntegerValue(ref BytesToWrite, (uint)data.Length); p.SetBufferValue(ref Data, data, (uint)data.Length); });
        return Resp(Send(EndWrite, p => p.SetStringValue(ref Context, ctx)));
    }
}

/// <summary>Little-endian reader for MTP containers and DevInfo/value payloads.</summary>
public class PtpReader(byte[] d, int pos = 0)
{
    public int Pos = pos;
    public bool End => Pos >= d.Length;
    public int Left => d.Length - Pos;
    public byte U8() => d[Pos++];
    public ushort U16() { var v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(d, Pos); Pos += 4; return v; }
    public ulong U64() { var v = BitConverter.ToUInt64(d, Pos); Pos += 8; return v; }
    /// <summary>
    /// A string is a count byte of UTF-16 code units followed by the units, so a count of 3
    /// consumes 1 plus 6 bytes. Trailing NULs are trimmed, and a count of zero yields the empty
    /// string.
    /// </summary>
    public string Str()
    {
        int n = U8();
        if (n == 0) return "";
        var s = Encoding.Unicode.GetString(d, Pos, n * 2).TrimEnd('\0');
        Pos += n * 2;
        return s;
    }
    public ushort[] U16Array() { uint n = U32(); var a = new ushort[n]; for (int i = 0; i < n; i++) a[i] = U16(); return a; }

    /// <summary>Read one value: numeric types -> long, strings -> string, arrays -> List&lt;object&gt;.</summary>
    public object Value(ushort t)
    {
        // Codes 1 to 8 are 8- to 64-bit integers, with the odd codes read as signed. All are
        // widened to long, so code 8 turns values above long.MaxValue negative.
        switch (t)
        {
            case 1: return (long)(sbyte)U8();
            case 2: return (long)U8();
            case 3: return (long)(short)U16();
            case 4: return (long)U16();
            case 5: return (long)(int)U32();
            case 6: return (long)U32();
            case 7: return (long)U64();
            case 8: return (long)U64();
            case 9: case 10: Pos += 16; return 0L;  // 128-bit: rarely seen, skip the 16 bytes
            case 0xFFFF: return Str();
        }
        // The 0x4000 bit marks an array of the base type, so 0x4004 reads a 32-bit count and then
        // that many unsigned 16-bit values, each stored as a long.
        if ((t & 0x4000) != 0)
        {
            uint n = U32();
            var list = new List<object>();
            for (int i = 0; i < n; i++) list.Add(Value((ushort)(t & ~0x4000)));
            return list;
        }
        throw new PtpException($"unknown datatype 0x{t:X4} at {Pos}");
    }
}
