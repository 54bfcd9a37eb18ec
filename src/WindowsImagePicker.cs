/*
 * Calls the file-open dialog through raw COM vtable pointers instead of declared interop
 * interfaces. Slot reads a function pointer from an object's vtable and wraps it as a delegate.
 * Open takes the active window as the dialog owner and runs Select on a background STA thread. Its
 * task completes with the chosen path, null on cancel, or the thrown exception. Select sets up
 * COM, configures and shows the dialog, reads the picked file's path, and frees every pointer it
 * got in finally before uninitializing COM.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Safehouse
{
    /* Shows the native Windows file open dialog on its own STA thread and
     * returns the selected image path to the caller.
     */
    internal static class WindowsImagePicker
    {
        /// <summary>
        /// Vtable slot indices of the file dialog; Release is the same slot on every COM object.
        /// </summary>
        private enum Method : int { Release = 2, Show = 3, SetFileTypes = 4, SetOptions = 9,
            GetOptions = 10, SetTitle = 17, GetResult = 20 }
        /// <summary>
        /// Each delegate matches the slot it wraps; the first argument is always the interface
        /// pointer itself.
        /// </summary>
        private delegate uint Release(IntPtr self);
        private delegate int SetFilters(IntPtr self, uint count, ref Filter filter);
        private delegate int GetFlags(IntPtr self, out uint flags);
        private delegate int SetFlags(IntPtr self, uint flags);
        private delegate int SetTitle(IntPtr self, [MarshalAs(UnmanagedType.LPWStr)] string title);
        private delegate int Show(IntPtr self, IntPtr owner);
        private delegate int GetItem(IntPtr self, out IntPtr item);
        private delegate int GetName(IntPtr self, uint type, out IntPtr name);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Filter { public string name; public string pattern; }

        /// <summary>
        /// These option bits are ORed into the dialog's existing options. FileSystemPath is passed
        /// to the shell item's name call.
        /// </summary>
        private const uint FileSystem = 0x00000040, FileMustExist = 0x00001000, PathMustExist = 0x00000800,
            NoDirectoryChange = 0x00000008, PreviewPane = 0x40000000, FileSystemPath = 0x80058000;
        /// <summary>
        /// A slot on the shell item returned by the dialog, not on the dialog itself, so it is
        /// outside the Method enum.
        /// </summary>
        private const int ShellItemGetDisplayName = 5;
        /// <summary>
        /// Lets Show's cancel result return null instead of throwing; unchecked is needed because
        /// the high bit is set.
        /// </summary>
        private const int Cancelled = unchecked((int)0x800704C7);
        private static readonly Guid FileOpenDialog = new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
        private static readonly Guid FileDialogInterface = new Guid("42F85136-DB7E-439C-85F1-E4075D135FC8");

        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, uint flags);
        [DllImport("ole32.dll")] private static extern void CoUninitialize();
        [DllImport("ole32.dll")] private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer,
            uint context, ref Guid iid, out IntPtr dialog);

        /// <summary>
        /// Reads the vtable pointer stored at the start of the object, then the entry at index
        /// times pointer size. Index 3 on a 64-bit process is byte offset 24.
        /// </summary>
        private static T Slot<T>(IntPtr self, int index) where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), index * IntPtr.Size));
        }

        private static string Select(IntPtr owner, string title, string filterName)
        {
            Guid clsid = FileOpenDialog, iid = FileDialogInterface;
            // This runs before the try, so a failed initialization is never paired with
            // CoUninitialize.
            Marshal.ThrowExceptionForHR(CoInitializeEx(IntPtr.Zero, 2)); // COINIT_APARTMENTTHREADED
            IntPtr dialog = IntPtr.Zero, item = IntPtr.Zero, text = IntPtr.Zero;
            try
            {
                // Context 1 asks for an in-process server.
                Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, IntPtr.Zero, 1, ref iid, out dialog));
                var filter = new Filter { name = filterName, pattern = "*.png;*.jpg;*.jpeg" };
                Marshal.ThrowExceptionForHR(Slot<SetFilters>(dialog, (int)Method.SetFileTypes)(dialog, 1, ref filter));
                // The current options are read first so that SetOptions only adds flags.
                Marshal.ThrowExceptionForHR(Slot<GetFlags>(dialog, (int)Method.GetOptions)(dialog, out uint flags));
                Marshal.ThrowExceptionForHR(Slot<SetFlags>(dialog, (int)Method.SetOptions)(dialog,
                    flags | FileSystem | FileMustExist | PathMustExist | NoDirectoryChange | PreviewPane));
                Marshal.ThrowExceptionForHR(Slot<SetTitle>(dialog, (int)Method.SetTitle)(dialog, title));
                // Show blocks this thread until the dialog closes and stays modal to the owner
                // window.
                int ended = Slot<Show>(dialog, (int)Method.Show)(dialog, owner);
                if (ended == Cancelled) return null;
                Marshal.ThrowExceptionForHR(ended);
                Marshal.ThrowExceptionForHR(Slot<GetItem>(dialog, (int)Method.GetResult)(dialog, out item));
                Marshal.ThrowExceptionForHR(Slot<GetName>(item, ShellItemGetDisplayName)(item, FileSystemPath, out text));
                // The string is copied into managed memory before finally frees the native buffer.
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                // Frees in reverse order of acquisition: the name, then the item, then the dialog.
                if (text != IntPtr.Zero) Marshal.FreeCoTaskMem(text);
                if (item != IntPtr.Zero) Slot<Release>(item, (int)Method.Release)(item);
                if (dialog != IntPtr.Zero) Slot<Release>(dialog, (int)Method.Release)(dialog);
                CoUninitialize();
            }
        }

        internal static Task<string> Open(string title, string filterName)
        {
            // GetActiveWindow reports the window for the calling thread, so it is read here rather
            // than on the picker thread.
            IntPtr owner = GetActiveWindow();
            var result = new TaskCompletionSource<string>();
            var thread = new Thread(delegate () {
                // Exceptions reach the caller through the task instead of ending the thread
                // unobserved.
                try { result.SetResult(Select(owner, title, filterName)); }
                catch (Exception exception) { result.SetException(exception); }
            }) { IsBackground = true, Name = "CustomSafeZone image picker" };
            // The apartment state has to be set before Start for the thread to run as STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return result.Task;
        }
    }
}
