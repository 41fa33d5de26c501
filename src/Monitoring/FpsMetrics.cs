/*
 * Holds one snapshot of frame-rate figures in a plain mutable struct. SessionTracker.Tick reads
 * HasData, Fps, RenderFps, FrameGen, Latency and Api from it, and skips the whole snapshot when
 * HasData is false.
 */
using System.Runtime.CompilerServices;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace AcMonitor.Monitoring;

public struct FpsMetrics
{
    public bool HasData;
    public double Fps;
    public double RenderFps;     // реальные кадры, если включена генерация кадров
    public bool FrameGen;
    public double Avg;
    public double Low1;          // 1% Low
    public double Low01;         // 0.1% Low
    public double Latency;       // мс
    public double LastFrameTime;
    public int Stutters;
    public string Api;
    public int GraphCount;
}
