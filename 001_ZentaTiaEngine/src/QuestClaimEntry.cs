namespace ZentaTia.Engine;

// One admitted quest-claim entry: one quest-item method of one type in one
// targeted game assembly, entered with its own claim capability.
//
// The entry is keyed by the binary digest, never by a version string: it is
// callable only on the exact build whose GameAssembly.dll matches the sha256.
public sealed record QuestClaimEntry(
    string Capability,
    string Namespace,
    string Class,
    string Method,
    IReadOnlyList<InvokeArgument> Arguments,
    string GameAssemblySha256);
