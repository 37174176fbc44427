/*
 * Intercepts calls made on a sketch proxy and answers each with an exception instead of a result,
 * so sketch conversion can be tested for how it handles failure.
 */
using NUnit.Framework;
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        /// <summary>
        /// Sketch stand-in whose <c>GetSketchPoints2</c> call fails; any other
        /// call is reported as unexpected.
        /// </summary>
        private sealed partial class ThrowingSketch : RealProxy
        {
            public override IMessage Invoke(IMessage msg)
            {
                // Method calls on the transparent proxy reach Invoke as call messages, which carry
                // the called method's name.
                var call = (IMethodCallMessage)msg;
                Exception failure;
                if (call.MethodName == "GetSketchPoints2")
                {
                    failure = new InvalidOperationException("The sketch fails on purpose");
                }
                else
                {
                    failure = new NotSupportedException("Unexpected sketch call " + call.MethodName);
                }
                // A ReturnMessage holding an exception makes the proxy throw it at the caller.
                return new ReturnMessage(failure, call);
            }
        }
    }
}
