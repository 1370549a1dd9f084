using System.Windows;

namespace FendeNia;
public partial class App : Application
{
    /// <summary>
    /// A first command-line argument points the program at another site, e.g. the stand-in at
    /// http://127.0.0.1:5080/api/.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Length > 0) Api.BaseUrl = e.Args[0];
        base.OnStartup(e);
    }
}
