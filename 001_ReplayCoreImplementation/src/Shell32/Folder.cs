/*
 * Declares the Shell32 Folder COM interface as an embedded interop type: Title reads the folder's
 * name as a BSTR, and ParseName returns a FolderItem for a given name.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport]
    [Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    [DefaultMember("Title")]
    [TypeIdentifier]
    public interface Folder
    {
        [DispId(0)]
        string Title
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Members are called by vtable position, so this gap member must stay ahead of ParseName
        /// to keep ParseName in its slot.
        /// </summary>
        void _VtblGap1_4();

        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In,
            MarshalAs(UnmanagedType.BStr)] string bName);
    }
}
