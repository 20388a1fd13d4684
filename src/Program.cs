using Velopack;

namespace dorvonix;
/// <summary>
/// Application entry; initializes Velopack, then runs App.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any WPF setup; Velopack hook invocations may exit here.
        VelopackApp.Build().SetArgs(args).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
