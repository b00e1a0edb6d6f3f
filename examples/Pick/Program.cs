/*
 * Prints the current language id, then shows a multi-select dialog whose mode and title depend on
 * whether --folders appears anywhere among the arguments, and prints the dialog result followed by
 * each chosen item.
 */
using System;
using Utils;

namespace Pick
{
    // Pick [--folders]: opens the file dialog, or the folder dialog, and prints what was chosen
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("Language id: {0}", Common.GetCurrentLanguageId());
            var pickFolders = Array.IndexOf(args, "--folders") >= 0;
            using (var dialog = new OpenFileDialogEx { PickFolders = pickFolders, Multiselect = true, Title = pickFolders ? "Choose folders" : "Choose files" })
            {
                Console.WriteLine(dialog.ShowDialog());
                // SelectedItems is null after a cancel, as the dialog tests expect, so the loop is
                // guarded.
                if (dialog.SelectedItems != null)
                {
                    foreach (var item in dialog.SelectedItems)
                        Console.WriteLine(item);
                }
            }
        }
    }
}
