// Stand-in for nopCommerce's Nop.Services.ScheduleTasks.ScheduleTaskService: schedule tasks through the repository.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

public partial class ScheduleTaskService : IScheduleTaskService
{
    protected readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public virtual Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        return string.IsNullOrWhiteSpace(type)
            ? Task.FromResult<ScheduleTask>(null)
            : _taskRepository.Table.Where(task => task.Type == type).OrderByDescending(task => task.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns every stored task, disabled ones too, in id order. nopCommerce's service leaves out
    /// disabled tasks unless asked.
    /// </summary>
    public virtual async Task<IList<ScheduleTask>> GetAllTasksAsync()
    {
        return await _taskRepository.Table.OrderBy(task => task.Id).ToListAsync();
    }

    public virtual Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

    public virtual Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

    public virtual Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
}
