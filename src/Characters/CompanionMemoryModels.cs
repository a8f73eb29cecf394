/*
 * Models a companion's stored memories: a versioned collection of entries, each with a kind,
 * content, importance, tags, an optional source conversation and timestamps. Only an entry can
 * copy itself. Its CreateDraft gives a new tags list and a bounded importance, while the
 * collection offers no copy.
 */
using System;
using System.Collections.Generic;

namespace NormeFen.Aetheris.Characters;

internal sealed class CompanionMemoryCollection
{
    public int SchemaVersion { get; set; } = 1;
    public Guid CompanionId { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<CompanionMemoryEntry> Entries { get; set; } = [];
}

internal sealed class CompanionMemoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CompanionId { get; set; }
    public string Kind { get; set; } = "Fact";
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Importance starts at 50 and is not checked when set. CreateDraft clamps it to 0–100, so a
    /// stored 140 becomes 100 in the draft and -5 becomes 0.
    /// </summary>
    public int Importance { get; set; } = 50;
    public List<string> Tags { get; set; } = [];
    public Guid? SourceConversationId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastAccessedAt { get; set; }

    public CompanionMemoryEntry CreateDraft()
    {
        return new CompanionMemoryEntry
        {
            Id = Id,
            CompanionId = CompanionId,
            Kind = Kind,
            Content = Content,
            Importance = Math.Clamp(Importance, 0, 100),
            Tags = [.. Tags],
            SourceConversationId = SourceConversationId,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
            LastAccessedAt = LastAccessedAt,
        };
    }
}
