using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Capture.Build;

/// <summary>
/// netstandard2.0 / net48 には [GeneratedRegex] の生成器がないため、属性と、
/// 部分メソッドの実装（パターンから作る Regex を一度だけ生成して返す）を出力する。
/// </summary>
[Generator]
public sealed class RegexGenerator : IIncrementalGenerator
{
    private const string AttributeName = "System.Text.RegularExpressions.GeneratedRegexAttribute";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        context.RegisterPostInitializationOutput(c => c.AddSource("GeneratedRegexAttribute.g.cs",
            "#nullable enable\nnamespace System.Text.RegularExpressions;\n" +
            "[System.AttributeUsage(System.AttributeTargets.Method)]\n" +
            "internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : System.Attribute\n" +
            "{\n    public string Pattern { get; } = pattern;\n    public RegexOptions Options { get; } = options;\n}\n"));

        var methods = context.SyntaxProvider.ForAttributeWithMetadataName(AttributeName,
            static (node, _) => node is MethodDeclarationSyntax,
            static (ctx, _) => Emit((IMethodSymbol)ctx.TargetSymbol, ctx.Attributes[0]));
        context.RegisterSourceOutput(methods.Collect(), static (spc, parts) =>
        {
            if (parts.Length > 0) spc.AddSource("GeneratedRegex.g.cs", string.Concat(parts));
        });
    }

    private static string Emit(IMethodSymbol method, AttributeData attribute)
    {
        var args = attribute.ConstructorArguments;
        var pattern = (string)args[0].Value!;
        var options = args.Length > 1 ? (int)args[1].Value! : 0;
        var type = method.ContainingType;
        var field = "__" + method.Name;
        var sb = new StringBuilder("#nullable enable\n");
        if (!type.ContainingNamespace.IsGlobalNamespace)
            sb.Append("namespace ").Append(type.ContainingNamespace.ToDisplayString()).Append("\n{\n");
        sb.Append("partial ").Append(type.IsRecord ? "record " : "class ").Append(type.Name).Append("\n{\n")
          .Append("    private static System.Text.RegularExpressions.Regex? ").Append(field).Append(";\n")
          .Append("    ").Append(SyntaxFacts(method.DeclaredAccessibility)).Append(" static partial System.Text.RegularExpressions.Regex ")
          .Append(method.Name).Append("() => ").Append(field).Append(" ??= new System.Text.RegularExpressions.Regex(")
          .Append(Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(pattern, true))
          .Append(", (System.Text.RegularExpressions.RegexOptions)").Append(options).Append(");\n}\n");
        if (!type.ContainingNamespace.IsGlobalNamespace) sb.Append("}\n");
        return sb.ToString();
    }

    private static string SyntaxFacts(Accessibility a) => a switch
    {
        Accessibility.Public => "public",
        Accessibility.Internal => "internal",
        Accessibility.Protected => "protected",
        _ => "private",
    };
}
