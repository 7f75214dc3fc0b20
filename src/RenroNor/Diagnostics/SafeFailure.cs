namespace RenroNor.Diagnostics
{
    /// <summary>
    /// Describes a failure for a log line. It runs inside catch blocks and
    /// where the logger itself may have failed, so it must never throw.
    /// </summary>
    internal static class SafeFailure
    {
        private const int MaximumLength = 300;

        /// <summary>
        /// "Type: message" on one line, without a stack trace. A wrapper from
        /// reflection or a type initialiser is skipped for the failure inside.
        /// </summary>
        public static string Brief(System.Exception failure)
        {
            try
            {
                if (failure == null)
                {
                    return "unknown failure";
                }
                while ((failure is System.Reflection.TargetInvocationException
                        || failure is System.TypeInitializationException)
                       && failure.InnerException != null)
                {
                    failure = failure.InnerException;
                }
                string message;
                try
                {
                    message = failure.Message;
                }
                catch (System.Exception)
                {
                    message = null;
                }
                string text = failure.GetType().Name;
                if (!string.IsNullOrEmpty(message))
                {
                    text += ": " + message.Replace("\r", " ").Replace("\n", " ").Trim().TrimEnd('.');
                }
                return text.Length > MaximumLength ? text.Substring(0, MaximumLength) + "..." : text;
            }
            catch (System.Exception)
            {
                return "unknown failure";
            }
        }
    }
}
