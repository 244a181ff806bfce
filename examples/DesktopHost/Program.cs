// 桌面宿主示例：只做 edge-js 的那一部分——以 ExpandoObject 构造输入，调用 BrideRo.Net.GreetClass 的 TellMeTimeofNow 与 DotNetApi
using System.Dynamic;
using BrideRo.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

if (args.Length < 2)
{
    Console.Error.WriteLine("用法：dotnet run --project examples/DesktopHost -- <rootPath> <method> [paramsJson]");
    return 1;
}

var greet = new GreetClass();

// ipcFunction 即前端的 JS 回调：打印收到的消息
dynamic hello = new ExpandoObject();
hello.ipcFunction = (Func<dynamic, Task<dynamic>>)(message =>
{
    Console.WriteLine("ipcFunction: " + JsonConvert.SerializeObject(message));
    return Task.FromResult<dynamic>(null!);
});
Console.WriteLine(await greet.TellMeTimeofNow(hello));

// 与 POST /api/dotnet/invoke 相同的 {method, rootPath, params}
dynamic call = new ExpandoObject();
call.method = args[1];
call.rootPath = args[0];
call.@params = JsonConvert.DeserializeObject<ExpandoObject>(args.Length > 2 ? args[2] : "{}", new ExpandoObjectConverter());
Console.WriteLine(JsonConvert.SerializeObject(await greet.DotNetApi(call)));

await GreetClass.DisposeAsync();
return 0;
