/*
 * Declares the Windows Script Host shortcut object as a dispatch interface, so
 * Tesla.createShortcut can set a .lnk file's properties and write the file. Each property maps to
 * a fixed dispatch id, and string values are marshalled as BSTRs. Setting a property changes only
 * the object in memory; Save then writes the file to the path that was given to CreateShortcut.
 * TypeIdentifier lets this local declaration count as equivalent to the type from the COM library.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    // Depends on assemly File Reference (C:\Windows\System32\wshom.ocx)
    [ComImport]
    [DefaultMember("FullName")]
    [Guid("f935dc23-1cf0-11d0-adb9-00c04fd58a0b")]
    // Only some of the shortcut's members are declared, so they are called through IDispatch by DispId.
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IWshShortcut
    {
        /// <summary>
        /// Default member and read-only: the full file path of the shortcut.
        /// </summary>
        [DispId(0)]
        string FullName { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(1000)]
        string Arguments { [DispId(1000), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1000), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1001)]
        string Description { [DispId(1001), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1001), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1003)]
        string IconLocation { [DispId(1003), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1003), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1005)]
        string TargetPath { [DispId(1005), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1005), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Window state for the launched target; Tesla sets it to 1.
        /// </summary>
        [DispId(1006)]
        int WindowStyle { [DispId(1006), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1006), MethodImpl(MethodImplOptions.InternalCall)][param: In] set; }
        [DispId(1007)]
        string WorkingDirectory { [DispId(1007), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1007), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Writes every property set so far to the .lnk file; until it is called nothing is stored
        /// on disk.
        /// </summary>
        [DispId(2001), MethodImpl(MethodImplOptions.InternalCall)]
        void Save();
    }
}
