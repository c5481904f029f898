/*
 * Models the outline as a tree: each node holds its sub-nodes in a get-only list that is filled in
 * place, never replaced.
 */
using System.Collections.Generic;

namespace PdfCentral.Core;

/// <summary>One node in the outline/bookmark tree. <see cref="PageIndex"/> defaults to -1.</summary>
public sealed class BookmarkNode
{
    public string Title { get; set; } = "";
    public int PageIndex { get; set; } = -1;

    /// <summary>Target position on <see cref="PageIndex"/>; NaN by default.</summary>
    public double YUpPts { get; set; } = double.NaN;

    public List<BookmarkNode> Children { get; } = new();
    public bool IsExpanded { get; set; }
}
