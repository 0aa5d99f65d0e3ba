// Stand-in for nopCommerce's topic and topic template services: content pages and their templates, stored through repositories.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace Nop.Services.Topics;

public partial interface ITopicService
{
    Task<Topic> GetTopicByIdAsync(int topicId);
    Task InsertTopicAsync(Topic topic);
    Task UpdateTopicAsync(Topic topic);
}

public partial interface ITopicTemplateService
{
    Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync();
}

public partial class TopicService : ITopicService
{
    protected readonly IRepository<Topic> _topicRepository;

    public TopicService(IRepository<Topic> topicRepository)
    {
        _topicRepository = topicRepository;
    }

    public virtual Task<Topic> GetTopicByIdAsync(int topicId) => _topicRepository.GetByIdAsync(topicId);

    public virtual Task InsertTopicAsync(Topic topic) => _topicRepository.InsertAsync(topic);

    public virtual Task UpdateTopicAsync(Topic topic) => _topicRepository.UpdateAsync(topic);
}

public partial class TopicTemplateService : ITopicTemplateService
{
    protected readonly IRepository<TopicTemplate> _topicTemplateRepository;

    public TopicTemplateService(IRepository<TopicTemplate> topicTemplateRepository)
    {
        _topicTemplateRepository = topicTemplateRepository;
    }

    /// <summary>
    /// Orders the templates by id only. nopCommerce's service orders them by display order.
    /// </summary>
    public virtual async Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync() =>
        await _topicTemplateRepository.Table.OrderBy(t => t.Id).ToListAsync();
}
