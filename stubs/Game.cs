// Stand-in for the game's own types (its IL2CPP assembly as the interop layer exposes it):
// the members the mod calls, with plain bodies. Methods the mod patches are never inlined.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;

namespace Il2Cpp
{
    public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        public static T Instance { get; set; }
    }
}

namespace Il2CppGB.Core
{
    public class Global : Il2Cpp.MonoSingleton<Global>
    {
        public Loading.SceneLoader SceneLoader;
    }
}

namespace Il2CppGB.Core.Loading
{
    public class SceneData : ScriptableObject
    {
        public Networking.Utils.Spawn.SpawnPatternCarrier SpawnPattern;
        public Game.Data.WavesData WavesData;
    }

    public class SceneLoader : MonoBehaviour
    {
        // The loaded level's data.
        public SceneData _sceneData;

        public Game.Data.WavesData WavesData { [MethodImpl(MethodImplOptions.NoInlining)] get => _sceneData?.WavesData; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadScene(string key) => UnityEngine.SceneManagement.SceneManager.LoadScene(key);
    }
}

namespace Il2CppGB.Gamemodes
{
    [Flags]
    public enum GameModeEnum { Normal = 1, Waves = 2, WAVES = Waves, DeathMatch = 4, Football = 8 }

    public class MapInfo : Il2CppObjectBase
    {
        public string MapName;
        public GameModeEnum AllowedModesLocal;
    }

    public class GameModeMapTracker : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<MapInfo> AvailableMaps = new Il2CppSystem.Collections.Generic.List<MapInfo>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<MapInfo> GetMapsFor(GameModeEnum mode)
        {
            var maps = new Il2CppSystem.Collections.Generic.List<MapInfo>();
            maps.AddRange(AvailableMaps.Where(m => (m.AllowedModesLocal & mode) != 0));
            return maps;
        }
    }

    public class DisableByGamemode : MonoBehaviour
    {
        public GameModeEnum ActiveModes;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
    }
}

namespace Il2CppGB.Game
{
    using Il2CppGB.Gamemodes;

    public class GameMode : MonoBehaviour { }

    public class GameMode_Waves : GameMode
    {
        public static int PLAYER_GANGID { get; set; } = 1;
        public Il2CppSystem.Collections.Generic.List<Il2CppFemur.Actor> _aiActors = new Il2CppSystem.Collections.Generic.List<Il2CppFemur.Actor>();
        public int _roundCounter;

        [MethodImpl(MethodImplOptions.NoInlining)] public void Init() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitBeast(Networking.Objects.NetBeast pBeast)
        {
            if (pBeast.playerType == Il2CppCoreNet.Objects.NetPlayer.PlayerType.PLAYER) pBeast.GangId = PLAYER_GANGID;
        }
    }

    public class GameManagerNew : MonoBehaviour
    {
        public static GameManagerNew Instance { get; set; }
        public GameMode ActiveGameMode;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetupGameMode(GameModeEnum gameModeType) { }
    }

    public class KillVolume : MonoBehaviour { }
}

namespace Il2CppGB.Game.Data
{
    public class WavesData : ScriptableObject { }
}

namespace Il2CppGB.Game.Tool
{
    public class GamemodeEnabled : MonoBehaviour
    {
        public Gamemodes.GameModeEnum _neededMode;
        public Il2CppReferenceArray<GameObject> _bothSides, _serverSide, _clientSide, _clientLocalSide;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnModeChange(Gamemodes.GameModeEnum mode) { }
    }
}

namespace Il2CppGB.Game.Escalation
{
    public class EscalationManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsAllowedEscalation() => true;
        public bool CanEscalate { [MethodImpl(MethodImplOptions.NoInlining)] get => true; }
    }
}

namespace Il2CppGB.UI
{
    using Il2CppGB.Gamemodes;

    public class MenuHandlerGamemodes : MonoBehaviour
    {
        public GameModeEnum CurrentGamemode;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnStartGame() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetTeamSize(int size) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetCurrentGameMode(GameModeEnum mode) { CurrentGamemode = mode; }
    }
}

namespace Il2CppGB.Platform.Lobby
{
    public class LocalPlayerInfomationCache : Il2CppObjectBase
    {
        public int PlayerID;
        public int _teamIndex;
        public int TeamIndex => _teamIndex;
    }

