using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// COM interface for a shortcut object. The dispatch IDs and GUID must match the registered
    /// type library exactly, or the calls bind to the wrong members. The _VtblGap methods hold the
    /// vtable slots of the members left out (FullName; Hotkey, IconLocation, RelativePath;
    /// WindowStyle; Load), so early-bound calls reach the right slots.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [DefaultMember("FullName")]
    public interface IWshShortcut
    {
        void _VtblGap1_1();

        string Arguments { [DispId(1000)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(1000)] set; }

        string Description { [DispId(0x3e9)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0x3e9)] set; }

        void _VtblGap2_5();

        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0x3ed)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0x3ed)] set; }

        void _VtblGap3_2();

        string WorkingDirectory { [DispId(0x3ef)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0x3ef)] set; }

        void _VtblGap4_1();

        /// <summary>
        /// Writes the shortcut with the properties set above.
        /// </summary>
        [DispId(2001)]
        void Save();
    }

}
