// Stand-in for nopCommerce's Nop.Core.CommonHelper: small string helpers.
using System.Net.Mail;

namespace Nop.Core;

public static partial class CommonHelper
{
    /// <summary>Cuts a string to at most maxLength characters, ending it with postfix when cut; null stays null</summary>
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        var postfixLength = postfix?.Length ?? 0;
        if (postfixLength >= maxLength)
            return str[..maxLength];

        return str[..(maxLength - postfixLength)] + postfix;
    }

    /// <summary>Whether the text is a single plain e-mail address</summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        email = email.Trim();

        return MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.');
    }
}
