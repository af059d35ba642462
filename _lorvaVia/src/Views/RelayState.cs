namespace _lorvaVia.Views
{
    /// <summary>
    /// What a relay image shows: closed while charging or discharging is allowed.
    /// </summary>
    public enum RelayState
    {
        Open,
        ForceOpen,
        Closed
    }
}
