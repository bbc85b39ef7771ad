using System.Text.Json;
using System.Text.Json.Nodes;

namespace Capture.Launcher.Core;

/// <summary>A saved set of choices for one command, so the same experiment can be repeated later.
/// It keeps a name, the command name, and the values by option name.</summary>
public sealed record UserPreset(string Name, string Command, Dictionary<string, JsonNode?> Values);
