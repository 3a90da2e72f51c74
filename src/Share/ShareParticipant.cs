namespace ElriTra.Share;

/// <summary>One member of a shared document as the relay's "presence" message lists it. Color is an index into
/// RemoteCursorRenderer's palette.</summary>
internal sealed record ShareParticipant(string Id, string Name, int Color, bool Owner, bool Online);
