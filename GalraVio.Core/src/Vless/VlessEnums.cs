/*
 * Key status and parse-error values; serialized with IpcJson.Options they become camelCase
 * strings, such as "reissueRequired".
 */
namespace GalraVio.Core.Vless;

public enum KeyProfileStatus
{
    Unknown,
    Ready,
    ReissueRequired,
    TemporarilyUnavailable,
    Pending,
    Inactive,
    Blocked,
}

public enum VlessParseError
{
    NotAVlessUri,
    MissingUuid,
    MissingHost,
    MissingSni,
    Unsupported,
}
