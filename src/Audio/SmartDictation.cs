/*
 * Records pairing utterance text with an inserted flag, and speech with a question.
 */
using NAudio.Wave;

namespace ElriTra.Audio;

internal sealed record SmartUtterance(string Text, bool AlreadyInserted);
internal sealed record SmartHistory(string Speech, string Question);
