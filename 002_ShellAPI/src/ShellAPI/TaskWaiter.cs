/*
 * Blocks the calling thread, polling the task once a second until it is neither pending nor
 * running. Unless it completed, it throws a SystemException carrying the result's Message, or else
 * the state name.
 */
using Galdezo.API.Agent.V3;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.ShellAPI.Enums;
using System;
using System.Threading;

static class TaskWaiter
{
    internal static void WaitForTask(Guid taskId)
    {
        Task task;

        while ((task = ServiceClient.Service.Tasks.Get(taskId)).State == TaskState.Pending || task.State == TaskState.Running)
        {
            Thread.Sleep(1000);
        }

        if (task.Result == null && task.State == TaskState.Completed)
        {
            return;
        }

        if (task.State != TaskState.Completed)
        {
            throw new SystemException(task.Result?[Messages.Message].ToString() ?? task.State.ToString());
        }
    }
}
