/// <summary>
/// Holds the literal/length tree and the distance tree that BuildCodeTrees builds together.
/// </summary>
internal sealed class CodeTrees
{
    internal HuffmanNode LiteralTree;

    internal HuffmanNode DistanceTree;
}
