// Stand-in for the game's profiles, modifiers and players (YARG.Core.Game, YARG.Player): a plain
// stand-in. See README.md.
using System;
using System.Collections.Generic;
using YARG.Core.Game;

namespace YARG.Core.Game
{
    [Flags]
    public enum Modifier
    {
        None = 0,
        AllStrums = 1,
        AllHopos = 2,
        NoKicks = 4,
    }

    public sealed class YargProfile
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public Modifier CurrentModifiers { get; set; }
    }
}

namespace YARG.Player
{
    public sealed class YargPlayer
    {
        public YargPlayer(YargProfile profile)
        {
            Profile = profile;
        }

        public YargProfile Profile { get; }
        public bool SittingOut { get; set; }
    }

    public static class PlayerContainer
    {
        private static readonly List<YargPlayer> PlayerList = new();

        public static IReadOnlyList<YargPlayer> Players => PlayerList;

        public static YargPlayer CreatePlayerFromProfile(YargProfile profile)
        {
            var player = new YargPlayer(profile);
            PlayerList.Add(player);
            return player;
        }

        public static void DisposePlayer(YargPlayer player) => PlayerList.Remove(player);
    }
}
