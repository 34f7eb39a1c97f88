// Members that Program.cs and ApplicationConfiguration.cs call and that neither
// .NET Framework 4.8 nor the Polyfill package supplies.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        SystemAware = 1
    }

    internal static class ApplicationHighDpiExtensions
    {
        extension(Application)
        {
            // Returns false for any other mode and off Windows NT. The && stops before
            // SetProcessDPIAware, so user32.dll is only called on Win32NT.
            public static bool SetHighDpiMode(HighDpiMode mode) =>
                mode == HighDpiMode.SystemAware && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
    }
}

namespace FuzeDroneLauncher
{
    internal static class Net48Extensions
    {
        extension(Environment)
        {
            // The launcher's own file. Polyfill answers with the process's main module,
            // which under Mono is the Mono runtime rather than FuzeDroneLauncher.exe.
            public static string? ProcessPath => typeof(Program).Assembly.Location;
        }

        extension(string text)
        {
            public string Replace(string oldValue, string newValue, StringComparison comparison)
            {
                var result = new StringBuilder();
                var start = 0;
                for (var at = text.IndexOf(oldValue, comparison); at >= 0; at = text.IndexOf(oldValue, start, comparison))
                {
                    result.Append(text, start, at - start).Append(newValue);
                    // The search resumes after the whole match, so matches never overlap:
                    // replacing "aa" with "b" in "aaa" gives "ba".
                    start = at + oldValue.Length;
                }

                // Appends the text after the last match. With no match this copies the whole text.
                return result.Append(text, start, text.Length - start).ToString();
            }
        }
    }
}
