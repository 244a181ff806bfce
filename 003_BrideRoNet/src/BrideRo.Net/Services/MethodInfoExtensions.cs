/*
 * Treats a method as asynchronous only when it returns Task or Task<T>. ValueTask, void and other
 * awaitable return types count as not asynchronous.
 */
using System.Reflection;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;

namespace BrideRo.Net.Services
{
    internal static class MethodInfoExtensions
    {
        public static bool IsAsync(this MethodInfo method)
        {
            return method.ReturnType == typeof(Task) ||
                   (method.ReturnType.IsGenericType &&
                    method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>));
        }
    }
}
