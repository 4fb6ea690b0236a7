using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace PdfTool;

// Removes a thumbnail handler registered under the PDF document type in HKCU when it
// isn't this app's own, then tells Explorer that file associations changed.
[SupportedOSPlatform("windows")]
static class ExplorerThumbnails
{
    const string ThumbnailHandler = "{e357fccd-a995-4576-b01f-234630154e96}";
    const string OwnHandler = "{9923CF7C-E9E4-42A4-9641-1BF5494A758B}";
    // Only this branch is deleted; everything else under the type stays.
    const string Borrowed = @"Software\Classes\PdfTool.Document\ShellEx\" + ThumbnailHandler;

    const int SHCNE_ASSOCCHANGED = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public static void Run()
    {
        // Off the start-up path.
        Task.Run(() =>
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Borrowed))
                {
                    // Only a string default value names a handler; a missing key or a value of
                    // another type leaves the registry untouched.
                    if (key?.GetValue(null) is not string clsid || clsid.Equals(OwnHandler, StringComparison.OrdinalIgnoreCase))
                        return; // nothing registered, or already ours
                }
                // Not throwing if the key is missing allows for it vanishing between the check and
                // the delete.
                Registry.CurrentUser.DeleteSubKeyTree(Borrowed, throwOnMissingSubKey: false);
                // Explorer keeps showing cached thumbnails until it is told that associations
                // changed.
                SHChangeNotify(SHCNE_ASSOCCHANGED, flags: 0, item1: 0, item2: 0);
            }
            catch { }
        });
    }
}
