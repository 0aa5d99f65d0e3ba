// Stand-in for nopCommerce's validator base and its localized-message helper.
using System.Threading.Tasks;
using FluentValidation;

namespace Nop.Web.Framework.Validators;

public abstract partial class BaseNopValidator<TModel> : AbstractValidator<TModel>
{
}

public static class ValidatorExtensions
{
    /// <summary>Uses the awaited text (e.g. a locale resource) as the rule's error message</summary>
    public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule,
        Task<string> errorMessage)
    {
        return rule.WithMessage(_ => errorMessage.GetAwaiter().GetResult());
    }
}
