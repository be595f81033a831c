/*
 * Carries a string key as both the exception message and Key.
 */
namespace QuameRix.Core;

public sealed class ActionException : Exception
{
    public ActionException(string key) : base(key) { Key = key; }

    public string Key { get; }
}
