/*
 * Numbers a room's dives and keeps its guarantee. Dives come in groups of three; at a group's first
 * dive one of its three slots is drawn as the guaranteed one, and from that slot on a dive places at
 * least one camera until one is placed in the group. A group that ends without one is reported as
 * expired at the next group's first dive. The plug-in starts a new schedule on every room change.
 */
namespace FoundFootage;

using System;

internal sealed class RoundSchedule
{
    /// <summary>
    /// One dive: Number counts from 1 in the room, Slot is 1..3 within its group. Compared by
    /// reference, so a dive of an older schedule is never the current one.
    /// </summary>
    internal sealed class Dive(int number, int slot, int guaranteedSlot, bool previousExpired, bool guaranteeDue)
    {
        internal int Number { get; } = number;
        internal int Slot { get; } = slot;
        internal int GuaranteedSlot { get; } = guaranteedSlot;
        internal bool PreviousExpired { get; } = previousExpired;
        internal bool GuaranteeDue { get; } = guaranteeDue;
    }

    private int scene, level, guaranteedSlot;
    private bool fulfilled;

    internal Dive? Current { get; private set; }

    /// <summary>
    /// Null when scene and level are the current dive's, i.e. the same dive reported twice;
    /// random(3) draws the group's guaranteed slot index (0..2).
    /// </summary>
    internal Dive? Begin(int scene, int level, Func<int, int> random)
    {
        if (this.Current != null && scene == this.scene && level == this.level)
            return null;
        (this.scene, this.level) = (scene, level);
        int number = (this.Current?.Number ?? 0) + 1;
        int slot = (number - 1) % 3 + 1;
        bool expired = false;
        if (slot == 1)
        {
            expired = number > 1 && !this.fulfilled;
            this.fulfilled = false;
            this.guaranteedSlot = random(3) + 1;
        }
        this.Current = new Dive(number, slot, this.guaranteedSlot, expired, slot >= this.guaranteedSlot && !this.fulfilled);
        return this.Current;
    }

    /// <summary>
    /// True only for the first camera placed in the current dive's group, which is then fulfilled.
    /// </summary>
    internal bool Fulfill(Dive dive)
    {
        if (dive != this.Current || this.fulfilled)
            return false;
        this.fulfilled = true;
        return true;
    }

    /// <summary>
    /// The cameras to place: the chance-selected count, raised to 1 when the guarantee is due, and
    /// never more than the spots available; e.g. (0, 4, due) gives 1, (3, 2, not due) gives 2.
    /// </summary>
    internal static int TargetCount(int chanceSelected, int available, bool due) =>
        Math.Min(available, due ? Math.Max(1, chanceSelected) : chanceSelected);
}
