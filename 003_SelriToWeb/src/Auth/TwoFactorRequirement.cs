namespace SelriTo.Web.Auth;

/// <summary>
/// Whether SelriTo requires a second step after Google sign-in.
/// </summary>
public enum TwoFactorRequirement
{
    /// <summary>
    /// Off means Google sign-in alone completes login; Admins limits the second step to
    /// administrators.
    /// </summary>
    Off,
    Admins,
    Everyone
}
