namespace ValneNo
{
    /// <summary>What a PLUS scale's parameter reply is shown as; set before the request goes out.</summary>
    public enum GetParameterType
    {
        GetAllSetting,
        GetTextSetting,
        GetScaleInfo
    }

    /// <summary>Key pages show all groups (GroupList entry 0) or the chosen group only.</summary>
    public enum GroupMode
    {
        All,
        Filter
    }

    /// <summary>
    /// Aclas is the 0 member: the hotkeymode field is never assigned, so SaveHotKey's Aclas branch
    /// is the one taken and the EnabelCAclas setting decides the flag passed to InsertSaveHotKeys.
    /// </summary>
    public enum HotKeyMode
    {
        Aclas,
        Normal
    }
}
