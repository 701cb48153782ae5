/*
 * Declares four cell kinds: Line, Fill, Text and Other.
 */
namespace MiriTor.Core;

public enum CellKind { Line, Fill, Text, Other }
