/*
 * Wraps a delegate so that any exception is logged under an operation name. OrLog swallows the
 * exception and returns a fallback value or nothing, while OrThrow rethrows it.
 */
using System;

namespace Fennetec.Addin.SW.Interop
{
    public static class Attempt
    {
        public static T OrLog<T>(string opName, T onError, Func<T> body)
        {
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                Log.Error(opName + " failed: " + ex.Message);
                return onError;
            }
        }

        public static void OrLog(string opName, Action body)
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                Log.Error(opName + " failed: " + ex.Message);
            }
        }

        public static T OrThrow<T>(string opName, Func<T> body)
        {
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                Log.Error(opName + " failed: " + ex.Message);
                // The caught exception becomes InnerException and its message is repeated, so
                // callers see both the operation name and the cause.
                throw new InvalidOperationException(opName + " failed: " + ex.Message, ex);
            }
        }
    }
}
