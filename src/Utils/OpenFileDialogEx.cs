/*
 * Shows the shell's COM file-open dialog to pick one or more files or folders and returns their
 * file-system paths. ShowDialog uses it only when the OS major version is at least 6, and
 * otherwise returns Cancel. ShowVistaDialog creates the dialog, configures it through the Init
 * methods and CorrectSelectedFolder, shows it over an owner window, then reads the chosen paths
 * into SelectedItems. The result is OK only when at least one path was read; exceptions are logged
 * at debug level and end in Cancel. The settable properties must be assigned before ShowDialog,
 * since they are read only while configuring.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Utils
{
    public class OpenFileDialogEx : IDisposable
    {
        public bool PickFolders { get; set; }
        public bool Multiselect { get; set; }
        public string Title { get; set; }
        public string OkButtonTitle { get; set; }
        /// <summary>
        /// InitialFolder goes to SetFolder and DefaultFolder to SetDefaultFolder; a path that
        /// cannot be turned into a shell item is skipped.
        /// </summary>
        public string InitialFolder { get; set; }
        public string DefaultFolder { get; set; }
        /// <summary>
        /// Each tuple is a display name and a pattern spec; the filter is ignored when PickFolders
        /// is set.
        /// </summary>
        public Tuple<string, string>[] Filter { get; set; }

        public IEnumerable<string> SelectedItems { get; private set; }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public DialogResult ShowDialog()
        {
            return ShowDialog(null);
        }

        public DialogResult ShowDialog(IWin32Window owner)
        { 
	        // Below major version 6 no dialog is created and SelectedItems is left as it was.
	        if (Environment.OSVersion.Version.Major >= 6)
                return ShowVistaDialog(owner);
            return DialogResult.Cancel;
        }

        // show new Vista style dialog with COM API
        // inspired by http://www.codeproject.com/KB/dialog/NewVistaFolderDialog.aspx

        private void InitOptions(NativeMethods.IFileOpenDialog dialog)
        {
            uint options;
            // The current options are read first so the shell's defaults are kept and flags are
            // only added or removed.
            dialog.GetOptions(out options);

            options |= 0x00000040 |     // force file system items
                       0x00000100 |     // don't validate
                       0x00010000 |     // don't test for file creation
                       0x02000000;      // don't add to recent documents

            // Both flags are cleared explicitly when not wanted, so a default already present in
            // the options cannot carry over.
            if (PickFolders)
                options |= NativeMethods.FOS_PICKFOLDERS;   // pick folders instead of files
            else
                options &= ~NativeMethods.FOS_PICKFOLDERS;

            if (Multiselect)
                options |= NativeMethods.FOS_ALLOWMULTISELECT;   // allow multiselect 
            else
                options &= ~NativeMethods.FOS_ALLOWMULTISELECT;

            dialog.SetOptions(options);
        }

        private void InitTitles(NativeMethods.IFileOpenDialog dialog)
        {
            // A null value leaves the shell's own title or button label in place.
            if (Title != null) dialog.SetTitle(Title);              // set title
            if (OkButtonTitle != null) dialog.SetOkButtonLabel(OkButtonTitle);
        }

        private void InitFolder(NativeMethods.IFileOpenDialog dialog)
        {
            try
            {
                // The same GUID is passed here and in CorrectSelectedFolder as the interface id
                // requested from SHCreateItemFromParsingName.
                var guid = new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");

                if (InitialFolder != null)
                {
                    NativeMethods.IShellItem shellItem;
                    // A failing HRESULT leaves the dialog's folder unchanged, and any exception is
                    // logged and swallowed so the dialog still opens.
                    var result = NativeMethods.SHCreateItemFromParsingName(InitialFolder, IntPtr.Zero, ref guid, out shellItem);
                    if (result == NativeMethods.S_OK) dialog.SetFolder(shellItem);           // init initial folder
                }

                if (DefaultFolder != null)
                {
                    NativeMethods.IShellItem shellItem;
                    var result = NativeMethods.SHCreateItemFromParsingName(DefaultFolder, IntPtr.Zero, ref guid, out shellItem);
                    if (result == NativeMethods.S_OK) dialog.SetDefaultFolder(shellItem);    // init default folder (if initial folder is empty)
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(string.Format("Init folder exception: {0}", ex));
            }
        }

        private void InitFilter(NativeMethods.IFileOpenDialog dialog)
        {
            if (!PickFolders && Filter != null)
            {
                // Tuples are copied in order into the native spec array, so the first tuple is the
                // first entry in the type list.
                var filter = new NativeMethods.COMDLG_FILTERSPEC[Filter.Length];

                for (var i = 0; i < Filter.Length; i++)
                    filter[i] = new NativeMethods.COMDLG_FILTERSPEC { pszName = Filter[i].Item1, pszSpec = Filter[i].Item2 };

                dialog.SetFileTypes((uint) filter.Length, filter);
            }
        }

        private void CorrectSelectedFolder(NativeMethods.IFileOpenDialog dialog)
        {
            try
            {
                if (PickFolders)
                {
                    string selectedFolder = null;

                    // try to get current selected folder by get folder operation
                    NativeMethods.IShellItem item;
                    IntPtr ptrFilePath;
                    // The conditions are checked left to right; a failed call, null item or null
                    // pointer leaves selectedFolder null and the dialog folder unchanged.
                    if (dialog.GetFolder(out item) == NativeMethods.S_OK &&
                        item != null &&
                        item.GetDisplayName(NativeMethods.SIGDN_FILESYSPATH, out ptrFilePath) == NativeMethods.S_OK && ptrFilePath != IntPtr.Zero)
                    {
                        try
                        {
                            // The string from GetDisplayName is COM-allocated, so it is freed in
                            // finally even if the conversion throws.
                            selectedFolder = Marshal.PtrToStringAuto(ptrFilePath);
                        }
                        finally
                        {
                            // free memory by ptrFilePath
                            Marshal.FreeCoTaskMem(ptrFilePath);
                        }
                    }

                    // open the parent folder so that the current folder is shown as selected
                    if (selectedFolder != null)
                    {
                        // Example: a current folder of C:\Data\Reports makes the dialog open at
                        // C:\Data; a root such as C:\ has no parent and is left as it is.
                        var parentFolder = Directory.GetParent(selectedFolder);
                        if (parentFolder != null)
                        {
                            var guid = new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");
                            NativeMethods.IShellItem shellItem;
                            var result = NativeMethods.SHCreateItemFromParsingName(parentFolder.FullName, IntPtr.Zero, ref guid, out shellItem);
                            if (result == NativeMethods.S_OK) dialog.SetFolder(shellItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(string.Format("Correct selected folder exception: {0}", ex));
            }
        }

        private List<string> GetSelectedItems(NativeMethods.IFileOpenDialog dialog)
        {
            var items = new List<string>();

            NativeMethods.IShellItemArray resultArray;
            // The HRESULT of GetResults is not checked; a null array yields an empty list.
            dialog.GetResults(out resultArray);
            if (resultArray != null)
            {
                uint resultCount;
                resultArray.GetCount(out resultCount);

                for (uint i = 0; i < resultCount; i++)
                {
                    NativeMethods.IShellItem item;
                    resultArray.GetItemAt(i, out item);

                    IntPtr ptrFilePath;
                    // Items without a file-system path are skipped, so the list can be shorter
                    // than resultCount.
                    if (item != null && item.GetDisplayName(NativeMethods.SIGDN_FILESYSPATH, out ptrFilePath) == NativeMethods.S_OK && ptrFilePath != IntPtr.Zero)
                    {
                        try
                        {
                            items.Add(Marshal.PtrToStringAuto(ptrFilePath));
                        }
                        finally
                        {
                            // free memory by ptrFilePath
                            Marshal.FreeCoTaskMem(ptrFilePath);
                        }
                    }
                }
            }

            return items;
        }

        private DialogResult ShowVistaDialog(IWin32Window owner)
        {
            var dialogResult = DialogResult.Cancel;
            try
            {
                // Creating the wrapper instantiates the COM dialog, and the cast obtains its
                // IFileOpenDialog interface.
                var dialog = (NativeMethods.IFileOpenDialog)new NativeMethods.FileOpenDialogRCW();

                try
                {
                    InitOptions(dialog);
                    InitTitles(dialog);
                    InitFolder(dialog);
                    InitFilter(dialog);
                    // CorrectSelectedFolder must come after InitFolder because it reads back the
                    // dialog's current folder and replaces it with that folder's parent.
                    CorrectSelectedFolder(dialog);


                    // Cleared before showing, so after a cancel or a dialog with no readable paths
                    // SelectedItems is null.
                    SelectedItems = null;

                    // Without an owner the process main window is used; that handle is IntPtr.Zero
                    // when the process has no main window, leaving the dialog unowned.
                    var ownerWindow = owner != null ? owner.Handle : Process.GetCurrentProcess().MainWindowHandle;
                    var res = dialog.Show(ownerWindow);                        // show dialog
                    // Any other HRESULT, including the one returned when the user cancels, keeps
                    // the result at Cancel.
                    if (res == NativeMethods.S_OK)
                    {
                        var selectedItems = GetSelectedItems(dialog);

                        // if items selected -> set DialogResult to OK
                        if (selectedItems != null && selectedItems.Count > 0)
                        {
                            SelectedItems = selectedItems;
                            dialogResult = DialogResult.OK;
                        }
                    }
                }
                finally
                {
                    // free COM object
                    Marshal.ReleaseComObject(dialog);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(string.Format("Show dialog exception: {0}", ex));
            }

            return dialogResult;
        }

        /// <summary>
        /// Holds nothing to release, since the COM dialog is released inside each ShowVistaDialog
        /// call.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
