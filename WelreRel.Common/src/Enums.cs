namespace WelreRel.Common.Enums
{
    /// <summary>
    /// Device states by their fixed ids.
    /// </summary>
    public enum DeviceState
    {
        Off = 1,
        On = 2
    }

    /// <summary>
    /// Dim levels, in percent.
    /// </summary>
    public enum Dim
    {
        Max = 100
    }
}
