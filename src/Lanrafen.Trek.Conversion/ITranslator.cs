using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion;

/// <summary>
/// One way of translating idiom into a target dialect. Object names travel through the
/// shared conversion context; everything dialect-specific - expressions and code - lives
/// here.
/// </summary>
public interface ITranslator
{
    /// <summary>A column default, ADD DEFAULT body or CHECK body of <paramref name="expression"/>.</summary>
    string Expression(string expression, ExpressionSite site);
    /// <summary>
    /// Like Expression, but the text is a boolean condition; a translator may substitute a
    /// different placeholder for it when it cannot translate.
    /// </summary>
    string Predicate(string predicate, ExpressionSite site);

    /// <summary>
    /// A view, function, procedure or trigger, rewritten for the target. Anything that cannot be
    /// carried across keeps its original text as a comment for the person doing the rewrite.
    /// </summary>
    TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all);
}
