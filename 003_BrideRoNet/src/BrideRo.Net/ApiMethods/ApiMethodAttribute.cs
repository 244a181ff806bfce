namespace BrideRo.Net.ApiMethods;

/// <summary>
/// API方法特性 - 用于自动注册方法
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class ApiMethodAttribute : Attribute
{
    /// <summary>
    /// 方法名（如 file.upload）
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 方法描述
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// 方法版本
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// 所属模块
    /// </summary>
    public string Module { get; set; }

    public ApiMethodAttribute() { }

    /// <summary>
    /// Positional form, e.g. [ApiMethod("file.upload")], sets only Name; Description, Version and
    /// Module stay null unless given as named arguments.
    /// </summary>
    public ApiMethodAttribute(string name)
    {
        Name = name;
    }
}
