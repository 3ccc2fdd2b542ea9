/*
 * A contract that turns a tape's source text into a TapeParseResult.
 */
namespace Meldero.Engine.Tape.Session;

public interface ITapeInputParser
{
    TapeParseResult Parse(string sourceText);
}
