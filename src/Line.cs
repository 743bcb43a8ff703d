/*
 * Pairs one printable line's kind and text with the block that styles it.
 */
namespace PrintAgent;

public sealed record Line(string Kind, string Text, Block Style);
