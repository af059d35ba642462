namespace _lanbeTor
{
    /// <summary>
    /// Platform choices for the BLE connection.
    /// </summary>
    public static class AndroidConfig
    {
        /// <summary>
        /// GATT connects are posted to the main thread, where Android runs them most reliably.
        /// </summary>
        public static ConnectionThread SuggestedConnectionThread => ConnectionThread.MainThread;
    }
}
