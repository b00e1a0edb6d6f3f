/*
 * Drives OpenFileDialogEx through ShowDialog with a choice set in an environment variable, then
 * checks the result and SelectedItems. xUnit builds a new instance per test, so each test gets its
 * own random temp folder from the field initializer, and Dispose afterwards clears the variable
 * and deletes the folder recursively.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Utils.Tests
{
    // runs on the shell stand-in of stubs/, which takes the user's choice from UTILS_DIALOG_CHOICE
    public class OpenFileDialogExTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("UTILS_DIALOG_CHOICE", null);
            Directory.Delete(folder, true);
        }

        private static DialogResult Show(OpenFileDialogEx dialog, string choice)
        {
            // Set before ShowDialog, because the choice is read while the dialog is shown.
            Environment.SetEnvironmentVariable("UTILS_DIALOG_CHOICE", choice);
            return dialog.ShowDialog();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChoosesFiles(bool multiselect)
        {
            var first = Path.Combine(folder, "a.txt");
            var second = Path.Combine(folder, "b.txt");
            File.WriteAllText(first, "a");
            File.WriteAllText(second, "b");
            var dialog = new OpenFileDialogEx { Multiselect = multiselect, Title = "Open", Filter = new[] { Tuple.Create("Text", "*.txt") } };

            // Both files are offered; with multiselect off only the first is expected in
            // SelectedItems.
            Assert.Equal(DialogResult.OK, Show(dialog, first + ":" + second));
            Assert.Equal(multiselect ? new[] { first, second } : new[] { first }, dialog.SelectedItems);
        }

        [Fact]
        public void NothingChosenCancels()
        {
            var dialog = new OpenFileDialogEx { DefaultFolder = folder };

            // A null choice means nothing was chosen, giving Cancel and a null SelectedItems.
            Assert.Equal(DialogResult.Cancel, Show(dialog, null));
            Assert.Null(dialog.SelectedItems);
        }

        [Fact]
        public void PickedFolderOpensInItsParent()
        {
            var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
            var dialog = new OpenFileDialogEx { PickFolders = true, InitialFolder = sub };

            // The relative name "sub" must resolve against the parent of InitialFolder, where the
            // dialog is expected to open.
            Assert.Equal(DialogResult.OK, Show(dialog, "sub"));
            Assert.Equal(new[] { sub }, dialog.SelectedItems);
        }
    }
}
