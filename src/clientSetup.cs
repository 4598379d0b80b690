/*
 * Installs or upgrades a Windows Forms client from resources embedded in this assembly. It unpacks
 * an embedded zip into a new timestamped version folder and installs the WebView2 runtime if the
 * registry shows none. It then saves the chosen UI language to a per-user settings JSON, creates
 * desktop and Start menu shortcuts, sets or removes a per-user Run entry, and launches the
 * installed executable. UI strings are looked up in an embedded catalogue by their own source
 * text. Main either shows the dialog, whose button runs Deploy on a worker task, or, given an
 * update flag, calls Deploy directly and returns an exit code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal class ClientSetup : Form
{
    /// <summary>
    /// ToString returns Name, so the combo box shows the display name, while Code is the value
    /// stored in settings.
    /// </summary>
    class LanguageOption { public string Code; public string Name; public override string ToString() { return Name; } }
    static JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4000000 };
    /// <summary>
    /// Loaded during type initialisation, so a missing or malformed embedded catalogue fails with a
    /// type initialisation error before any window appears.
    /// </summary>
    static Dictionary<string, object> catalogue = LoadCatalogue();
    static Dictionary<string, object> LoadCatalogue()
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("languages.json"))
        using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
            return serializer.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
    }
    static string ConfigFile()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoRegSMSCloudflare", "settings.json");
    }
    /// <summary>
    /// A missing file gives an empty dictionary for first installs. A file that deserialises to
    /// null throws instead, so SaveLanguage does not overwrite settings it could not read.
    /// </summary>
    static Dictionary<string, object> ReadSettings()
    {
        string file = ConfigFile();
        if (!File.Exists(file)) return new Dictionary<string, object>();
        var value = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, System.Text.Encoding.UTF8));
        if (value == null) throw new IOException("Existing settings could not be read.");
        return value;
    }
    /// <summary>
    /// Any read or parse failure, and a file without a language key, both fall back to the default
    /// code.
    /// </summary>
    static string ReadLanguage()
    {
        try { Dictionary<string, object> cfg = ReadSettings(); return cfg.ContainsKey("language") ? Convert.ToString(cfg["language"]) : "bs"; }
        catch { return "bs"; }
    }
    /// <summary>
    /// If the current code has no messages entry, or that entry lacks the source key, the
    /// untranslated source text is returned.
    /// </summary>
    string Tr(string source)
    {
        var messages = (Dictionary<string, object>)catalogue["messages"];
        if (!messages.ContainsKey(language)) return source;
        var set = (Dictionary<string, object>)messages[language];
        return set.ContainsKey(source) ? Convert.ToString(set[source]) : source;
    }
    void ApplyLanguage()
    {
        Text = "AutoRegSMS — " + Tr("Instaliraj / nadogradi");
        languageLabel.Text = Tr("Odaberite jezik");
        text.Text = "AutoRegSMS Windows\n" + Tr("Instalacija i desktop ikona. Postojeći podaci ostaju sačuvani.");
        button.Text = Tr("Instaliraj / nadogradi");
    }
    /// <summary>
    /// Keeps every existing key and adds the three startup defaults only when
    /// startup_policy_version is absent, so a later windows_startup choice survives reinstalls. It
    /// writes a sibling temp file first, then replaces or moves it over the real file.
    /// </summary>
    void SaveLanguage()
    {
        var cfg = ReadSettings();
        cfg["language"] = language;
        if (!cfg.ContainsKey("startup_policy_version")) { cfg["windows_startup"] = true; cfg["startup_policy_version"] = 1; cfg["scheduled_transfer"] = true; }
        string file = ConfigFile();
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string tmp = file + ".language.tmp";
        File.WriteAllText(tmp, serializer.Serialize(cfg), new System.Text.UTF8Encoding(false));
        if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
    }
    readonly Label text = new Label();
    readonly Button button = new Button();
    readonly ComboBox languages = new ComboBox();
    readonly Label languageLabel = new Label();
    /// <summary>
    /// done is set after a successful deploy and turns the button into a close button. background
    /// is set only by Main for updates and passes --background to the launched app.
    /// </summary>
    bool done;
    bool background;
    string language;
    ClientSetup()
    {
        language = ReadLanguage();
        Text = "AutoRegSMS Windows — Setup";
        Width = 690; Height = 360;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.FromArgb(17,19,24);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 12);

        text.SetBounds(25,105,620,115);
        text.Text = "AutoRegSMS Windows\nInstalacija runtimea i desktop ikone.\nPostojeći podaci, uparivanje i SMS historija ostaju sačuvani.";
        button.SetBounds(305,245,340,44);
        button.Text="Instaliraj / nadogradi";
        button.BackColor=Color.FromArgb(210,16,30);
        languageLabel.SetBounds(25,20,220,25);
        languages.SetBounds(250,18,395,32);
        languages.DropDownStyle=ComboBoxStyle.DropDownList;
        foreach (var item in (System.Collections.IEnumerable)catalogue["languages"])
        {
            var d = (Dictionary<string, object>)item; var opt = new LanguageOption { Code = Convert.ToString(d["code"]), Name = Convert.ToString(d["name"]) };
            languages.Items.Add(opt); if (opt.Code == language) languages.SelectedItem = opt;
        }
        // Used when the saved code matches no catalogue entry.
        if (languages.SelectedIndex < 0) { languages.SelectedIndex = 0; language = "bs"; }
        languages.SelectedIndexChanged += delegate { language = ((LanguageOption)languages.SelectedItem).Code; ApplyLanguage(); };
        Controls.AddRange(new Control[]{text,button,languageLabel,languages});
        ApplyLanguage();
        // The running-process check comes before any control is disabled. The finally block
        // re-enables the button so a failed install can be retried, but the language list stays
        // locked after success because the settings are already written.
        button.Click += async delegate
        {
            if (done) { this.Close(); return; }
            if (Process.GetProcessesByName("AutoRegSMSCloudflare").Length > 0)
            { MessageBox.Show(Tr("Prvo zatvorite AutoRegSMS, pa ponovite instalaciju.")); return; }
            button.Enabled=false; languages.Enabled=false; text.Text=Tr("Instalacija je u toku…");
            try
            {
                // Deploy runs on a pool thread, and the await resumes on the UI context, so the
                // controls below can be updated directly.
                await Task.Run(Deploy);
                text.Text=Tr("Instalacija završena.")+"\n"+Tr("Aplikacija je otvorena. Unesite podatke osiguranja i povežite telefon QR kodom.");
                done=true; button.Text=Tr("Zatvori");
            }
            catch(Exception){ text.Text=Tr("Instalacija nije potvrđena. Podaci nisu brisani.")+"\n" + Tr("Provjerite pristup instalacijskom folderu i slobodan prostor."); }
            finally { button.Enabled=true; if(!done) languages.Enabled=true; }
        };
        // The button is disabled only while Deploy runs, so closing the window is blocked for that
        // time.
        FormClosing += delegate (object sender, FormClosingEventArgs e) { if (!button.Enabled) e.Cancel=true; };
    }
    bool WebViewInstalled()
    {
        var roots = new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser};
        var views = new[]{RegistryView.Registry32,RegistryView.Registry64};
        foreach(var root in roots)foreach(var view in views)
        using(var baseKey=RegistryKey.OpenBaseKey(root,view))
        using(var clients=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients"))
        {
            if(clients==null)continue;
            foreach(var name in clients.GetSubKeyNames())
            using(var key=clients.OpenSubKey(name))
            {
                string version=Convert.ToString(key.GetValue("pv"));
                if(Convert.ToString(key.GetValue("name")).Contains("WebView") && version!="" && version!="0.0.0.0")return true;
            }
        }
        return false;
    }
    void Deploy()
    {
        // The UTC time format yyyyMMdd-HHmmss-fff gives each run its own folder, and earlier
        // version folders are left in place.
        string target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","AutoRegSMSCloudflare","versions",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(target);
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using(var zip=new ZipArchive(stream,ZipArchiveMode.Read))
        foreach(var entry in zip.Entries)
        {
            // An entry that resolves outside target throws and aborts the whole deploy before any
            // settings or shortcuts change.
            string dest=Path.GetFullPath(Path.Combine(target,entry.FullName));
            if(!dest.StartsWith(target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException();
            // An empty Name marks a directory entry. ExtractToFile with overwrite false throws if
            // the file already exists.
            if(entry.Name.Length==0)Directory.CreateDirectory(dest);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                entry.ExtractToFile(dest,false);
            }
        }
        // A nonzero exit code, or a runtime still not found afterwards, fails the deploy before
        // settings, shortcuts or the Run entry are touched.
        if(!WebViewInstalled())
        {
            var setup=new ProcessStartInfo(Path.Combine(target,"prerequisites","WebView2Setup.exe"),"/silent /install");
            setup.UseShellExecute=true;
            using(var process=Process.Start(setup))
            {
                process.WaitForExit();
                if(process.ExitCode!=0 || !WebViewInstalled())throw new Exception();
            }
        }
        // Saved first so that any startup defaults written on a first install are what the later
        // ReadSettings call sees.
        SaveLanguage();
        string exe=Path.Combine(target,"AutoRegSMSCloudflare.exe");
        // Late-bound COM shortcuts point at the new version folder, so each run retargets both
        // links to the latest version.
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        foreach(var folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"AutoRegSMSCloudflare")})
        {
            Directory.CreateDirectory(folder);
            dynamic link=shell.CreateShortcut(Path.Combine(folder,"AutoRegSMS Cloudflare Dev.lnk"));
            link.TargetPath=exe;
            link.WorkingDirectory=target;
            link.IconLocation=exe+",0";
            link.Save();
        }
        var settings=ReadSettings();
        using (var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
            // Only an explicit false removes the value, and the false argument suppresses the
            // error when it is absent. A missing key or true writes the quoted exe path plus
            // --background.
            if(settings.ContainsKey("windows_startup") && !Convert.ToBoolean(settings["windows_startup"])) run.DeleteValue("AutoRegSMSCloudflare",false);
            else run.SetValue("AutoRegSMSCloudflare","\""+exe+"\" --background",RegistryValueKind.String);
        }
        var start=new ProcessStartInfo(exe,background ? "--background" : "");
        start.UseShellExecute=true;
        start.WorkingDirectory=target;
        Process.Start(start);
    }
    [STAThread]static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Update mode skips the window: it returns 3 if the app is running, 2 if Deploy throws,
        // and 0 on success.
        if (Array.IndexOf(args, "--update") >= 0 || Array.IndexOf(args, "--update-background") >= 0)
        {
            if (Process.GetProcessesByName("AutoRegSMSCloudflare").Length > 0) return 3;
            try { var setup = new ClientSetup{ background = Array.IndexOf(args, "--update-background") >= 0 }; setup.Deploy(); return 0; } catch { return 2; }
        }
        // Interactive mode returns 0 whatever outcome the dialog showed.
        Application.Run(new ClientSetup()); return 0;
    }
}
