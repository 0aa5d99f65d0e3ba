using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Shared base of the migrators that bring WordPress content into nopCommerce topics.
/// </summary>
public abstract class TopicMigratorBase : EntityMigratorBase
{
    protected readonly IRepository<Topic> _topicRepository;
    protected readonly ITopicService _topicService;
    protected readonly ITopicTemplateService _topicTemplateService;

    protected TopicMigratorBase(MigrationServices services, IRepository<Topic> topicRepository, ITopicService topicService,
        ITopicTemplateService topicTemplateService) : base(services)
    {
        _topicRepository = topicRepository;
        _topicService = topicService;
        _topicTemplateService = topicTemplateService;
    }

    protected async Task<Topic> GetTopicBySystemNameAsync(string systemName) =>
        await _topicRepository.Table.Where(topic => topic.SystemName == systemName).OrderBy(topic => topic.Id).FirstOrDefaultAsync();

    /// <summary>
    /// Gets the topic of a system name when no migration map points at it yet.
    /// </summary>
    protected async Task<Topic> GetUnmappedTopicAsync(string systemName)
    {
        var topic = await GetTopicBySystemNameAsync(systemName);

        return topic == null || await _services.MapService.IsMappedAsync(nameof(Topic), topic.Id) ? null : topic;
    }

    /// <summary>
    /// Gets the system name, numbered when another topic already has it.
    /// </summary>
    protected async Task<string> GetUniqueSystemNameAsync(string systemName)
    {
        var name = systemName;
        for (var number = 2; await _topicRepository.Table.AnyAsync(topic => topic.SystemName == name); number++)
            name = $"{systemName}-{number}";

        return name;
    }

    /// <summary>
    /// Gets the template of the settings, or the first template when they leave it to the plug-in.
    /// </summary>
    protected async Task<int> GetTopicTemplateIdAsync(MigrationContext context) =>
        context.Settings.TopicTemplateId > 0
            ? context.Settings.TopicTemplateId
            : await context.GetOrAddAsync("topicTemplateId", async () => (await _topicTemplateService.GetAllTopicTemplatesAsync()).FirstOrDefault()?.Id ?? 0);
}
