using System.Collections.Generic;

namespace ObmeMex;

/// <summary>
/// The files whose installed copy is missing or differs from the manifest: each path, relative to the
/// install folder with '/' between its parts, and the SHA-256 that the download must have.
/// </summary>
internal sealed class UpdatePlan
{
    internal UpdatePlan(IReadOnlyList<KeyValuePair<string, string>> files) => Files = files;

    internal IReadOnlyList<KeyValuePair<string, string>> Files { get; }

    internal int ChangedCount => Files.Count;
}
