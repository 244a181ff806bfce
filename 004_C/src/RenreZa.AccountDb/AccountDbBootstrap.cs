using System;

namespace RenreZa.AccountDb;

/// <summary>Ensures the native bundle for <b>Microsoft.Data.Sqlite</b> is registered.</summary>
public static class AccountDbBootstrap
{
    public static void EnsureInitialized()
    {
        Bootstrap.Invoke();
    }

    /// <summary>
    /// Assignable, so the native initialization step can be replaced.
    /// </summary>
    public static Action Bootstrap = () =>
    {
        SQLitePCL.Batteries_V2.Init();
    };
}
