/*
 * Holds the mutable settings of one preload entry: what to start, when and how. New entries get
 * defaults (enabled, a 3 second delay, minimized, normal run level) and a fresh 32-character hex
 * Id.
 */
using System;
using EvriLio.Core;

namespace EvriLio.UI;

public sealed class PreloadCardData
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public PreloadCardKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int DelaySeconds { get; set; } = 3;
    public string LaunchMode { get; set; } = "Minimized";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string RunLevel { get; set; } = "Normal";
    public bool DoNotLaunchIfAlreadyRunning { get; set; }
    public string BrowserMode { get; set; } = "Default";
    public string BrowserPath { get; set; } = "";
    public string IconPath { get; set; } = "";
    public string Notes { get; set; } = "";
}
