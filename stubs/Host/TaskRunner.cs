// Stand-in for nopCommerce's task runner: runs each enabled schedule task on its period, resolving the task class by its type name.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.ScheduleTasks;

namespace Nop.Web;

public class TaskRunner : BackgroundService
{
    private static readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(10);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TaskRunner> _logger;

    public TaskRunner(IServiceScopeFactory scopeFactory, ILogger<TaskRunner> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Finds a task class by its full type name among the loaded assemblies
    /// </summary>
    public static Type ResolveTaskType(string typeName) =>
        AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).FirstOrDefault(type => type != null);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Tasks are polled in-process every 10 seconds; nopCommerce runs each task on its own
            // timer.
            await Task.Delay(_pollInterval, stoppingToken);

            using var scope = _scopeFactory.CreateScope();
            var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
            foreach (var task in await taskService.GetAllTasksAsync())
            {
                var lastStartUtc = task.LastStartUtc ?? task.LastEnabledUtc ?? DateTime.MinValue;
                if (task.Enabled && lastStartUtc.AddSeconds(task.Seconds) <= DateTime.UtcNow)
                    await RunAsync(scope.ServiceProvider, taskService, task);
            }
        }
    }

    private async Task RunAsync(IServiceProvider services, IScheduleTaskService taskService, ScheduleTask task)
    {
        // Only LastStartUtc is saved; LastEndUtc and LastSuccessUtc, which nopCommerce also sets,
        // are left as they are.
        task.LastStartUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
        try
        {
            var type = ResolveTaskType(task.Type) ?? throw new InvalidOperationException($"Type '{task.Type}' of task '{task.Name}' cannot be found.");
            await ((IScheduleTask)ActivatorUtilities.CreateInstance(services, type)).ExecuteAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Schedule task '{Name}' failed", task.Name);
            if (task.StopOnError)
            {
                task.Enabled = false;
                await taskService.UpdateTaskAsync(task);
            }
        }
    }
}
