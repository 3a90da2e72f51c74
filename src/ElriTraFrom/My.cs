using System.Configuration;
using System.Drawing;
using Microsoft.VisualBasic.ApplicationServices;

namespace ElriTra.My;

// What Visual Basic's "My" namespace gave the form: the application's info and its user settings.
internal static class MyProject
{
    internal static ApplicationBase Application { get; } = new ApplicationBase();
}

internal static class MySettingsProperty
{
    internal static MySettings Settings => MySettings.Default;
}

/// <summary>The form's look, kept per user in user.config like every Windows Forms setting.</summary>
internal sealed class MySettings : ApplicationSettingsBase
{
    internal static MySettings Default { get; } = (MySettings)Synchronized(new MySettings());

    [UserScopedSetting, DefaultSettingValue("Lime")]
    public Color fontColor
    {
        get => (Color)this[nameof(fontColor)];
        set => this[nameof(fontColor)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("Black")]
    public Color backgroundColor
    {
        get => (Color)this[nameof(backgroundColor)];
        set => this[nameof(backgroundColor)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("Times New Roman, 14.25pt")]
    public Font fontType
    {
        get => (Font)this[nameof(fontType)];
        set => this[nameof(fontType)] = value;
    }
}
