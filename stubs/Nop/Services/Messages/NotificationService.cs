// Stand-in for nopCommerce's notification service: messages for the next page the admin sees, kept in TempData
// (key NotificationService.TempDataKey, a JSON list of NotifyData) and shown by the host's layout.
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace Nop.Services.Messages;

public partial interface INotificationService
{
    void SuccessNotification(string message, bool encode = true, int timeout = 0);
    void WarningNotification(string message, bool encode = true, int timeout = 0);
    /// <summary>
    /// nopCommerce also has ErrorNotificationAsync, which takes an exception and can log it; this
    /// stub has only the string forms.
    /// </summary>
    void ErrorNotification(string message, bool encode = true, int timeout = 0);
}

public enum NotifyType
{
    Success,
    Warning,
    Error
}

/// <summary>One notification; Message is ready to write as HTML; Timeout in milliseconds, 0 = until closed</summary>
public partial record NotifyData(NotifyType Type, string Message, int Timeout);

public partial class NotificationService : INotificationService
{
    public const string TempDataKey = "nop.notifications";

    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    protected virtual void PrepareTempData(NotifyType type, string message, bool encode, int timeout)
    {
        var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
        var messages = tempData.Peek(TempDataKey) is string json
            ? JsonConvert.DeserializeObject<List<NotifyData>>(json)
            : new List<NotifyData>();

        messages.Add(new NotifyData(type, encode ? WebUtility.HtmlEncode(message) : message, timeout));
        tempData[TempDataKey] = JsonConvert.SerializeObject(messages);
    }

    public virtual void SuccessNotification(string message, bool encode = true, int timeout = 0) =>
        PrepareTempData(NotifyType.Success, message, encode, timeout);

    public virtual void WarningNotification(string message, bool encode = true, int timeout = 0) =>
        PrepareTempData(NotifyType.Warning, message, encode, timeout);

    public virtual void ErrorNotification(string message, bool encode = true, int timeout = 0) =>
        PrepareTempData(NotifyType.Error, message, encode, timeout);
}