    public class LocalBeastSetupTracker : MonoBehaviour
    {
        public int MaxTeam = 2;
        public System.Collections.Generic.List<LocalPlayerInfomationCache> _players = new System.Collections.Generic.List<LocalPlayerInfomationCache>();
        public int TotalPlayers => _players.Count;
        public LocalPlayerInfomationCache this[int index] => _players[index];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeamChange(LocalPlayerInfomationCache player, int old, int newValue) { player._teamIndex = newValue; }
    }
}

namespace Il2CppCoreNet.Objects
{
    public class NetPlayer : MonoBehaviour
    {
        public enum PlayerType { PLAYER, AI }
        public PlayerType playerType;
    }
}

namespace Il2CppGB.Networking.Objects
{
    public class NetBeast : Il2CppCoreNet.Objects.NetPlayer
    {
        public Color PrimaryColor, CostumeColor;
        public int GangId, ControllerId;
    }

    public class NetGang : MonoBehaviour
    {
        public int GangId;
        public Color GangColor, CostumeColor;
    }
}

namespace Il2CppGB.Networking.Utils
{
    public static class GBNetUtils
    {
        public static Objects.NetGang GetGangByID(int id, bool logMissing)
            => UnityEngine.Object.FindObjectsOfType<Objects.NetGang>().FirstOrDefault(g => g.GangId == id);
    }
}

namespace Il2CppGB.Data
{
    public class ColourEntry : Il2CppObjectBase
    {
        public string LocCode;
        public Color PlayerColour, CostumeColour;
    }

    public static class ColorCacheHandler
    {
        public static readonly System.Collections.Generic.List<ColourEntry> Colours = new System.Collections.Generic.List<ColourEntry>();
        public static int TotalColoursAvailable => Colours.Count;
        public static string GetColourLocCode(int index) => Colours[index].LocCode;
        public static ColourEntry GetColourAtIndex(int index) => Colours[index];
    }
}

namespace Il2CppGB.Networking.Utils.Spawn
{
    using Il2CppGB.Gamemodes;

    public class SpawnPatternCarrier : MonoBehaviour
    {
        public class Pattern : Il2CppObjectBase
        {
            public GameModeEnum Mode;
            public int MinGangs, MaxGangs;
            public Il2CppSystem.Collections.Generic.List<int> SpawnOptions;
        }
        public Il2CppSystem.Collections.Generic.List<Pattern> _options = new Il2CppSystem.Collections.Generic.List<Pattern>();
    }

    public class GBSpawnPoint : MonoBehaviour
    {
        [Flags]
        public enum SpawnPointTypes { Player = 1, AI = 2, Start = 4, Respawn = 8, Enemy = 16, Single = 32 }
        public SpawnPointTypes _spawnPointType;
        public int ID, GroupIndex, TeamIndex = -1, Used, Size = 1;
        public bool Free => Used < Size;
    }

    public class GBMultiSpawnPoint : GBSpawnPoint
    {
        public int _lockCount;
    }

    public class GBSpawnCircle : GBMultiSpawnPoint
    {
        public int _maxSize = 8;
        public bool Locked => _lockCount > 0;
        public void Setup(int size) => Size = Math.Min(size, _maxSize);
    }
}

namespace Il2CppGB.Networking.Components.Server
{
    using Il2CppGB.Networking.Utils.Spawn;

    public class GBServerSpawnManager : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<GBSpawnPoint> _spawnPoints = new Il2CppSystem.Collections.Generic.List<GBSpawnPoint>();
        public SpawnPatternCarrier _spawnInfo;
        public SpawnPatternCarrier.Pattern _activePattern;
    }
}

namespace Il2CppFemur
{
    public class Actor : MonoBehaviour
    {
        public enum ActorState { Alive, Dead, BeingDestroyed }
        public bool IsAI;
        public ActorState actorState;
        public BodyHandeler bodyHandeler;
        public ControlHandeler controlHandeler;
    }

    public class BodyPart : MonoBehaviour
    {
        public Rigidbody PartRigidbody;
    }

    public class BodyHandeler : MonoBehaviour
    {
        public NavMeshAgent agent;
        public BodyPart Hips;
        public void ResetAgent() { }
    }

    public class ControlHandeler : MonoBehaviour
    {
        public Vector3 direction, rawDirection;
        public bool leftGrab, rightGrab, run, onGround, jump;
    }

    public class ControlHandeler_Computer : ControlHandeler
    {
        public Actor actor;
        // Where the game's own AI wants to go; DirectionCheck writes it as the input.
        public Vector3 aiDirection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DirectionCheck() { direction = aiDirection; rawDirection = aiDirection; }
    }
}
