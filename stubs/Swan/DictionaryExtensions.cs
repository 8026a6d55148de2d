// Stand-in for Swan (not served here): the one extension the agent uses.
namespace Swan;

public static class DictionaryExtensions
{
    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue defaultValue = default) =>
        dict.TryGetValue(key, out var value) ? value : defaultValue;
}
