/*
 * Declares the segment value type and its four kinds: Move, Line, Cubic and Close.
 */
namespace MiriTor.Core.Render;

public struct Seg
{
    public SegKind Kind;
    public Pt P;
    public Pt C1, C2;
}
public enum SegKind { Move, Line, Cubic, Close }
