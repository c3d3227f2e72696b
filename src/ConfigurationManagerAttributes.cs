/// <summary>
/// Hints for a settings window on how to show a config entry; passed as a tag of its
/// ConfigDescription. Members left null keep the window's defaults.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public string DispName;
    public bool? ShowRangeAsPercent;
}
