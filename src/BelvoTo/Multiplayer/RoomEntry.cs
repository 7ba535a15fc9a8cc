/*
 * Holds a listed room's name, capacity and lobby properties, fixed at construction. The properties
 * dictionary is the caller's own instance, so later changes to it show here.
 */
using System.Collections.Generic;

namespace BelvoTo.Multiplayer
{
    /// <summary>
    /// A room as the lobby lists it.
    /// </summary>
    public class RoomEntry
    {
        public RoomEntry(string name, int maxPlayers, int currentPlayers, bool refreshed, string password,
            Dictionary<string, string> lobbyProperties)
        {
            Name = name;
            MaxPlayers = maxPlayers;
            LobbyProperties = lobbyProperties;
        }

        public string Name { get; }
        public int MaxPlayers { get; }
        public Dictionary<string, string> LobbyProperties { get; }
    }
}
