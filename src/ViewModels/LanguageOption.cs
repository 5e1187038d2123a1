/*
 * Pairs a language code with a display name, which ToString returns.
 */
namespace Tanuki.ViewModels;

public sealed record LanguageOption(string Code, string Name)
{
    public override string ToString() => Name;
}
