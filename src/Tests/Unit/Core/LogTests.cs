/*
 * Calls each Log level once, including Error with an exception, and requires that none of these
 * calls throws under the logging setup of the test run.
 */
using System;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Unit.Core
{
    [TestFixture]
    public class LogTests
    {
        [Test]
        public void Info_DoesNotThrow()
        {
            Assert.DoesNotThrow(() => Log.Info("Test message"));
        }

        [Test]
        public void Debug_DoesNotThrow()
        {
            Assert.DoesNotThrow(() => Log.Debug("Debug message"));
        }

        [Test]
        public void Warn_DoesNotThrow()
        {
            Assert.DoesNotThrow(() => Log.Warn("Warning message"));
        }

        [Test]
        public void Error_DoesNotThrow()
        {
            Assert.DoesNotThrow(() => Log.Error("Error message"));
        }

        [Test]
        public void Error_WithException_DoesNotThrow()
        {
            var ex = new Exception("Test exception");
            // The exception is created but never thrown, so it has no stack trace when it is
            // logged.
            Assert.DoesNotThrow(() => Log.Error(ex, "Error with exception"));
        }
    }
}
