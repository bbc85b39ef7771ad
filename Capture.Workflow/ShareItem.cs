using Capture.Domain;

namespace Capture.Workflow;

/// <summary>One row of the multi-capture share bundle.</summary>
public sealed record ShareItem(int No, string Title, Classification Classification, bool TextRead, string? WordsJson);
