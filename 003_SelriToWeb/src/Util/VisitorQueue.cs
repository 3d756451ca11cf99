/*
 * Works out a waiting visitor's place in line and builds the colon-separated WAITING frame that
 * reports it. Position finds the caller's entry by unique id and counts how many entries in the
 * same department started earlier. Equal start times are broken by unique id. The result is
 * 1-based, capped at MaxReportedPosition, and NotQueued when the id is blank or absent.
 * WaitingFrame clamps the position again and passes each text field through SanitizeField, so no
 * value can add a separator.
 */
using System;
using System.Collections.Generic;

namespace SelriTo.Web.Util;

public static class VisitorQueue
{
	public readonly record struct Entry(string UniqueId, string Department, DateTime BeginTime);

	/// <summary>No place in queue: not waiting, or not known to the index.</summary>
	public const int NotQueued = 0;

	public const int MaxReportedPosition = 99;

	public static int Position(IEnumerable<Entry> waiting, string uniqueId)
	{
		if (waiting is null || string.IsNullOrWhiteSpace(uniqueId))
			return NotQueued;

		// When the id appears more than once (compared case-insensitively), the earliest BeginTime
		// is kept as mine. None of its duplicates are added to others, so they never count as
		// ahead.
		Entry? mine = null;
		var others = new List<Entry>();

		foreach (var w in waiting)
		{
			if (string.IsNullOrWhiteSpace(w.UniqueId))
				continue;

			if (string.Equals(w.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase))
			{
				if (mine is null || w.BeginTime < mine.Value.BeginTime)
					mine = w;
				continue;
			}

			others.Add(w);
		}

		if (mine is null)
			return NotQueued;

		// Null and blank departments both become empty, and names are trimmed and compared
		// case-insensitively, so " Sales" and "sales" share one line.
		var department = NormalizeDepartment(mine.Value.Department);
		var ahead = 0;

		foreach (var other in others)
		{
			if (!string.Equals(NormalizeDepartment(other.Department), department, StringComparison.OrdinalIgnoreCase))
				continue;

			// Equal start times fall back to id order, so two entries never share a position.
			// Example: both begin at the same instant with ids "a1" and "b2"; a1 gets 1, b2 gets
			// 2.
			if (other.BeginTime < mine.Value.BeginTime)
			{
				ahead++;
			}
			else if (other.BeginTime == mine.Value.BeginTime &&
			         string.Compare(other.UniqueId, mine.Value.UniqueId, StringComparison.OrdinalIgnoreCase) < 0)
			{
				ahead++;
			}
		}

		// Example: 3 ahead gives 4; 150 ahead gives 99.
		var position = ahead + 1;
		return position > MaxReportedPosition ? MaxReportedPosition : position;
	}

	private static string NormalizeDepartment(string department)
	{
		return string.IsNullOrWhiteSpace(department) ? string.Empty : department.Trim();
	}

	public static string SanitizeField(string value)
	{
		if (string.IsNullOrEmpty(value))
			return string.Empty;

		// A newline or colon has no place inside a queue number, a display name
		// or a unique id, and would break the colon-separated frame.
		Span<char> sanitized = value.Length <= 256 ? stackalloc char[value.Length] : new char[value.Length];
		for (var i = 0; i < value.Length; i++)
		{
			var c = value[i];
			// Example: "Ann:Lee\n" becomes "Ann Lee " and is trimmed to "Ann Lee".
			sanitized[i] = c is '\r' or '\n' or ':' ? ' ' : c;
		}

		return new string(sanitized).Trim();
	}

	public static string WaitingFrame(int position, string name, string uniqueId)
	{
		// A negative position reports 0, the same value as NotQueued.
		var reported = position < 0 ? 0 : position > MaxReportedPosition ? MaxReportedPosition : position;
		return $"WAITING:{reported}:{SanitizeField(name)}:{SanitizeField(uniqueId)}";
	}
}
