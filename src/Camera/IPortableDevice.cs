/*
 * Declares COM interfaces for the Windows Portable Devices API so managed code can list devices,
 * open one and pass property sets to it. Because they are IUnknown-based, the runtime calls
 * methods by their slot order, so members must not be reordered, removed or inserted. Several
 * methods return raw native pointers or take native buffers; those callers do the reading,
 * wrapping and freeing themselves.
 */
using System.Runtime.InteropServices;

namespace BrimeDor.Camera;

[ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPortableDeviceManager
{
    /// <summary>
    /// Ids come back as native string pointers in nint form, which the caller converts and frees;
    /// count is both the array capacity passed in and the number filled.
    /// </summary>
    void GetDevices([In, Out, MarshalAs(UnmanagedType.LPArray)] nint[]? ids, ref uint count);
    void RefreshDeviceList();
    /// <summary>
    /// The name is written into the caller's buffer at name; len carries the buffer size in and the
    /// required or written length out.
    /// </summary>
    void GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id, nint name, ref uint len);
    void GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string id, nint desc, ref uint len);
    void GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string id, nint man, ref uint len);
}

[ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPortableDevice
{
    /// <summary>
    /// Open must come before SendCommand, Content or Capabilities; clientInfo describes the calling
    /// application.
    /// </summary>
    void Open([MarshalAs(UnmanagedType.LPWStr)] string id, IPortableDeviceValues clientInfo);
    void SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results);
    /// <summary>
    /// Content and Capabilities hand back raw interface pointers, which the caller must wrap and
    /// release.
    /// </summary>
    void Content(out nint content);
    void Capabilities(out nint caps);
    void Cancel();
    void Close();
}

[ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPortableDeviceValues
{
    void GetCount(out uint c);
    void GetAt(uint i, ref PropertyKey k, ref PropVariant v);
    void SetValue(ref PropertyKey k, ref PropVariant v);
    void GetValue(ref PropertyKey k, out PropVariant v);
    void SetStringValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPWStr)] string v);
    void GetStringValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPWStr)] out string v);
    void SetUnsignedIntegerValue(ref PropertyKey k, uint v);
    void GetUnsignedIntegerValue(ref PropertyKey k, out uint v);
    void SetSignedIntegerValue(ref PropertyKey k, int v);
    void GetSignedIntegerValue(ref PropertyKey k, out int v);
    void SetUnsignedLargeIntegerValue(ref PropertyKey k, ulong v);
    void GetUnsignedLargeIntegerValue(ref PropertyKey k, out ulong v);
    void SetSignedLargeIntegerValue(ref PropertyKey k, long v);
    void GetSignedLargeIntegerValue(ref PropertyKey k, out long v);
    void SetFloatValue(ref PropertyKey k, float v);
    void GetFloatValue(ref PropertyKey k, out float v);
    void SetErrorValue(ref PropertyKey k, int v);
    void GetErrorValue(ref PropertyKey k, out int v);
    void SetKeyValue(ref PropertyKey k, ref PropertyKey v);
    void GetKeyValue(ref PropertyKey k, out PropertyKey v);
    /// <summary>
    /// The bool is passed as a 32-bit int, where nonzero means true.
    /// </summary>
    void SetBoolValue(ref PropertyKey k, int v);
    void GetBoolValue(ref PropertyKey k, out int v);
    void SetIUnknownValue(ref PropertyKey k, [MarshalAs(UnmanagedType.IUnknown)] object v);
    void GetIUnknownValue(ref PropertyKey k, [MarshalAs(UnmanagedType.IUnknown)] out object v);
    void SetGuidValue(ref PropertyKey k, ref Guid v);
    void GetGuidValue(ref PropertyKey k, out Guid v);
    /// <summary>
    /// SizeParamIndex 2 tells the marshaller that len, the third parameter, holds the array length.
    /// </summary>
    void SetBufferValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] v, uint len);
    /// <summary>
    /// Returns a native buffer pointer and its length; the caller copies the bytes and frees the
    /// buffer.
    /// </summary>
    void GetBufferValue(ref PropertyKey k, out nint v, out uint len);
    void SetIPortableDeviceValuesValue(ref PropertyKey k, IPortableDeviceValues v);
    void GetIPortableDeviceValuesValue(ref PropertyKey k, out IPortableDeviceValues v);
    void SetIPortableDevicePropVariantCollectionValue(ref PropertyKey k, IPortableDevicePropVariantCollection v);
    void GetIPortableDevicePropVariantCollectionValue(ref PropertyKey k, out IPortableDevicePropVariantCollection v);
}

[ComImport, Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPortableDevicePropVariantCollection
{
    /// <summary>
    /// Unlike GetCount on IPortableDeviceValues, this one takes the count by ref.
    /// </summary>
    void GetCount(ref uint c);
    void GetAt(uint i, ref PropVariant v);
    void Add(ref PropVariant v);
    void GetType(out ushort vt);
    void ChangeType(ushort vt);
    void Clear();
    void RemoveAt(uint i);
}
