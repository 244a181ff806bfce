// 替身（stand-in）：Ollama 服务器的独立运行入口。
// dotnet run --project stubs/Ollama -- [port] [minutes]：在 127.0.0.1 上启动，打印地址（作为嵌入服务地址设置与 aiConfig.baseUrl），到时或收到 Ctrl+C / SIGTERM 时停止。
namespace Ollama.StandIn;

public static class OllamaStandInProgram
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 0;
        var lifetime = TimeSpan.FromMinutes(args.Length > 1 ? double.Parse(args[1]) : 30);

        await using var server = await OllamaStandInServer.StartAsync(lifetime, port);
        Console.WriteLine(server.BaseUrl);
        await server.WaitForShutdownAsync();
    }
}
