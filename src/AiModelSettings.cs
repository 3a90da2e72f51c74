/*
 * Holds process-wide AI settings and the token arithmetic for requests. Text is estimated at one
 * token per three UTF-8 bytes. TooMuchText rejects input above half the per-request budget.
 * ReplyTokens gives the rest of that budget to the reply, capped at the model's output limit.
 */
namespace ElriTra;

using System.Text.RegularExpressions;

internal static class AiModelSettings
{
	internal const int DefaultMaxTokens = 64000;
	internal const int MinMaxTokens = 4000;
	internal const int MaxMaxTokens = 400000;
	internal const int ModelOutputLimit = 128000;
	internal const int MinimumReplyTokens = 1000;
	internal const int ImageTokens = 1500;

	internal static string Model { get; set; } = "gpt-5.5";
	internal static string OcrModel { get; set; } = "gpt-5.5";
	internal static string TranscriptionModel { get; set; } = "gpt-live-transcribe";
	internal static string Reasoning { get; set; } = "low";
	internal static int MaxTokensPerRequest { get; set; } = DefaultMaxTokens;
	internal static IReadOnlyList<AiPrompt> Prompts { get; set; } = [];
	internal static readonly string[] Efforts = ["default", "none", "low", "medium", "high", "xhigh", "max"];

	/// <summary>
	/// Accepts 1 to 128 characters: a letter or digit first, then letters, digits, dot, underscore,
	/// colon or hyphen; \A and \z anchor the whole string.
	/// </summary>
	internal static bool IsValid(string value) =>
		Regex.IsMatch(value, @"\A[a-zA-Z0-9][a-zA-Z0-9._:-]{0,127}\z");

	/// <summary>
	/// Example: 10 bytes give 10 / 3.0 = 3.33, rounded up to 4; an empty string gives 0.
	/// </summary>
	internal static int EstimateTokens(string text) =>
		(int)Math.Ceiling(System.Text.Encoding.UTF8.GetByteCount(text) / 3.0);

	internal static string? TooMuchText(string text)
	{
		int estimated = EstimateTokens(text);
		if (estimated > MaxTokensPerRequest / 2)
			return $"Zu viel Text für die KI: etwa {estimated:N0} Tokens. Erlaubt sind " +
				$"{MaxTokensPerRequest:N0} Tokens je Auftrag (Einstellungen → KI), " +
				"davon höchstens die Hälfte für den Text, weil die Antwort etwa genauso lang wird. " +
				"Bitte einen kleineren Abschnitt markieren oder die Grenze erhöhen.";
		return null;
	}

	internal static int ReplyTokens(int inputTokens)
	{
		// Example: with a 64000 budget and 20000 input tokens, 44000 is returned; a negative
		// difference is caught below.
		int available = Math.Min(ModelOutputLimit, MaxTokensPerRequest - inputTokens);
		if (available < MinimumReplyTokens)
			throw new InvalidOperationException($"Dieser KI-Auftrag bräuchte schon für die Eingabe etwa {inputTokens:N0} Tokens; erlaubt sind {MaxTokensPerRequest:N0} Tokens je Auftrag (Einstellungen → KI). " +
				"Bitte weniger Text markieren, im Chat neu beginnen oder die Grenze erhöhen.");
		return available;
	}
}
