// Stand-in written for this project's tests: command-line entry of the stand-in service.
// Usage: dotnet run --project stubs/service -- --urls http://127.0.0.1:5099   (or --port 5099; default http://127.0.0.1:5099)
namespace ServiceStandIn;

internal static class Program
{
    public static void Main(string[] args)
    {
        string? url = null;
        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) url = $"http://127.0.0.1:{args[++i]}";
            else rest.Add(args[i]);
        }
        if (url == null && !rest.Any(a => a.StartsWith("--urls")) && Environment.GetEnvironmentVariable("ASPNETCORE_URLS") == null)
            url = "http://127.0.0.1:5099";
        Host.Build(rest.ToArray(), url, new StandInState()).Run();
    }
}
