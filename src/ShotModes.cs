using System.Runtime.CompilerServices;

namespace ShotgunPlus;

/// <summary>Fire modes. The numbers ride the shot's forward vector, so they stay fixed.</summary>
internal enum ShotMode { Single = 1, Double = 2, Choke = 3 }

/// <summary>Each shotgun's fire mode, Single until the Mode key steps it.</summary>
internal static class ShotModes
{
    private class State
    {
        public ShotMode mode = ShotMode.Single;
    }

    private static readonly ConditionalWeakTable<ShotgunItem, State> table = new();

    internal static ShotMode ModeFor(ShotgunItem gun)
    {
        return table.GetOrCreateValue(gun).mode;
    }

    /// <summary>Steps Single, Double, Choke and back to Single, and shows the new mode in the control tips.</summary>
    internal static void Next(ShotgunItem gun)
    {
        State s = table.GetOrCreateValue(gun);
        s.mode = s.mode == ShotMode.Choke ? ShotMode.Single : s.mode + 1;
        gun.SetControlTipsForItem();
    }
}
