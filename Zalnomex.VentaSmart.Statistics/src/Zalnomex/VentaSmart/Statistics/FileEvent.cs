/*
 * Immutable record pairing a file's name with its full path.
 */
namespace Zalnomex.VentaSmart.Statistics;

internal record FileEvent(string Name, string FullPath)
{
}
