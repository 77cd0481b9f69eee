/*
 * Describes a shell item returned by Folder.ParseName: Name reads or sets its name as a BSTR, and
 * GetLink returns an IDispatch object that, for a shortcut, is the link object described by
 * IShellLinkDual2.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport]
    [DefaultMember("Name")]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [TypeIdentifier]
    public interface FolderItem
    {
        void _VtblGap1_2();

        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In]
            set;
        }

        /// <summary>
        /// Like the other gap member, its position fixes the vtable slots of the members after it,
        /// so the declaration order must be kept.
        /// </summary>
        void _VtblGap2_1();

        [DispId(1610743813)]
        object GetLink
        {
            [DispId(1610743813)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }
}
