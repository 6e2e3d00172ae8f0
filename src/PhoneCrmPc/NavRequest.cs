namespace PhoneCrmPc;

/// <summary>
/// A request handed to the Contacts screen before navigating to it (from App or the dashboard).
/// The Contacts screen reads it once on arrival and clears it.
/// </summary>
public static class NavRequest
{
    /// <summary>The contact to open.</summary>
    public static string? ContactId { get; set; }
    /// <summary>Content captured from LinkedIn for the "Add from LinkedIn" panel.</summary>
    public static string? LinkedInText { get; set; }
    /// <summary>The contact name guessed from the page title.</summary>
    public static string? LinkedInHint { get; set; }
    /// <summary>Open the LinkedIn panel on arrival.</summary>
    public static bool LinkedInOnOpen { get; set; }
}
