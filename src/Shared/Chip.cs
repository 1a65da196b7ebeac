namespace Shared;

/// <summary>One detected chip above a private version list.</summary>
public record Chip(string Text, string Kind = "muted");
