using System.Collections.Concurrent;

namespace BrimeDor.Camera;

/// <summary>High-level Sony camera protocol (property map, LiveView, captured download) over PTP over WPD.</summary>
public class SonyCamera : IDisposable
{
    // Standard PTP operations
    public const ushort OP_GetDeviceInfo = 0x1001;
    public const ushort OP_GetObject = 0x1009;
    // Sony SDIO operations
    public const ushort SDIO_Connect = 0x9201;
    public const ushort SDIO_GetExtDeviceInfo = 0x9202;
    public const ushort SDIO_SetExtDevicePropValue = 0x9205;
    public const ushort SDIO_ControlDevice = 0x9207;
    public const ushort SDIO_GetAllExtDevicePropInfo = 0x9209;

    /// <summary>PTP response codes used by Sony firmware.</summary>
    public const uint RespOk = 0x2001;
    public const uint RespBusy = 0x2019;

    /// <summary>Object handle that addresses the LiveView stream.</summary>
    public const uint LiveViewHandle = 0xFFFFC002;

    /// <summary>Object handle of the most recently captured image (standard PTP constant).</summary>
    public const uint CapturedImageHandle = 0xFFFFC001;

    private readonly IPortableDevice dev;
    private readonly Ptp ptp;
    public string Model { get; private set; } = "";
    public string Firmware { get; private set; } = "";
    public ushort[] PropCodes { get; private set; } = Array.Empty<ushort>();
    public ushort[] ControlCodes { get; private set; } = Array.Empty<ushort>();

    private SonyCamera(IPortableDevice d) { dev = d; ptp = new Ptp(d); }

    /// <summary>Enumerate WPD devices that look like Sony cameras, (id, name) pairs.</summary>
    public static List<(string id, string name)> ListSony(bool refresh = false) =>
        Wpd.ListDevices(refresh)
           .Where(d => d.id.Contains("vid_054c", StringComparison.OrdinalIgnoreCase))
           .ToList();
    /// <summary>Open and initialize (MTP+SDIO handshake) the specified camera. Throws on failure.</summary>
    public static SonyCamera Connect(string id)
    {
        var c = new SonyCamera(Wpd.Open(id));
        // Disposes the half-opened device before rethrowing so a failed handshake does not leave
        // it open.
        try { c.Handshake(); }
        catch { c.Dispose(); throw; }
        return c;
    }

    private static void Ok(uint rc, string what)
    {
        if (rc != RespOk) throw new PtpException($"{what} failed (0x{rc:X4})");
    }

    /// <summary>Sony session-open sequence.</summary>
    private void Handshake()
    {
        var (rc, d) = ptp.Read(OP_GetDeviceInfo);
        Ok(rc, "GetDeviceInfo");
        var r = new PtpReader(d);
        // The fields ahead of the model are read only to advance the reader to Model and Firmware.
        r.U16(); r.U32(); r.U16(); r.Str();                 // standard version / vendorExt / V1 / extension
        r.U16();                                            // functional mode
        r.U16Array(); r.U16Array(); r.U16Array(); r.U16Array(); r.U16Array(); // op/event/prop/capture/format
        r.Str();                                            // manufacturer
        Model = r.Str(); Firmware = r.Str();

        // The SDIO connect phases run in order 1, 2, then the extended info read, then 3; any
        // non-OK response aborts the handshake.
        Ok(ptp.Read(SDIO_Connect, 1, 0, 0).rc, "SDIO_Connect 1");
        Ok(ptp.Read(SDIO_Connect, 2, 0, 0).rc, "SDIO_Connect 2");
        var (r2, d2) = ptp.Read(SDIO_GetExtDeviceInfo, 0xC8);
        Ok(r2, "SDIO_GetExtDeviceInfo");
        try
        {
            var rr = new PtpReader(d2);
            rr.U16();
            PropCodes = rr.U16Array();
            // The control code list is read only when at least its 4-byte count remains.
            if (rr.Left >= 4) ControlCodes = rr.U16Array();
        }
        catch { /* keep the empty lists */ }
        Ok(ptp.Read(SDIO_Connect, 3, 0, 0).rc, "SDIO_Connect 3");
    }

    /// <summary>Fetch the current values and the value candidate lists of every property the camera supports.</summary>
    public List<PropInfo> GetAllProps()
    {
        var (rc, d) = ptp.Read(SDIO_GetAllExtDevicePropInfo);
        Ok(rc, "GetAllExtDevicePropInfo");
        return ParseProps(d);
    }

    /// <summary>Get one LiveView frame (JPEG byte sequence), or null if unavailable.</summary>
    public byte[]? GetLiveView()
    {
        var (rc, d) = ptp.Read(OP_GetObject, LiveViewHandle);
        if (rc != RespOk || d.Length < 16) return null;
        // The first U32 gives the image offset. Scan for SOI from there; if not found,
        // fall back to scanning from the beginning
        int s = -1;
        // The start offset is clamped to Length-2 so a header offset beyond the buffer cannot
        // index past the end; the loop then simply finds nothing.
        for (int i = (int)Math.Min(BitConverter.ToUInt32(d, 0), (uint)(d.Length - 2)); i < d.Length - 1; i++)
            if (d[i] == 0xFF && d[i + 1] == 0xD8) { s = i; break; }
        // Second pass scans from offset 0 when no SOI marker follows the declared offset.
        if (s < 0) for (int i = 0; i < d.Length - 1; i++)
            if (d[i] == 0xFF && d[i + 1] == 0xD8) { s = i; break; }
        if (s < 0) return null;
        int e2 = d.Length;
        // Scans backwards for the last EOI marker so trailing padding is cut off; if none is found
        // the frame runs to the end of the buffer.
        for (int i = d.Length - 2; i > s; i--)
            if (d[i] == 0xFF && d[i + 1] == 0xD9) { e2 = i + 2; break; }
        return d[s..e2];
    }

