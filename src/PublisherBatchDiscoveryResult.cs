/*
 * Pairs the discovered file paths with the warnings found during discovery.
 */
using System.Collections.Generic;

namespace CaldeVio;

public sealed record PublisherBatchDiscoveryResult(
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Warnings);
