// Stand-in for AutoRegSMSCloudflare.exe, the AutoRegSMS Windows client that the setup installs (another program,
// not in this repository): it shows one plain window titled AutoRegSMS until it is closed, and nothing more.
using System.Windows.Forms;

static class AutoRegSMSCloudflare
{
    static void Main()
    {
        Application.Run(new Form { Text = "AutoRegSMS" });
    }
}
