/*
 * Defines an exception that carries a VlessParseError for a failed parse.
 */
namespace GalraVio.Core.Vless;

public sealed class VlessParseException : Exception
{
    public VlessParseException(VlessParseError error, string message) : base(message) => Error = error;

    public VlessParseError Error { get; }
}
