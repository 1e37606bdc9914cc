/*
 * Tests ByRef.Value, which converts what it is given to the declared type or copies it into an
 * existing array, and ByRef.ToStringVector.
 */
using System;
using Telsalin;
using Xunit;

// Job 22: Telsalin.ByRef, the by-reference values that .NET methods fill for APL.
public class ByRefTests
{
    [Fact]
    public void ValueTakesItsDeclaredTypeAndUpdatesArraysInPlace()
    {
        ByRef r = new ByRef(0, typeof(int));
        r.Value = "42";
        Assert.Equal(42, r.Value);
        Assert.Throws<ByRefException>(() => r.Value = "forty-two");

        int[] original = { 1, 2, 3 };
        // Assigning copies into the wrapped array, so original itself changes; an array of another
        // length throws instead.
        ByRef a = new ByRef(original, 4);
        a.Value = new int[] { 7, 8, 9 };
        Assert.Equal(new[] { 7, 8, 9 }, original);
        Assert.Throws<ByRefException>(() => a.Value = new int[] { 1, 2, 3, 4 });
    }

    [Fact]
    public void ToStringVectorGivesTheStringsOfAnArrayOrOne()
    {
        Assert.Equal(new[] { "a", "bc" }, ByRef.ToStringVector(new object[] { "a", "bc" }));
        Assert.Equal(new[] { "one" }, ByRef.ToStringVector("one"));
    }
}
