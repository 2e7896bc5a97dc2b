using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    // Windows Script Host's shell object (C:\Windows\System32\wshom.ocx), called through
    // IDispatch by DispId, so that CreateShortcut is the only member it needs.
    [ComImport]
    [Guid("41904400-be18-11d3-a28b-00a0c9e6d0c0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface WshShell
    {
        [DispId(1002), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }
}
