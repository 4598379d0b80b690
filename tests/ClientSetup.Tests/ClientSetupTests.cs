/*
 * These tests drive the built ClientSetup assembly in two ways: in-process, by creating its form
 * through reflection and reading its private fields, and out-of-process, by running it under mono
 * with --update. Each test first calls DataFolder, so settings.json, installed version folders
 * and, for child runs, Mono's registry all land in a throwaway temp folder. The assertions cover
 * window texts, the language fallback, the installed payload, whether existing settings are kept,
 * and the exit code while a client is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class ClientSetupTests
{
    /// <summary>
    /// The setup type is only reached by name through reflection, so its constructor and fields
    /// need not be public.
    /// </summary>
    static readonly Type Setup = Assembly.Load("ClientSetup").GetType("ClientSetup");

    // A fresh folder that LocalApplicationData points at, with settings.json when given.
    static string DataFolder(string settings)
    {
        // A random name gives each test its own folder, so installs and settings from one test
        // never leak into another.
        string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(data, "AutoRegSMSCloudflare"));
        if (settings != null) File.WriteAllText(Path.Combine(data, "AutoRegSMSCloudflare", "settings.json"), settings);
        // The variable is set in this process, so forms created afterwards by NewForm read
        // settings from the new folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        return data;
    }

    /// <summary>
    /// The true argument lets Activator use a non-public parameterless constructor.
    /// </summary>
    static Form NewForm() { return (Form)Activator.CreateInstance(Setup, true); }

    static T Field<T>(Form form, string name) { return (T)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

    static string Settings(string data) { return File.ReadAllText(Path.Combine(data, "AutoRegSMSCloudflare", "settings.json")); }

    static string[] Versions(string data)
    {
        string versions = Path.Combine(data, "Programs", "AutoRegSMSCloudflare", "versions");
        // An empty array before the first install lets callers use Assert.Empty and Length without
        // a missing-folder exception.
        return Directory.Exists(versions) ? Directory.GetDirectories(versions) : new string[0];
    }

    static void AssertPayload(string version)
    {
        Assert.True(File.Exists(Path.Combine(version, "AutoRegSMSCloudflare.exe")));
        Assert.True(File.Exists(Path.Combine(version, "prerequisites", "WebView2Setup.exe")));
    }

    // Runs the built setup as users do, with HOME (and so Mono's registry) and LocalApplicationData in the folder.
    static int Update(string data)
    {
        // The quotes keep a path with spaces as one argument, and UseShellExecute must be false
        // for EnvironmentVariables to apply.
        var start = new ProcessStartInfo("mono", "\"" + Setup.Assembly.Location + "\" --update") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = data;
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using (Process setup = Process.Start(start)) { setup.WaitForExit(); return setup.ExitCode; }
    }

    [Fact]
    public void WindowOpensInSavedLanguageAndRetranslatesOnChoice()
    {
        DataFolder("{\"language\":\"en\"}");
        using (Form form = NewForm())
        {
            Assert.Equal("AutoRegSMS — Install / upgrade", form.Text);
            Assert.Equal("Choose language", Field<Label>(form, "languageLabel").Text);
            Assert.Equal("Install / upgrade", Field<Button>(form, "button").Text);
            // The labels must retranslate as soon as the selection changes, without clicking
            // anything.
            Field<ComboBox>(form, "languages").SelectedIndex = 0;
            Assert.Equal("AutoRegSMS — Instaliraj / nadogradi", form.Text);
            Assert.Equal("Odaberite jezik", Field<Label>(form, "languageLabel").Text);
            Assert.Equal("Instaliraj / nadogradi", Field<Button>(form, "button").Text);
        }
    }

    [Theory]
    [InlineData("{\"language\":\"de\"}")]
    [InlineData("not json")]
    public void UnknownOrUnreadableLanguageFallsBackToBosnian(string settings)
    {
        DataFolder(settings);
        using (Form form = NewForm())
        {
            // Both the unknown code "de" and unparsable text must end with Bosnian selected and
            // the field set to "bs".
            Assert.Equal("Bosanski", Field<ComboBox>(form, "languages").SelectedItem.ToString());
            Assert.Equal("bs", Field<string>(form, "language"));
        }
    }

    // Under Mono the run stops at the Windows shortcuts, so the effects before them are checked, not exit code 0.
    [Fact]
    public void SilentUpdateInstallsPayloadAndWebViewAndKeepsSettings()
    {
        string data = DataFolder(null);
        Update(data);
        AssertPayload(Assert.Single(Versions(data)));
        Assert.Contains("WebView", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(data, ".mono"), "values.xml", SearchOption.AllDirectories))));
        // This is a whole-string comparison, so the default settings must match in key order and
        // spacing.
        Assert.Equal("{\"language\":\"bs\",\"windows_startup\":true,\"startup_policy_version\":1,\"scheduled_transfer\":true}", Settings(data));

        // The extra key "own" and the changed values check that a second run leaves user settings
        // byte-for-byte unchanged.
        string changed = "{\"language\":\"en\",\"windows_startup\":false,\"startup_policy_version\":1,\"own\":\"key\"}";
        File.WriteAllText(Path.Combine(data, "AutoRegSMSCloudflare", "settings.json"), changed);
        Update(data);
        // The second update adds a new version folder beside the first instead of replacing it.
        Assert.Equal(2, Versions(data).Length);
        Assert.Equal(changed, Settings(data));
    }

    [Fact]
    public void SilentUpdateRefusesWhileClientRuns()
    {
        string data = DataFolder(null);
        string client = Path.Combine(data, "AutoRegSMSCloudflare", "AutoRegSMSCloudflare");
        // A copy of sleep runs under the client's name inside the data folder, so the setup must
        // exit with 3 and install nothing.
        File.Copy("/bin/sleep", client);
        using (Process running = Process.Start(client, "60"))
        {
            try
            {
                Assert.Equal(3, Update(data));
                Assert.Empty(Versions(data));
            }
            finally { running.Kill(); }
        }
    }

    [Fact]
    public void WindowInstallsInChosenLanguage()
    {
        string data = DataFolder(null);
        // Cleanup deletes the key only if this test created it.
        bool hadEdgeUpdate = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate") != null;
        try
        {
            using (Form form = NewForm())
            {
                Field<ComboBox>(form, "languages").SelectedIndex = 1;
                Button button = Field<Button>(form, "button");
                form.Show();
                button.PerformClick();
                // The button stays disabled while the install runs, so the loop pumps messages
                // until it is enabled again. It has no timeout.
                while (!button.Enabled) { Application.DoEvents(); Thread.Sleep(20); }
            }
            AssertPayload(Assert.Single(Versions(data)));
            Assert.Contains("\"language\":\"en\"", Settings(data));
        }
        finally
        {
            // The WebView2 stand-in registers in this user's Mono registry: leave it as it was.
            if (!hadEdgeUpdate) Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\EdgeUpdate", false);
        }
    }
}
