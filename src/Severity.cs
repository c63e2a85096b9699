namespace DiagLayer
{
    // Ordered by weight, so CompatBridge's 0, 1 and 2 map onto these in order.
    internal enum Severity
    {
        Info,
        Warning,
        Problem
    }
}
