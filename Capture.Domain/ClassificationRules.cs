namespace Capture.Domain;

/// <summary>
/// 格付規則の照会。
/// </summary>
public static class ClassificationRules
{
    /// <summary>
    /// Compares underlying enum values, so every member numbered at or above Confidential qualifies.
    /// </summary>
    public static bool RequiresProtectedRoot(this Classification c) => c >= Classification.Confidential;
}
