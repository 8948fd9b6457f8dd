/*
 * Loads the window and tray icons once, from resources built into the assembly, into static fields
 * that the forms read.
 */
using System.Drawing;

namespace SolneNix.App;

/// <summary>Icons embedded in the application. They are not loaded from separate files.</summary>
static class Icons
{
    static Icon Load(string name)
    {
        using var stream = typeof(Icons).Assembly.GetManifestResourceStream(name);
        // A missing resource gives the standard application icon, not null or an exception.
        return stream is not null ? new Icon(stream) : SystemIcons.Application;
    }

    public static readonly Icon App = Load("app.ico");
    public static readonly Icon Ok = Load("tray-ok.ico");
    public static readonly Icon Sync = Load("tray-sync.ico");
    public static readonly Icon Error = Load("tray-error.ico");
    public static readonly Icon Paused = Load("tray-paused.ico");
}
