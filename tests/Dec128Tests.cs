/*
 * Checks Dec128 decimal arithmetic against exact strings and CLR values. Division rounds to 34
 * significant digits, Round is half-even by default with an away-from-zero option, integer casts
 * truncate toward zero and throw OverflowException outside the target range, and comparison is
 * numeric whatever the scale. The culture switch in the first test runs ToDecimal and the double
 * cast under a comma-decimal culture, so those conversions must not depend on the thread's number
 * format.
 */
using System;
using Telsalin;
using Xunit;

// Job 21: Telsalin.Dec128, decimal128 arithmetic, comparison, rounding and conversion.
public class Dec128Tests
{
    /// <summary>
    /// D builds from a decimal, so literals such as 2.5m keep their exact digits; the double
    /// constructor is used only where binary values such as 0.1 are the point.
    /// </summary>
    static Dec128 D(decimal m) { return new Dec128(m); }

    [Fact]
    public void ArithmeticRoundingAndConversionsWork()
    {
        Assert.Equal("0." + new string('3', 34), (D(1) / D(3)).ToString());
        // 0.1 and 0.2 arrive as doubles, yet their sum equals Dec128(0.3), so the double
        // constructor does not carry the binary error into the sum.
        Assert.True(new Dec128(0.1) + new Dec128(0.2) == new Dec128(0.3));
        Assert.Equal("1", (D(10) % D(3)).ToString());
        Assert.Equal("2", Dec128.Round(D(2.5m)).ToString());
        Assert.Equal("3", Dec128.Round(D(2.5m), 0, MidpointRounding.AwayFromZero).ToString());
        // 1e20 is far above int.MaxValue (2147483647), so the narrowing cast must throw rather
        // than wrap.
        Assert.Throws<OverflowException>(() => (int)new Dec128(1e20));
        Assert.Equal(1.25m, D(1.25m).ToDecimal(null));
        Assert.Equal(0.1, (double)new Dec128(0.1));
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(-12.5m, D(-12.5m).ToDecimal(null)); Assert.Equal(1.5, (double)D(1.5m)); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void RoundingIsHalfEvenUnlessAwayFromZeroIsAsked()
    {
        Assert.Equal("-2", Dec128.Round(D(-2.5m)).ToString());
        Assert.Equal("-3", Dec128.Round(D(-2.5m), MidpointRounding.AwayFromZero).ToString());
        Assert.Equal("4", Dec128.Round(D(3.5m)).ToString());
        Assert.Equal("1.12", Dec128.Round(D(1.125m), 2).ToString());
        Assert.Equal("-1.13", Dec128.Round(D(-1.125m), 2, MidpointRounding.AwayFromZero).ToString());
        Assert.Equal("1.1251", Dec128.Round(D(1.1251m), 5).ToString());
        // 1.5 x (10^33 + 3) = 1500...004.5: a tie at the 35th digit stays on the even 4
        Dec128 big = D(1e28m) * D(100000) + D(3);
        Assert.Equal("1500000000000000000000000000000004", (big * D(1.5m)).ToString());
        // -2/3 gives 33 sixes and a 7: the 34th digit rounds up because the dropped digits are
        // 666…, and the sign applies to the whole result.
        Assert.Equal("-0." + new string('6', 33) + "7", (D(-2) / D(3)).ToString());
        // An exact quotient keeps no padding: 1/4 prints as 0.25, not as 34 digits.
        Assert.Equal("0.25", (D(1) / D(4)).ToString());
    }

    [Fact]
    public void IntegerConversionsTruncateAndOverflowOnBothSides()
    {
        Assert.Equal(int.MaxValue, (int)D(2147483647.9m));
        Assert.Equal(int.MinValue, (int)D(-2147483648.9m));
        Assert.Throws<OverflowException>(() => (int)D(2147483648m));
        Assert.Throws<OverflowException>(() => (int)D(-2147483649m));
        // -0.9 truncates toward zero to 0, which fits in a byte, while -1 does not and throws.
        Assert.Equal(0, (byte)D(-0.9m));
        Assert.Throws<OverflowException>(() => (byte)D(-1));
    }

    [Fact]
    public void ComparisonIsNumericAcrossScalesAndSigns()
    {
        Assert.True(D(1.0m) == D(1.00m));
        Assert.True(D(1.0m).Equals((object)D(1.00m)));
        Assert.True(D(-0.1m) > D(-0.2m));
        Assert.True(D(-1) < D(0.5m));
        // The two values differ by only 0.1 at twenty digits, so the comparison must use the full
        // digits.
        Assert.True(new Dec128(1e20) > D(99999999999999999999.9m));
        Assert.True(D(0.10m) <= D(0.1m) && D(0.10m) >= D(0.1m));
        Assert.Equal(-1, Math.Sign(D(2).CompareTo((object)D(10))));
    }
}
