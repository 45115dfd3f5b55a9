/*
 * Builds the object literal of an Alpine.js x-data attribute, one property at a time, in the order
 * added: strings quoted and escaped, booleans as true/false, methods and anything else written as
 * given.
 */
using System.Text;

namespace Lorvivio.UI.Core;

public class AlpineDataBuilder
{
    private readonly List<string> _properties = new();

    public AlpineDataBuilder AddRawProperty(string name, string script)
    {
        _properties.Add($"{name}: {script}");
        return this;
    }

    public AlpineDataBuilder AddProperty(string name, object value) => AddRawProperty(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "null");

    public AlpineDataBuilder AddStringProperty(string name, string value) =>
        AddRawProperty(name, $"'{System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(value)}'");

    /// <summary>
    /// A method, getter or other member written out as its source, e.g. "open() { this.x = 1; }".
    /// </summary>
    public AlpineDataBuilder AddMethod(string source)
    {
        _properties.Add(source);
        return this;
    }

    public AlpineDataBuilder AddBooleanProperty(string name, bool value) => AddRawProperty(name, value ? "true" : "false");

    public string Build() => new StringBuilder("{ ").AppendJoin(", ", _properties).Append(" }").ToString();
}
