/*
 * Lets a self-install routine handle the startup arguments first, skipping normal WPF startup when
 * it does.
 */
using System.Windows;

namespace NorneVel;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        if (JubileeShared.SelfInstall.Handle(e.Args, "VelnoRel", "VelnoRel.exe"))
        {
            // With no window open, nothing would close the last window, so the process would keep
            // running.
            if (this.Windows.Count == 0) Shutdown();
            return;
        }
        base.OnStartup(e);
    }
}
