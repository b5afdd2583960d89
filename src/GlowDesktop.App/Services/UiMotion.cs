using System.IO;
using System.Windows;
using System.Windows.Media.Animation;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

/// <summary>Interface motion: on unless the user turns it off or Windows has animations off.</summary>
public static class UiMotion
{
    public static bool Enabled { get; set; } = true;
    public static bool Allowed => Enabled && SystemParameters.ClientAreaAnimation;

    /// <summary>Fades the element in; without motion it simply shows.</summary>
    public static void Reveal(UIElement element)
    {
        element.BeginAnimation(UIElement.OpacityProperty, null);
        if (Allowed) element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}

public static class AppPaths
{
    /// <summary>Diagnostic state files, in a folder under the data folder.</summary>
    public static string State => Directory.CreateDirectory(Path.Combine(WebRuntime.DataDirectory, "state")).FullName;
}
