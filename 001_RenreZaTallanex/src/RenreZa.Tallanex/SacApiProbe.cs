namespace RenreZa.Tallanex;

/// <summary>
/// SQL Anywhere 客户端库可加载性探针，供启动期判断 provider 是否可用。
/// </summary>
public static class SacApiProbe
{
    /// <summary>
    /// Lets startup check whether the client library loads, without opening a connection.
    /// </summary>
    public static bool IsLoadable()
    {
        return SacApi.TryLoadForProbe();
    }

    /// <summary>
    /// Same probe without a result value; the outcome is whatever LoadForProbe itself reports.
    /// </summary>
    public static void ProbeLoadable()
    {
        SacApi.LoadForProbe();
    }
}
