// Stand-in for Ookii.Dialogs.Wpf's folder dialog (the package is not served by the registry).
// Only the members the launcher calls; WinForms' FolderBrowserDialog does the work.
using System;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        /// <summary>
        /// Stored but never read in this stub, unlike Ookii, where true makes Description the
        /// dialog's title.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog() => Show(null);

        public bool? ShowDialog(Window owner) => Show(owner);

        private bool? Show(Window owner)
        {
            using (var dlg = new Forms.FolderBrowserDialog())
            {
                dlg.Description = Description;
                dlg.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(SelectedPath)) dlg.SelectedPath = SelectedPath;
                IntPtr handle = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
                Forms.DialogResult result = handle == IntPtr.Zero
                    ? dlg.ShowDialog()
                    : dlg.ShowDialog(new Owner(handle));
                if (result != Forms.DialogResult.OK) return false;
                SelectedPath = dlg.SelectedPath;
                return true;
            }
        }

        private sealed class Owner : Forms.IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
