namespace ZentaTia.GameRead;

/// <summary>A module mapped into the client process: its file name, load base and mapped size.</summary>
public sealed record ModuleInfo(string Name, long Base, long Size);
