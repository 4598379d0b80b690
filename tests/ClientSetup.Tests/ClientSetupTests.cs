using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ClientSetupTests
{
    static readonly Type Setup = Assembly.Load("ClientSetup").GetType("ClientSetup");

    // A fresh folder that LocalApplicationData points at, with settings.json when given.
    static string DataFolder(string settings)
    {
        string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(data, "AutoRegSMSCloudflare"));
        if (settings != null) File.WriteAllText(Path.Combine(data, "AutoRegSMSCloudflare", "settings.json"), settings);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        return data;
    }

    static Form NewForm() { return (Form)Activator.CreateInstance(Setup, true); }

    static T Field<T>(Form form, string name) { return (T)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

    [Fact]
    public void WindowOpensInSavedLanguageAndRetranslatesOnChoice()
    {
        DataFolder("{\"language\":\"en\"}");
        using (Form form = NewForm())
        {
            Assert.Equal("AutoRegSMS — Install / upgrade", form.Text);
            Assert.Equal("Choose language", Field<Label>(form, "languageLabel").Text);
            Assert.Equal("Install / upgrade", Field<Button>(form, "button").Text);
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
            Assert.Equal("Bosanski", Field<ComboBox>(form, "languages").SelectedItem.ToString());
            Assert.Equal("bs", Field<string>(form, "language"));
        }
    }
}