    /// <summary>Encode an int into the byte array corresponding to the specified Sony datatype.</summary>
    private static byte[] Encode(ushort type, long v) => type switch
    {
        0x01 or 0x02 => new byte[] { (byte)v },                       // INT8 / UINT8
        0x03 or 0x04 => BitConverter.GetBytes((ushort)v),             // INT16 / UINT16
        0x05 or 0x06 => BitConverter.GetBytes((uint)v),               // INT32 / UINT32
        0x07 or 0x08 => BitConverter.GetBytes((ulong)v),              // INT64 / UINT64
        _ => throw new PtpException($"cannot write datatype 0x{type:X4}")
    };

    /// <summary>SetValue with retry (camera may be busy during AF etc.). Returns last response code</summary>
    private uint WriteRetry(ushort op, byte[] data, ushort code)
    {
        uint rc = RespBusy;
        // Up to 15 attempts with growing waits of 80, 100 ... 360 ms, about 3.3 s of sleeping in
        // total, while the camera answers Busy.
        for (int i = 0; i < 15; i++)
        {
            rc = ptp.Write(op, data, code);
            if (rc != RespBusy) return rc;
            Thread.Sleep(80 + i * 20);
        }
        return rc;
    }

    /// <summary>Download the most recently captured image as (file name, data), or null if unavailable.</summary>
    public (string name, byte[] data)? DownloadCaptured()
    {
        var (rc, info) = ptp.Read(0x1008, CapturedImageHandle);   // GetObjectInfo
        // The file name string starts at byte 52 of the ObjectInfo dataset, so at least 53 bytes
        // are needed before reading it.
        if (rc != RespOk || info.Length < 53) return null;
        string name = new PtpReader(info, 52).Str();
        var (rc2, d) = ptp.Read(OP_GetObject, CapturedImageHandle);
        if (rc2 != RespOk || d.Length == 0) return null;
        // Falls back to a time-based name when the camera reports no file name.
        return (string.IsNullOrWhiteSpace(name) ? $"DSC{DateTime.Now:HHmmss}.JPG" : name, d);
    }

    /// <summary>Write a property. Returns the raw PTP response code (0x2001=success).</summary>
    public uint SetProp(ushort code, ushort type, long value) => WriteRetry(SDIO_SetExtDevicePropValue, Encode(type, value), code);

    /// <summary>Execute a control action (shutter, AF, etc.).</summary>
    public uint Control(ushort code, ushort type, long value) => WriteRetry(SDIO_ControlDevice, Encode(type, value), code);

    /// <summary>
    /// Accepts the standard property range 0x5000-0x5FFF and the vendor range 0xD000-0xDFFF.
    /// </summary>
    private static bool ValidCode(ushort c) => c >= 0x5000 && c <= 0x5FFF || c >= 0xD000 && c <= 0xDFFF;
    /// <summary>
    /// Non-integer values such as strings become 0 here; their text is kept separately through cs.
    /// </summary>
    private static long AsLong(object? o) => o is long l ? l : 0;

    private static List<PropInfo> ParseProps(byte[] data)
    {
        var r = new PtpReader(data);
        ulong n = r.U64();
        var res = new List<PropInfo>();
        // Stops early when fewer than 7 bytes remain, so a count larger than the data does not
        // read past the end.
        for (ulong i = 0; i < n && r.Left > 6; i++)
        {
            ushort code = r.U16(), dt = r.U16();
            byte set = r.U8(), ctl = r.U8();
            r.Value(dt);                      // FactoryValue (not used)
            object? cur = r.Value(dt);
            byte view = r.U8();
            var vals = new List<long>();
            if (view == 1)                    // RANGE: Minimum / Maximum / Step
            {
                long mn = AsLong(r.Value(dt)), mx = AsLong(r.Value(dt)), st = AsLong(r.Value(dt));
                // Ranges wider than 400 steps are not expanded into a list; for example min 0, max
                // 1000, step 1 leaves vals empty. A zero or negative step also yields no list.
                if (st > 0 && (mx - mn) / st <= 400)
                    for (long v = mn; v <= mx; v += st) vals.Add(v);
            }
            else if (view == 2)               // ENUM: count + values
            {
                ushort vc = r.U16();
                for (int k = 0; k < vc; k++) { vals.Add(AsLong(r.Value(dt))); }
                // A second value list may follow before the next property code
                if (r.Left >= 2 && i + 1 < n)
                {
                    // Peek at the next U16 and rewind; a value inside the property-code ranges
                    // means the next property starts here rather than a second list.
                    int mark = r.Pos;
                    ushort next = r.U16();
                    r.Pos = mark;
                    if (!ValidCode(next))
                    {
                        ushort vc2 = r.U16();
                        var more = new List<long>();
                        for (int k = 0; k < vc2; k++) { more.Add(AsLong(r.Value(dt))); }
                        // The second list is used only when the first one was empty.
                        if (vals.Count == 0) vals = more;
                    }
                }
            }
            // other forms: only the current value
            long Cur = AsLong(cur);
            string cs = cur as string;
            res.Add(new PropInfo(code, dt, set != 0, ctl != 0, Cur,
                cs ?? PropNames.Show(code, Cur), vals));
        }
        return res;
    }


    public void Dispose() { try { dev.Close(); } catch { } }
}
