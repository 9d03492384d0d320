// Stand-in for nopCommerce (Nop.Services.Messages): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Services.Messages;

/// <summary>
/// A message token: %Key% in a template is replaced by Value
/// </summary>
public class Token
{
    public Token(string key, object value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }

    public object Value { get; }
}
