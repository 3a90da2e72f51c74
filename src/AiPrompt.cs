/*
 * Holds a named prompt preset, valid when its trimmed name has 1 to 60 characters and its trimmed
 * prompt 1 to 4000.
 */
using System.Text.Json;

namespace ElriTra;

/// <summary>
/// Named user prompt preset.
/// </summary>
internal sealed record AiPrompt(string Name, string Prompt)
{
    internal const int MaxNameLength = 60;
    internal const int MaxPromptLength = 4000;
    internal bool IsValid => Name.Trim().Length is > 0 and <= MaxNameLength &&
        Prompt.Trim().Length is > 0 and <= MaxPromptLength;
}
