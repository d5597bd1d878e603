namespace ClassicDefrag.Core;

/// <summary>Command from UI to worker.</summary>
public sealed record WorkerRequest(string Operation, string Drive = "", string FilePath = "", string Confirmation = "", string ExpectedVolume = "");
