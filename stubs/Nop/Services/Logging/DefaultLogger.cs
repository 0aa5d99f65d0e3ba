// Stand-in for nopCommerce's logger: warnings and errors stored as Log rows through a repository.
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public partial interface ILogger
{
    Task WarningAsync(string message, Exception exception = null);
    Task ErrorAsync(string message, Exception exception = null);
}

public partial class DefaultLogger : ILogger
{
    protected readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    /// <summary>
    /// Only level, messages and time are stored here, while nopCommerce's logger also records the
    /// customer, IP address, page URL and referrer URL.
    /// </summary>
    protected virtual Task InsertLogAsync(LogLevel logLevel, string message, Exception exception) =>
        _logRepository.InsertAsync(new Log
        {
            LogLevel = logLevel,
            ShortMessage = message,
            FullMessage = exception?.ToString() ?? string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        });

    public virtual Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Warning, message, exception);

    public virtual Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Error, message, exception);
}
