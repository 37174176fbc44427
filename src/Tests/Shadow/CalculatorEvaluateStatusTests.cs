/*
 * Checks that the evaluation-status check reads a double as 64 raw bits and succeeds only when the
 * low 32-bit word equals 1, whatever the upper word holds. Each case builds its input with Packed,
 * so the intended words are exact.
 */
using System;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Shadow;

/// <summary>
/// <see cref="Calculator.EvaluateSucceeded"/> reads the low word of the
/// Evaluate status bits, never the IEEE double of those bits.
/// </summary>
[TestFixture]
public class CalculatorEvaluateStatusTests
{
    /// <summary>Packs an upper and a lower word into the bits of a double.</summary>
    private static double Packed(long upper, long lower)
    {
        // The shift moves upper into bits 32 to 63. Lower must lie in 0 to 2^32−1 or it overwrites
        // the upper word. For example, Packed(7, 1) gives the bits 0x0000000700000001.
        return BitConverter.Int64BitsToDouble((upper << 32) | lower);
    }

    [Test]
    public void EvaluateSucceeded_LowerWordOne_IsSuccess()
    {
        // Low word == 1 — a solved expression.
        Assert.That(Calculator.EvaluateSucceeded(Packed(0, 1)), Is.True);
    }

    [Test]
    public void EvaluateSucceeded_IgnoresTheUpperWord()
    {
        // Only the low word decides success.
        Assert.That(Calculator.EvaluateSucceeded(Packed(7, 1)), Is.True);
    }

    [Test]
    public void EvaluateSucceeded_LowerWordZero_IsFailure()
    {
        // Low word == 0 — a failed evaluation.
        Assert.That(Calculator.EvaluateSucceeded(Packed(1, 0)), Is.False);
    }

    /// <summary>
    /// The double 1.0 is neither NaN nor zero, yet its low word is zero, so its
    /// bits must read as a failure.
    /// </summary>
    [Test]
    public void EvaluateSucceeded_ReadsBitsNotTheNumber()
    {
        // Under IEEE 754, 1.0 has the bits 0x3FF0000000000000.
        Assert.That(Calculator.EvaluateSucceeded(1d), Is.False);
    }
}
