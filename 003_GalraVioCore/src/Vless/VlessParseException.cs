/*
 * Defines an exception that carries a VlessParseError for a failed parse.
 */
namespace GalraVio.Core.Vless;

public sealed class VlessParseException : Exception
{
    public VlessParseError Error { get; }
}
