/// <summary>
/// Holds constant strings for the helper: product name, description, install script file name, and
/// a message sending the user back to the lab page.
/// </summary>
internal static class Cfg {
    public const string Product     = "priviTia Helper";
    public const string Description = "Lets priviTia run lab devices on this computer, only after you click Allow.";
    public const string ScriptName  = "install-helper.ps1";
    public const string Done        = "Go back to the priviTia lab page. Nothing is lent until you click Allow.";
}
