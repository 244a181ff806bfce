// 替身（stand-in）：RagFlow 服务器的独立运行入口。
// dotnet run --project stubs/RagFlow -- <apiKey> [port] [minutes]：在 127.0.0.1 上启动，打印地址（作为 ragFlowBaseUrl），到时或收到 Ctrl+C / SIGTERM 时停止。
namespace RagFlowStub;

public static class RagFlowStubProgram
{
    public static async Task Main(string[] args)
    {
        var apiKey = args.Length > 0 ? args[0] : "ragflow-stub-key";
        var port = args.Length > 1 ? int.Parse(args[1]) : 0;
        var lifetime = TimeSpan.FromMinutes(args.Length > 2 ? double.Parse(args[2]) : 30);

        await using var server = await RagFlowStubServer.StartAsync(apiKey, port, lifetime);
        Console.WriteLine(server.Url);
        await server.WaitForShutdownAsync();
    }
}
