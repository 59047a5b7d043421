/*
 * Wraps one unit of agent work in a long-running task. A subclass puts the work in TaskExecute.
 * The constructor creates the task unstarted and sets the id and start time. TaskRun starts the
 * task, and TaskWait or TaskWaitAll block until it ends. The wrapper catches failures and stores
 * them in Exception instead of letting them escape, so callers read Exception after waiting.
 * Progress is exposed through read-only properties and can be attached under a caller's progress.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Galdezo.Logger;

using Galdezo.Agent.BLL;

using Task = System.Threading.Tasks.Task;
using Galdezo.API.Server.V2;
using Galdezo.Deploy;
using Galdezo.Rest;

namespace Galdezo.Agent
{
    public abstract class TaskHandler
    {
        // context of task.. the caller context
        private ZoneContext _context;

        // task source
        private readonly Task _task;

        // task name
        private readonly string _name;

        // progress for task
        protected readonly Progress progress = new Progress(1, null);

        // internal properties
        private DateTime _taskStart;
        private DateTime _taskEnd;
        private Guid _taskId;
        /// <summary>
        /// Holds the failure from the last run, or null after a successful TaskExecute.
        /// </summary>
        private Exception _exception;

        internal ZoneContext Context
        {
            get { return _context; }
            private set { _context = value; }
        }
        internal string Name
        {
            get { return this._name; }
        }
        internal string ProgressName
        {
            get { return this.progress.Name; }
        }
        internal string ProgressTitle
        {
            get { return Progress.Title(progress); }
        }
        internal string ProgressAction
        {
            get { return Progress.Action(progress); }
        }
        internal bool ProgressHide
        {
            get { return Progress.Hidden(progress); }
        }
        /// <summary>
        /// Set in the constructor, not when TaskRun starts the task, so it also covers any delay
        /// before starting.
        /// </summary>
        internal DateTime TaskStartTimeUtc
        {
            get { return _taskStart; }
            private set { _taskStart = value; }
        }
        internal DateTime TaskEndTimeUtc
        {
            get { return this._taskEnd; }
            private set { _taskEnd = value; }
        }
        internal Guid TaskId
        {
            get { return this._taskId; }
            private set { _taskId = value; }
        }
        internal Progress Progress
        {
            get { return this.progress; }
        }
        internal int ProgressPercentage
        {
            get { return this.progress.Percentage; }
        }
        internal Exception Exception
        {
            get { return this._exception; }
            set { this._exception = value; }
        }
        internal bool Completed
        {
            // Also true after a caught failure, so Exception must be checked to tell success from
            // failure.
            get { return this._task.IsCompleted; }
        }

        internal TaskHandler(ZoneContext context, Progress parentProgress = null)
        {
            this.TaskId = Guid.NewGuid();
            this.Context = context;
            this.Exception = null;

            // LongRunning hints the scheduler to give the work a dedicated thread. The task stays
            // unstarted until TaskRun, so a TaskWait without it blocks.
            this._task = new Task(this.TaskExecuteWrapper, TaskCreationOptions.LongRunning);
            this.TaskStartTimeUtc = DateTime.UtcNow;


            if (parentProgress != null)
            {
                // With no parent, this handler's progress stands alone.
                parentProgress.Child(progress);
            }

            // set task name based on class name
            _name = GetType().Name.ToLower();
        }
        internal void TaskRun()
        {
            this._task.Start();
        }
        internal void TaskWait()
        {
            this._task.Wait();
        }

        /// <summary>
        /// Waits with no timeout for every handler's task, so each one must have been started
        /// through TaskRun.
        /// </summary>
        internal static void TaskWaitAll(ICollection<TaskHandler> tasks)
        {
            Task[] array = new Task[tasks.Count];
            int index = 0;
            foreach (TaskHandler task in tasks)
            {
                array[index++] = task._task;
            }

            Task.WaitAll(array, System.Threading.Timeout.Infinite);
        }

        // wrapper which calls virtual task handler execution command
        private void TaskExecuteWrapper()
        {
            // Cleared only for a DeployException asking to exit or reboot, so those requests are
            // stored but not logged as errors.
            bool displayExceptions = true;

            // do/while(false) runs the body exactly once.
            do
            {
                try
                {
                    // execute handler
                    this.TaskExecute();

                    // successful
                    this.progress.Complete();

                    // we need to ignore progress failures if we succeed
                    this._exception = null;
                }
                catch (FaultException ex)
                {
                    // FaultException, DeployException and RestException are stored as thrown; any
                    // other exception becomes a GENERAL_EXCEPTION fault carrying its text.
                    this._exception = ex;
                }
                catch (DeployException ex)
                {
                    this._exception = ex;
                    if (ex.ResumeAction == ResumeAction.Exit || ex.ResumeAction == ResumeAction.Reboot)
                    {
                        displayExceptions = false;
                    }
                }
                catch (RestException ex)
                {
                    this._exception = ex;
                }
                catch (Exception ex)
                {
                    this._exception = new FaultException(FaultCode.GENERAL_EXCEPTION, ex.ToString());
                }

                // only display 'unhandled' exceptions... this implies reboot and logout etc requests are not treated as errors to be spammed and displayed on servers
                if (this._exception != null && displayExceptions)
                {
                    LogManager.Write(LogLevel.Error, _exception.ToString());
                }
            } while (false);

            // Reached after success and failure alike, because the catch-all above handles every
            // exception from TaskExecute.
            this.TaskEndTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Subclass work, run on the task's thread; anything it throws ends up in Exception rather
        /// than propagating to the caller.
        /// </summary>
        internal abstract void TaskExecute();
    }
}
