namespace dorvonix;

/// <summary>Test-side stand-in for the WPF App's static log: writes nowhere.</summary>
public partial class App
{
    public static void Log(string tag, Exception? exception = null) { }
}
