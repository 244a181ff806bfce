/*
 * Returns the machine's current local date and time as a success result, ignoring the work root
 * and parameters.
 */
using BrideRo.Net.Models;

using System;

namespace BrideRo.Net.ApiMethods
{
    [ApiMethod("DateTime", Description = "Get current date time", Module = "System")]
    public class DateTimeApiMethod : ApiMethodBase
    {
        public override object Execute(string? workroot, object? parameters)
        {
            var retDTime = DateTime.Now;

            return SuccessResult(retDTime);
        }
    }
}
