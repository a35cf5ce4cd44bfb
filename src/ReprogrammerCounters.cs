/// <summary>
/// Holds one static dictionary of string keys to integer values, null until assigned.
/// </summary>
internal class ReprogrammerCounters
{
    internal static System.Collections.Generic.Dictionary<string, int> Values;
}
