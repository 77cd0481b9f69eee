/*
 * Extends IShellLinkDual with the shortcut members in use: Path gets or sets the link target as a
 * BSTR, and Save writes the link, with an optional vWhere passed as a VARIANT.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport]
    [Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E")]
    [TypeIdentifier]
    public interface IShellLinkDual2 : IShellLinkDual
    {
        [DispId(1610743808)]
        string Path
        {
            [DispId(1610743808)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743808)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        void _VtblGap1_13();

        /// <summary>
        /// Save is reached by its vtable slot after the gap member, so no member may be inserted
        /// between Path and Save.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743823)]
        void Save([Optional,
            MarshalAs(UnmanagedType.Struct),
            In] object vWhere);
    }
}
