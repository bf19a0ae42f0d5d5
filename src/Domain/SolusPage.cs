using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>One page of a paginated panel response, holding the successor's number where there is one.</summary>
/// <typeparam name="T">The element shape.</typeparam>
/// <param name="Items">The elements the page carries, in panel order.</param>
/// <param name="NextPage">The successor's one-based number; <c>null</c> on the last page.</param>
public sealed record SolusPage<T>(IReadOnlyList<T> Items, int? NextPage);
