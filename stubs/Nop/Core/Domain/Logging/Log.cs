// Stand-in for nopCommerce's Nop.Core.Domain.Logging.Log: one entry of the system log (written by the logger stand-in).
using System;
using LinqToDB.Mapping;

namespace Nop.Core.Domain.Logging;

public partial class Log : BaseEntity
{
    public int LogLevelId { get; set; }
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    [NotColumn]
    public LogLevel LogLevel
    {
        get => (LogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}

public enum LogLevel
{
    Warning = 30,
    Error = 40
}
