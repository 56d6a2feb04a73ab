namespace Weldera.EPC.Utilities.Validation
{
    /// <summary>
    /// Checks that throw an AssertException when a value is not what the caller expects.
    /// </summary>
    public static class Assert
    {
        public static void IsNotNull(object value, string message = null)
        {
            if (value == null)
            {
                throw new AssertException(message);
            }
        }

        public static T CastNotNull<T>(object value, string message) where T : class
        {
            T result = value as T;
            IsNotNull(result, message);
            return result;
        }
    }
}
