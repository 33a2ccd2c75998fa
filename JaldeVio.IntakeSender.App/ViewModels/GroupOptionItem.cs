/*
 * Holds a sender group's id, name and member names for display, built from the core group model,
 * with the members shown as one comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldeVio.IntakeSender.Core.Models;

namespace JaldeVio.IntakeSender.App.ViewModels;

public sealed class GroupOptionItem
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public List<string> Members { get; init; } = [];

    /// <summary>
    /// An empty list shows a placeholder instead of a blank; for example, members "A" and "B" give
    /// "A, B".
    /// </summary>
    public string MemberText => Members.Count == 0 ? "No members" : string.Join(", ", Members);

    public static GroupOptionItem FromDto(IntakeSenderGroup group)
    {
        return new GroupOptionItem
        {
            Id = group.Id,
            Name = group.Name,
            Members = group.Members
        };
    }
}
