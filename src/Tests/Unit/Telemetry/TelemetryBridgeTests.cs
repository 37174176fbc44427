/*
 * Logs a line carrying a fresh GUID marker, then checks that ReadLatestLogTail returns text
 * containing it, so the tail includes writes just made.
 */
using System;
using Fennetec.Addin.SW.Telemetry;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Unit.Telemetry {
  [TestFixture]
  public class TelemetryBridgeTests {
    [Test]
    public void ReadLatestLogTail_HoldsLineJustLogged() {
      var marker = Guid.NewGuid().ToString();
      Log.Info("ReadLatestLogTail marker " + marker);

      Assert.That(TelemetryBridge.ReadLatestLogTail(), Does.Contain(marker));
    }
  }
}
