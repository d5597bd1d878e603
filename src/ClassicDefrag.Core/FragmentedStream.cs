namespace ClassicDefrag.Core;

/// <summary>Fragmented stream found by the report.</summary>
public sealed record FragmentedStream(string Path, long AllocatedBytes, int Fragments, long SmallestBytes, long LargestBytes, int FragmentsAtMost64MiB, long[] FragmentSizesBytes, string ExclusionReason = "");
