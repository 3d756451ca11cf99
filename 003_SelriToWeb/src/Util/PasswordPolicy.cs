namespace SelriTo.Web.Util;

/// <summary>The rule a new password must meet (the dashboard tells agents: at least 12 characters).</summary>
public static class PasswordPolicy
{
    public const int MinLength = 12;

    public static bool IsAcceptable(string? password, out string? error)
    {
        if (string.IsNullOrWhiteSpace(password) || password.Length < MinLength)
        {
            error = $"Password must be at least {MinLength} characters.";
            return false;
        }
        error = null;
        return true;
    }
}
