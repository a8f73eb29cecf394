/*
 * Holds a companion's conversation as a list of messages, each with a role, content and timestamp.
 * The conversation's CreateDraft keeps the same id and times but builds a new list through each
 * message's CreateDraft, so adding, removing or editing messages on the draft leaves the original
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NormeFen.Aetheris.Characters;

internal sealed class CompanionConversation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CompanionId { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<CompanionConversationMessage> Messages { get; set; } = [];

    public CompanionConversation CreateDraft()
    {
        return new CompanionConversation
        {
            Id = Id,
            CompanionId = CompanionId,
            StartedAt = StartedAt,
            UpdatedAt = UpdatedAt,
            Messages = [.. Messages.Select(message => message.CreateDraft())],
        };
    }
}

internal sealed class CompanionConversationMessage
{
    /// <summary>
    /// Role defaults to "user", and nothing here limits it to a fixed set of values.
    /// </summary>
    public string Role { get; set; } = "user";
    public string Content { get; set; } = string.Empty;
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    public CompanionConversationMessage CreateDraft()
    {
        return new CompanionConversationMessage
        {
            Role = Role,
            Content = Content,
            Timestamp = Timestamp,
        };
    }
}
