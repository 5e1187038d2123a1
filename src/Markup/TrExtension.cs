using Avalonia.Data;
using Avalonia.Data.Converters;
using Tanuki.Services;

namespace Tanuki.Markup;

/// <summary>
/// {tr:Tr Key}: the text of Localizer.Instance[Key], following a language change. It binds to
/// Localizer.Language, which Avalonia refreshes (it doesn't refresh indexers on "Item[]").
/// </summary>
public sealed class TrExtension
{
    public TrExtension(string key) => Key = key;

    public string Key { get; set; }

    public IBinding ProvideValue(IServiceProvider serviceProvider) => new Binding(nameof(Localizer.Language))
    {
        Source = Localizer.Instance,
        Mode = BindingMode.OneWay,
        Converter = new FuncValueConverter<string?, string>(_ => Localizer.Instance[Key])
    };
}
