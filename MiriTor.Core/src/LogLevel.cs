/*
 * Declares four log severity levels, ordered from Debug to Error.
 */
namespace MiriTor.Core;

public enum LogLevel { Debug, Info, Warn, Error }
