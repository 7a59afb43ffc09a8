namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// Assertion helpers exposed to tests as the <c>Assert</c> object.  Each
/// method throws <see cref="AssertionException"/> on failure, which the
/// runner reports without exposing a stack trace.
/// </summary>
public sealed class AssertContext
{
    /// <summary>
    /// Asserts that two values are equal; throws <see cref="AssertionException"/> otherwise.
    /// </summary>
    public void AreEqual<T>(T expected, T actual, string? message = null)
    {
        // Uses default equality, so reference types without an Equals override compare by
        // reference.
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
            Fail(message ?? $"Expected: <{expected}> but was: <{actual}>");
    }

    /// <summary>
    /// Asserts that two values are <b>not</b> equal; throws <see cref="AssertionException"/> otherwise.
    /// </summary>
    public void AreNotEqual<T>(T notExpected, T actual, string? message = null)
    {
        if (EqualityComparer<T>.Default.Equals(notExpected, actual))
            Fail(message ?? $"Expected values to differ but both were: <{actual}>");
    }

    /// <summary>
    /// Asserts that <paramref name="condition"/> is true; throws <see cref="AssertionException"/> otherwise.
    /// </summary>
    public void IsTrue(bool condition, string? message = null)
    {
        if (!condition)
            Fail(message ?? "Expected true but was false.");
    }

    public void IsFalse(bool condition, string? message = null)
    {
        if (condition)
            Fail(message ?? "Expected false but was true.");
    }

    public void IsNull(object? value, string? message = null)
    {
        if (value is not null)
            Fail(message ?? $"Expected null but was: <{value}>");
    }

    public void IsNotNull(object? value, string? message = null)
    {
        if (value is null)
            Fail(message ?? "Expected a non-null value but was null.");
    }

    public void Contains(string expected, string actual, string? message = null)
    {
        // Ordinal and case-sensitive: "OK" is not found in "ok". A null actual throws
        // NullReferenceException rather than AssertionException.
        if (!actual.Contains(expected, StringComparison.Ordinal))
            Fail(message ?? $"Expected <{actual}> to contain <{expected}>.");
    }

    /// <summary>
    /// Unconditionally fails the current test with the given message.
    /// </summary>
    public void Fail(string? message = null)
        => throw new AssertionException(message ?? "Test failed.");

    /// <summary>
    /// Marks the current test as inconclusive — neither passed nor failed.
    /// The runner counts it separately from OK and FAILED.
    /// </summary>
    public void Inconclusive(string? message = null)
        => throw new InconclusiveException(message ?? "Test marked as inconclusive.");
}
