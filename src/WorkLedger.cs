using System;
using System.Collections.Generic;
using System.Linq;

namespace SharedMining;

/// <summary>
/// The work left on each slot of a deposit, one slot per part, against the total it started with.
/// </summary>
internal sealed class WorkLedger(float[] remaining, float total)
{
    internal readonly float[] Remaining = remaining;
    internal readonly float Total = total;
    /// <summary>
    /// The share of the total that is done, from 0 to 1; a ledger with no total is done.
    /// </summary>
    internal float Progress => Total > 0f ? Math.Clamp(1f - Remaining.Sum() / Total, 0f, 1f) : 1f;
    internal bool Complete => Remaining.All(r => r <= 0f);

    /// <summary>
    /// Takes the work off the struck slot, and what exceeds it off the following slots in turn, so
    /// that a deposit struck on one spot is still finished. Returns the slots that took work.
    /// </summary>
    internal List<int> Apply(int slot, float work)
    {
        List<int> used = [];
        for (int i = 0; i < Remaining.Length && work > 0f; i++)
        {
            int index = (slot + i) % Remaining.Length;
            float taken = Math.Min(work, Remaining[index]);
            if (taken <= 0f) continue;
            Remaining[index] -= taken;
            work -= taken;
            used.Add(index);
        }
        return used;
    }

    /// <summary>
    /// Each slot loses what a native hit took off its part, never going below 0.
    /// </summary>
    internal void ReconcileNative(float[] before, float[] after)
    {
        for (int i = 0; i < Math.Min(Remaining.Length, Math.Min(before.Length, after.Length)); i++)
            Remaining[i] = Math.Max(0f, Remaining[i] - Math.Max(0f, before[i] - after[i]));
    }
}
