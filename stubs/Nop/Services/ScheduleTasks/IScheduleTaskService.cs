// Stand-in for nopCommerce's Nop.Services.ScheduleTasks.IScheduleTaskService: stored schedule tasks.
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.ScheduleTasks;

namespace Nop.Services.ScheduleTasks;

public partial interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    /// <summary>
    /// Has no showHidden flag, unlike nopCommerce's interface.
    /// </summary>
    Task<IList<ScheduleTask>> GetAllTasksAsync();

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}
