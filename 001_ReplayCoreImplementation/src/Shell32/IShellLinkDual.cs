using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// COM interop for a shell link of the Shell32 type library; IShellLinkDual2 declares the members it uses.
    /// </summary>
    [ComImport]
    [Guid("88A05C00-F000-11CE-8350-444553540000")]
    [TypeIdentifier]
    public interface IShellLinkDual
    {
    }
}
