namespace ClassicDefrag.Core;

/// <summary>Reply from worker to UI.</summary>
public sealed record WorkerReply(string Kind, string Message = "", double? Progress = null, MapSnapshot? Snapshot = null, ReportRow? Row = null, EngineReport? Engine = null, OptimizationPlan? Plan = null, MoveUpdate? Move = null, MoveSample? MoveSample = null, PerformanceSnapshot? Performance = null, PackingProgress? Packing = null) { }
