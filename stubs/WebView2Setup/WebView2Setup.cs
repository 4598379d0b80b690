// Stand-in for prerequisites/WebView2Setup.exe, Microsoft's WebView2 runtime installer: it registers a runtime
// for the current user where the setup's WebViewInstalled() looks for one, and exits 0.
using Microsoft.Win32;

static class WebView2Setup
{
    static int Main()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
        {
            key.SetValue("name", "Microsoft Edge WebView2 Runtime");
            key.SetValue("pv", "1.0.0.0");
        }
        return 0;
    }
}
