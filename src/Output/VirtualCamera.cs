/*
 * Makes a content-addressed copy of the bundled native camera DLL, registers it for the current
 * user as a COM filter under a video input category, and wraps the DLL's exported functions. The
 * static constructor installs a resolver, so every P/Invoke on the DLL name loads from the
 * resolved path. That path is computed once and shared by registration and the wrappers. Callers
 * get a handle from Create, pass it to Send and IsConnected, and release it with Delete.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrimeDor.Output;

public static class VirtualCamera
{
    public const string Clsid = "{CFF3314D-ECE8-4084-BD7E-AF1FA3FDD996}";
    private const string VideoInputCategory = "{860BB310-5D01-11d0-BD3B-00A0C911CE86}";
    private const string Dll = "MelveVo_Camera.dll";

    private static string Bundled => Path.Combine(AppContext.BaseDirectory, "native", Dll);

    // 번들 DLL의 해시별 폴더(LocalAppData\MelveVo\camera\<hash>)에 복사한 경로를 쓴다.
    private static readonly Lazy<string> livePath = new(() => FindExisting() ?? Bundled);
    private static string DllPath => livePath.Value;

    private static string CameraRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelveVo", "camera");

    private static string? FindExisting()
    {
        if (!File.Exists(Bundled)) return null;
        try
        {
            string hash;
            // The folder name is the first 12 hex characters of the file's SHA-256, lowercased; a
            // changed DLL gets a new folder, and an unchanged one reuses its earlier copy.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(Bundled))
                hash = Convert.ToHexString(sha.ComputeHash(fs))[..12].ToLowerInvariant();
            string dir = Path.Combine(CameraRoot, hash);
            string dest = Path.Combine(dir, Dll);
            // Copies only when the copy is missing, since an existing copy may already be loaded
            // and locked.
            if (!File.Exists(dest))
            {
                Directory.CreateDirectory(dir);
                File.Copy(Bundled, dest, true);
            }
            // 이전 버전 디렉터리 정리(잠겨 있으면 건너뜀).
            CleanOld(Path.GetDirectoryName(dir)!, hash);
            return dest;
        }
        catch
        {
            // Any failure in hashing, copying or cleanup falls back to loading the bundled file in
            // place.
            return Bundled;
        }
    }

    private static void CleanOld(string root, string keep)
    {
        // Removes every sibling folder except the current hash; each delete failure is swallowed
        // so a locked folder doesn't stop the rest.
        foreach (string d in Directory.GetDirectories(root))
            if (!string.Equals(Path.GetFileName(d), keep, StringComparison.OrdinalIgnoreCase))
                try { Directory.Delete(d, true); } catch { }
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr scCreateCamera(int w, int h, float fps);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void scDeleteCamera(IntPtr cam);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void scSendFrame(IntPtr cam, IntPtr bgr);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool scIsConnected(IntPtr cam);

    // P/Invoke가 복사된 DLL 경로에서 로드하도록 리졸버.
    static VirtualCamera()
    {
        // Only the DLL's own name is redirected, and only when the copy exists; returning
        // IntPtr.Zero hands resolution back to the runtime's default probing.
        NativeLibrary.SetDllImportResolver(typeof(VirtualCamera).Assembly,
            (name, _, _) => name == Dll && File.Exists(DllPath)
                ? NativeLibrary.Load(DllPath)
                : IntPtr.Zero);
    }

    // DirectShow 필터 등록 데이터(FilterData).
    private static readonly byte[] FilterData = Convert.FromHexString(
        "02000000000020000100000000000000307069330800000000000000010000000000000000000000307479330000000038000000480000007669647300001000800000aa00389b714e56313200001000800000aa00389b71");

    public static void Register()
    {
        using var k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\CLSID\{Clsid}");
        k!.SetValue("", "MelveVo");
        using var k2 = Registry.CurrentUser.CreateSubKey($@"Software\Classes\CLSID\{Clsid}\InprocServer32");
        // Points COM at the same resolved copy the resolver loads, so both use one file.
        k2!.SetValue("", DllPath);
        k2.SetValue("ThreadingModel", "Both");

        using var dev = Registry.CurrentUser.CreateSubKey(
            $@"Software\Classes\CLSID\{VideoInputCategory}\Instance\{Clsid}");
        dev!.SetValue("FriendlyName", "MelveVo");
        dev.SetValue("CLSID", Clsid);
        dev.SetValue("FilterData", FilterData, RegistryValueKind.Binary);
    }

    public static void Unregister()
    {
        // Passing false makes missing keys a no-op; the instance entry is removed before the class
        // key.
        Registry.CurrentUser.DeleteSubKeyTree(
            $@"Software\Classes\CLSID\{VideoInputCategory}\Instance\{Clsid}", false);
        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\CLSID\{Clsid}", false);
    }

    public static bool Available => File.Exists(DllPath);

    /// <summary>
    /// A missing DLL yields IntPtr.Zero, which Delete and IsConnected treat as no camera.
    /// </summary>
    public static IntPtr Create(int w, int h, float fps) => Available ? scCreateCamera(w, h, fps) : IntPtr.Zero;

    public static void Delete(IntPtr cam) { if (cam != IntPtr.Zero) scDeleteCamera(cam); }

    public static void Send(IntPtr cam, IntPtr bgr) =>
        scSendFrame(cam, bgr);

    /// <summary>
    /// Short-circuiting keeps a zero handle from reaching native code.
    /// </summary>
    public static bool IsConnected(IntPtr cam) =>
        cam != IntPtr.Zero && scIsConnected(cam);
}
