/*
 * Declares the native entry point and COM interfaces through which managed code creates the
 * shell's open dialog, configures it, shows it and reads back the chosen items as shell items. COM
 * calls go through vtable slots by position, not by name, so inserting, dropping or reordering a
 * member silently shifts every later call onto the wrong native method. Members without
 * PreserveSig turn a failing HRESULT into an exception, while those with it return the HRESULT as
 * an int.
 */
using System;
using System.Runtime.InteropServices;

namespace Utils
{
    // COM interop of the Windows shell's Common Item Dialog; every vtable slot in the Windows SDK's order
    internal static class NativeMethods
    {
        public const int S_OK = 0;
        /// <summary>
        /// Distinct bits for SetOptions that can be ORed, e.g. 0x20 | 0x200 = 0x220 to pick several
        /// folders.
        /// </summary>
        public const uint FOS_PICKFOLDERS = 0x00000020;
        public const uint FOS_ALLOWMULTISELECT = 0x00000200;
        /// <summary>
        /// Passed to GetDisplayName to ask for the item's file-system path.
        /// </summary>
        public const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// Turns a path into an IShellItem; failure comes back as an HRESULT rather than an
        /// exception, and riid must hold the IShellItem GUID.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, ref Guid riid, out IShellItem ppv);

        /// <summary>
        /// Sequential layout with two LPWStr fields matches the native pair of a display name and a
        /// pattern such as "*.txt".
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct COMDLG_FILTERSPEC
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pszName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszSpec;
        }

        /// <summary>
        /// Creating this class with new instantiates the shell's open dialog, which can then be
        /// cast to IFileOpenDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        public class FileOpenDialogRCW
        {
        }

        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IFileOpenDialog
        {
            // IModalWindow
            [PreserveSig] int Show(IntPtr parent);
            // IFileDialog
            void SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
            void SetFileTypeIndex(uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise(IntPtr pfde, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOptions(uint fos);
            void GetOptions(out uint pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            [PreserveSig] int GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            /// <summary>
            /// The returned native string belongs to the caller and must be freed with
            /// CoTaskMemFree.
            /// </summary>
            void GetFileName(out IntPtr pszName);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, int fdap);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr pFilter);
            // IFileOpenDialog
            void GetResults(out IShellItemArray ppenum);
        }

        /// <summary>
        /// Only the leading slots are declared, which holds only as long as no later slot is
        /// called.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            [PreserveSig] int GetDisplayName(uint sigdnName, out IntPtr ppszName);
        }

        [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellItemArray
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppvOut);
            void GetPropertyStore(int flags, ref Guid riid, out IntPtr ppv);
            void GetPropertyDescriptionList(IntPtr keyType, ref Guid riid, out IntPtr ppv);
            void GetAttributes(int attribFlags, uint sfgaoMask, out uint psfgaoAttribs);
            /// <summary>
            /// Valid indexes for GetItemAt run from 0 to the count minus 1.
            /// </summary>
            void GetCount(out uint pdwNumItems);
            void GetItemAt(uint dwIndex, out IShellItem ppsi);
        }
    }
}
