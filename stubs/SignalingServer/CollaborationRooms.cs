// Stand-in for the signalling server's collaboration rooms: a room lives under a 6-digit code while
// it has members; every member hears who joins, leaves or shares, and a sharer's frames go to the
// other members.
using System.Security.Cryptography;
using Priretec.RD.Common.Protocol;

namespace Priretec.RD.Stubs.SignalingServer;

public sealed class CollaborationRooms(ILogger<CollaborationRooms> log)
{
    private sealed class Room(string code, string? name)
    {
        public string Code { get; } = code;
        public string? Name { get; } = name;
        public readonly List<Member> Members = [];
    }

    private sealed class Member(Room room, ParticipantInfo info, Func<SignalingMessage, Task<bool>> send)
    {
        public Room Room { get; } = room;
        public ParticipantInfo Info = info;
        public Func<SignalingMessage, Task<bool>> Send { get; } = send;
    }

    private readonly Dictionary<string, Room> _rooms = [];
    /// <summary>Keyed by the hub's connection object: a socket is in one room at most.</summary>
    private readonly Dictionary<object, Member> _members = [];
    private readonly object _gate = new();

    /// <summary>Handles the room messages of one connection; any other message is left alone.</summary>
    public async Task HandleAsync(object connection, SignalingMessage? message, Func<SignalingMessage, Task<bool>> send)
    {
        switch (message)
        {
            case RoomCreate c:
                await LeaveAsync(connection);
                await EnterAsync(connection, null, c.DisplayName, send, c.SessionName);
                break;
            case RoomJoin j:
                await LeaveAsync(connection);
                await EnterAsync(connection, j.SessionCode, j.DisplayName, send, null);
                break;
            case RoomLeave:
                await LeaveAsync(connection);
                break;
            case RoomSharing s:
                if (Update(connection, s.IsSharing) is { } changed)
                    await BroadcastAsync(changed.Room, null, new RoomSharingChanged(changed.Info));
                break;
            case RoomFrame f:
                if (Find(connection) is { } sharer)
                    await BroadcastAsync(sharer.Room, sharer, f with { ParticipantId = sharer.Info.Id });
                break;
        }
    }

    /// <summary>Takes the connection out of its room; the others hear it, and an empty room is closed.</summary>
    public async Task LeaveAsync(object connection)
    {
        Member? member;
        lock (_gate)
        {
            if (!_members.Remove(connection, out member)) return;
            member.Room.Members.Remove(member);
            if (member.Room.Members.Count == 0)
                _rooms.Remove(member.Room.Code);
        }

        log.LogInformation("{Id} left room {Code}", member.Info.Id, member.Room.Code);
        await BroadcastAsync(member.Room, null, new RoomParticipantLeft(member.Info));
    }

    /// <summary>Joins the room under the code, or opens a new room when there is no code.</summary>
    private async Task EnterAsync(object connection, string? code, string displayName,
        Func<SignalingMessage, Task<bool>> send, string? newRoomName)
    {
        Member? member = null;
        ParticipantInfo[] everyone = [];
        lock (_gate)
        {
            if (code is null)
            {
                do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                while (_rooms.ContainsKey(code));
                _rooms[code] = new Room(code, newRoomName);
            }

            if (_rooms.TryGetValue(code, out var room))
            {
                var info = new ParticipantInfo(Guid.NewGuid().ToString("N")[..12], displayName, false, DateTimeOffset.UtcNow);
                member = new Member(room, info, send);
                room.Members.Add(member);
                _members[connection] = member;
                everyone = [.. room.Members.Select(m => m.Info)];
            }
        }

        if (member is null)
        {
            log.LogInformation("Join refused: no room {Code}", code);
            await send(new RoomJoinFailed("session code not found"));
            return;
        }

        log.LogInformation("{Id} entered room {Code}", member.Info.Id, member.Room.Code);
        await send(new RoomJoined(member.Room.Code, member.Room.Name, member.Info.Id, everyone));
        await BroadcastAsync(member.Room, member, new RoomParticipantJoined(member.Info));
    }

    private Member? Find(object connection)
    {
        lock (_gate) return _members.GetValueOrDefault(connection);
    }

    private Member? Update(object connection, bool isSharing)
    {
        lock (_gate)
        {
            if (!_members.TryGetValue(connection, out var member)) return null;
            member.Info = member.Info with { IsSharing = isSharing };
            return member;
        }
    }

    private async Task BroadcastAsync(Room room, Member? except, SignalingMessage message)
    {
        Member[] members;
        lock (_gate) members = [.. room.Members.Where(m => m != except)];
        foreach (var m in members)
            await m.Send(message);
    }
}
