/*
 * Wraps Windows Portable Devices COM objects for use by the camera classes. ListDevices creates a
 * device manager and turns its device IDs into (id, name) pairs. Open creates a device object and
 * opens it with a set of client-information values. Params packs 32-bit operation parameters into
 * a PROPVARIANT collection. The command and MTP-extension PropertyKeys are exposed for building
 * command requests.
 */
using System.Runtime.InteropServices;

namespace BrimeDor.Camera;

public struct PropertyKey
{
    public Guid fmtid;
    public uint pid;
    public PropertyKey(Guid g, uint p) { fmtid = g; pid = p; }
}

/// <summary>
/// Explicit layout, 24 bytes: the type tag is at offset 0, ulVal and p share the payload slot at
/// offset 8, and p2 holds a second pointer-sized word at offset 16.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct PropVariant
{
    [FieldOffset(0)] public ushort vt;
    [FieldOffset(8)] public uint ulVal;
    [FieldOffset(8)] public nint p;
    [FieldOffset(16)] public nint p2;
    /// <summary>
    /// 19 is the VT_UI4 tag, so only the low 32 bits at offset 8 carry the value.
    /// </summary>
    public static PropVariant UI4(uint v) => new() { vt = 19, ulVal = v };
}

/// <summary>Raw Windows Portable Devices COM wrappers.</summary>
public static class Wpd
{
    public const uint CMD_GET_VENDOR_OPCODES = 11;
    public const uint CMD_NO_DATA = 12;
    public const uint CMD_DATA_READ = 13;
    public const uint CMD_DATA_WRITE = 14;
    public const uint CMD_READ_DATA = 15;
    public const uint CMD_WRITE_DATA = 16;
    public const uint CMD_END_TRANSFER = 17;

    static readonly Guid CLSID_Manager = new("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
    static readonly Guid CLSID_DeviceFTM = new("f7c0039a-4762-488a-b4b3-760ef9a1ba9b");
    static readonly Guid CLSID_Values = new("0c15d503-d017-47ce-9016-7b3f978721cc");
    static readonly Guid CLSID_PvCollection = new("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9");
    static readonly Guid Common = new("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
    public static PropertyKey CommandCategory = new(Common, 1001);
    public static PropertyKey CommandId = new(Common, 1002);
    public static PropertyKey HResult = new(Common, 1003);
    static readonly Guid Client = new("204D9F0C-2292-4080-9F42-40664E70F859");
    public static readonly Guid MtpExt = new("4D545058-1A2E-4106-A357-771E0819FC56");
    public static PropertyKey OpCode = new(MtpExt, 1001);
    public static PropertyKey OpParams = new(MtpExt, 1002);
    public static PropertyKey RespCode = new(MtpExt, 1003);
    public static PropertyKey RespParams = new(MtpExt, 1004);
    public static PropertyKey VendorOpcodes = new(MtpExt, 1005);
    public static PropertyKey Context = new(MtpExt, 1006);
    public static PropertyKey TotalSize = new(MtpExt, 1007);
    public static PropertyKey BytesToRead = new(MtpExt, 1008);
    public static PropertyKey BytesRead = new(MtpExt, 1009);
    public static PropertyKey BytesToWrite = new(MtpExt, 1010);
    public static PropertyKey BytesWritten = new(MtpExt, 1011);
    public static PropertyKey Data = new(MtpExt, 1012);
    public static PropertyKey OptimalBuf = new(MtpExt, 1013);

    /// <summary>
    /// Passing true to GetTypeFromCLSID makes it throw when the CLSID is not registered, instead of
    /// returning null.
    /// </summary>
    static T Create<T>(Guid clsid) => (T)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true))!;

    public static IPortableDeviceValues NewValues() => Create<IPortableDeviceValues>(CLSID_Values);

    static string MgrString(IPortableDeviceManager mgr, string id, bool description)
    {
        // The first call passes a null buffer, so the manager only reports the needed length in
        // characters through len.
        uint len = 0;
        if (description) mgr.GetDeviceDescription(id, nint.Zero, ref len);
        else mgr.GetDeviceFriendlyName(id, nint.Zero, ref len);
        if (len == 0) return "";
        // UTF-16 needs two bytes per character, plus two more for a terminator; for example, len
        // 10 gives a 22-byte buffer.
        var p = Marshal.AllocCoTaskMem((int)len * 2 + 2);
        try
        {
            if (description) mgr.GetDeviceDescription(id, p, ref len);
            else mgr.GetDeviceFriendlyName(id, p, ref len);
            return Marshal.PtrToStringUni(p) ?? "";
        }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>Device IDs (e.g. \\?\usb#vid_054c...#{guid}) and friendly names.</summary>
    public static List<(string id, string name)> ListDevices(bool refresh = false)
    {
        var mgr = Create<IPortableDeviceManager>(CLSID_Manager);
        // A failed refresh is ignored, so listing still proceeds with the manager's current list.
        if (refresh) try { mgr.RefreshDeviceList(); } catch { }
        uint n = 0;
        // Called with null to learn the device count before allocating the ID array.
        mgr.GetDevices(null, ref n);
        var res = new List<(string, string)>();
        if (n == 0) return res;
        var ids = new nint[n];
        mgr.GetDevices(ids, ref n);
        for (int i = 0; i < n; i++)
        {
            // Each ID string is allocated by the manager; it is copied here and only then freed.
            var id = Marshal.PtrToStringUni(ids[i])!;
            Marshal.FreeCoTaskMem(ids[i]);
            string name = "";
            // The name comes from the friendly name, then the description, then a fixed label.
            // Lookup errors are swallowed, so one bad device never aborts the listing.
            try { name = MgrString(mgr, id, false); } catch { }
            if (string.IsNullOrWhiteSpace(name)) try { name = MgrString(mgr, id, true); } catch { }
            if (string.IsNullOrWhiteSpace(name)) name = "Sony camera";
            res.Add((id, name));
        }
        return res;
    }

    /// <summary>Create an IPortableDevice and Open it.</summary>
    public static IPortableDevice Open(string id)
    {
        var dev = Create<IPortableDevice>(CLSID_DeviceFTM);
        var cv = NewValues();
        PropertyKey k;
        // Client information handed to Open, keyed by pids under the Client GUID.
        k = new(Client, 2); cv.SetStringValue(ref k, "MelveVo");
        k = new(Client, 3); cv.SetUnsignedIntegerValue(ref k, 1); // version
        k = new(Client, 4); cv.SetUnsignedIntegerValue(ref k, 0);
        k = new(Client, 5); cv.SetUnsignedIntegerValue(ref k, 0);
        k = new(Client, 9); cv.SetUnsignedIntegerValue(ref k, 0xC0000000); // read/write
        // The caller owns the opened device and is responsible for closing it.
        dev.Open(id, cv);
        return dev;
    }

    public static IPortableDevicePropVariantCollection Params(params uint[] p)
    {
        var c = Create<IPortableDevicePropVariantCollection>(CLSID_PvCollection);
        // Each value becomes a UI4 variant, added in argument order, so the parameter positions
        // follow the call's argument order.
        foreach (var v in p) { var pv = PropVariant.UI4(v); c.Add(ref pv); }
        return c;
    }
}
