namespace Meldero.Language.Church.PhraseBindings;

/// <summary>One phrase and the identifier it stands for.</summary>
public sealed record PhraseBinding(string Phrase, string BoundIdentifier);
