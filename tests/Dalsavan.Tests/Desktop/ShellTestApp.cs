using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Dalsavan.Tests.Desktop.ShellTestApp))]

namespace Dalsavan.Tests.Desktop;

/// <summary>
/// The headless session for every [AvaloniaFact] in this assembly: the program's own App (its
/// styles, DataTemplates and service registrations) on Avalonia's headless platform.
/// </summary>
public static class ShellTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Dalsavan.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
