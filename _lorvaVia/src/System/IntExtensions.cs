                                                        /*
                                                         * IsValid reports false only for int.MinValue, the
                                                         * missing-value marker.
                                                         */
                                                        namespace System
{
    public static class IntExtensions
    {
        public static bool IsValid(this int value)
        {
            return value != int.MinValue;
        }
    }
}
