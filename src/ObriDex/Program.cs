using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObriDex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        LoadNativeLibraries();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Form1());
    }

    // On Mono, libgdiplus and Magick.NET's native library each carry glib, cairo and fontconfig:
    // libgdiplus loads first, then Magick's library binds to its own copies (RTLD_NOW | RTLD_DEEPBIND).
    internal static void LoadNativeLibraries()
    {
        if (Type.GetType("Mono.Runtime") == null)
            return;

        using (new Bitmap(1, 1))
        {
        }

        string architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"libMagick.Native-Q8-{architecture}.dll.so"), 2 | 8);
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fileName, int flags);
}
