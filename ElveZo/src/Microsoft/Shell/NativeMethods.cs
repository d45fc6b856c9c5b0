/*
 * Wraps the shell's CommandLineToArgvW so that a command-line string is split into arguments by
 * the shell's own rules, copying each one into a managed string and freeing the native block
 * afterwards.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    /// <summary>
    /// Skips the runtime's per-call security stack walk for these imports.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        // Split a command line into its arguments using the shell's rules
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argumentArray = IntPtr.Zero;
            try
            {
                int argumentCount = 0;
                argumentArray = _CommandLineToArgvW(cmdLine, out argumentCount);
                if (argumentArray == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                string[] arguments = new string[argumentCount];
                for (int index = 0; index < argumentCount; index++)
                {
                    // The native result is an array of pointers, one per argument, each read at
                    // index times the pointer size of 4 or 8 bytes.
                    IntPtr argumentPointer = Marshal.ReadIntPtr(argumentArray, index * Marshal.SizeOf(typeof(IntPtr)));
                    arguments[index] = Marshal.PtrToStringUni(argumentPointer);
                }
                return arguments;
            }
            finally
            {
                // Runs on success and on failure, so the single block the shell returned is freed
                // after the strings are copied.
                _LocalFree(argumentArray);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
