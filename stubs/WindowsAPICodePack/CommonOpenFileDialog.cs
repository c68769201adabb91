// Stand-in for the Microsoft-WindowsAPICodePack-Shell package, which NuGet does not serve: the
// open dialog the upload commands use, handed on to WinForms' OpenFileDialog for files and
// FolderBrowserDialog for folders, both allowing several picks.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }

        public string DisplayName { get; }
        public string ExtensionList { get; }
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// AllowNonFileSystemItems is stored but never read in this stub, whereas the library's
        /// dialog passes it to the shell so that non-file-system items can be picked.
        /// </summary>
        public bool AllowNonFileSystemItems { get; set; }
        public bool Multiselect { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public List<CommonFileDialogFilter> Filters { get; } = [];
        public IEnumerable<string> FileNames { get; private set; } = [];

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using var folders = new FolderBrowserDialog { Description = Title, UseDescriptionForTitle = true, Multiselect = Multiselect };
                return Finish(folders.ShowDialog(), folders.SelectedPaths);
            }

            using var files = new OpenFileDialog
            {
                Title = Title,
                Multiselect = Multiselect,
                CheckPathExists = EnsurePathExists,
                ReadOnlyChecked = EnsureReadOnly,
                Filter = string.Join("|", Filters.Select(f => $"{f.DisplayName}|{f.ExtensionList}")),
            };
            return Finish(files.ShowDialog(), files.FileNames);
        }

        private CommonFileDialogResult Finish(DialogResult result, string[] paths)
        {
            FileNames = result == DialogResult.OK ? paths : [];
            return result == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }
}
