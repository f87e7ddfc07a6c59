/*
 * Declares a task whose single Run method receives a string-to-string dictionary of body values.
 */
using System.Collections.Generic;

namespace RalreVel.Core.DependencyInjection.Task
{
    public interface IScheduleTask
    {
        void Run(Dictionary<string, string> bodyDict);
    }
}
