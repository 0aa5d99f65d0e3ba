// Stand-in for nopCommerce's Nop.Services.ScheduleTasks.IScheduleTask: a task class the host runs by its type name.
using System.Threading.Tasks;

namespace Nop.Services.ScheduleTasks;

public partial interface IScheduleTask
{
    Task ExecuteAsync();
}
