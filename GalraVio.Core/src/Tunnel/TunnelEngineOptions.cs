/*
 * Holds immutable startup settings for the tunnel engine. The required paths must be set when the
 * object is created, and the companion executable's path is derived from the folder of the engine
 * executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace GalraVio.Core.Tunnel;

public sealed record TunnelEngineOptions
{
    public CoreInbound Inbound { get; init; }
    public required string RunDir { get; init; }
    public required string CoreLogPath { get; init; }
    public required string CoreExePath { get; init; }
    /// <summary>
    /// Recomputed on each read, e.g. C:\app\core.exe gives C:\app\xray.exe.
    /// </summary>
    public string XrayExePath => Path.Combine(Path.GetDirectoryName(CoreExePath)!, "xray.exe");
    public IReadOnlyList<string> SelfFolders { get; init; } = [];
    public string? OverridesPath { get; init; }
    /// <summary>Xray 模式:引擎就绪后回调。</summary>
    public Action<int>? OnReady { get; init; }
    /// <summary>Xray 模式:真实管道空闲时调一次。</summary>
    public Action? OnIdle { get; init; }
}
