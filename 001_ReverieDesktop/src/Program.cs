/*
 * Runs LocalServer on the wwwroot folder beside the executable, prints its address and waits for a
 * "close" window action or Ctrl+C.
 */
namespace ReverieDesktop;

public static class Program
{
    public static async Task Main()
    {
        var service = new AppService(new AppStore());
        using var server = new LocalServer(service, Path.Combine(AppContext.BaseDirectory, "wwwroot"));
        var closed = new TaskCompletionSource();
        server.WindowAction = action => { if (action == "close") closed.TrySetResult(); };
        // Cancelling termination lets Main return and dispose the server.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; closed.TrySetResult(); };
        server.Start();
        Console.WriteLine($"http://127.0.0.1:{server.Port}/");
        await closed.Task;
    }
}
