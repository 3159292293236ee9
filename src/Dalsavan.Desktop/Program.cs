using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Desktop;

public static class Program
{
    private static Mutex? _instanceMutex;

    /// <summary>
    /// Set each time another launch of the program starts while this one runs; App waits on it
    /// and brings the window back. Null when this process is not the first instance.
    /// </summary>
    public static EventWaitHandle? SingleInstanceSignal { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // A second start only wakes the first one and exits.
        if (!TryBecomeFirstInstance(InstanceName()))
        {
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// One instance per user and data folder: the first holds a named mutex and listens on a
    /// named pipe of the same name; a later one finds the mutex taken, connects to the pipe and
    /// returns false.
    /// </summary>
    internal static bool TryBecomeFirstInstance(string name)
    {
        // Global: on Linux a plain name is seen only within the login session that made it.
        var mutex = new Mutex(false, @"Global\" + name);
        bool owned;
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous first instance ended without releasing it.
            owned = true;
        }

        if (!owned)
        {
            mutex.Dispose();
            SignalFirstInstance(name);
            return false;
        }

        _instanceMutex = mutex;
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset);
        SingleInstanceSignal = signal;
        new Thread(() => ListenForLaunches(name, signal)) { IsBackground = true, Name = "Dalsavan instance listener" }.Start();
        return true;
    }

    private static void ListenForLaunches(string name, EventWaitHandle signal)
    {
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(name, PipeDirection.In, 1);
                server.WaitForConnection();
                signal.Set();
            }
            catch (IOException)
            {
            }
        }
    }

    private static void SignalFirstInstance(string name)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
            client.Connect(3000);
            client.WriteByte(1);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
        }
    }

    private static string InstanceName()
    {
        var scope = Environment.UserName + "|" + AppDataPaths.Root;
        return "Dalsavan-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)))[..16];
    }
}
