// Plain stand-in for the game's modding API: the game that loads the mod is not on these machines.
// Written from the mod's callers. ServerCoreApi and ClientCoreApi are the two sides of a game.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI { }
    public interface IServerPlayer : IPlayer { }

    public class ServerCoreApi : CoreApi, ICoreServerAPI
    {
        public override EnumAppSide Side => EnumAppSide.Server;
    }
}

namespace Vintagestory.API.Client
{
    public enum EnumMouseButton { Left, Right }

    public class WorldInteraction
    {
        public string ActionLangCode { get; set; }
        public EnumMouseButton MouseButton { get; set; }
    }

    public interface IClientWorldAccessor
    {
        ICoreAPI Api { get; }
    }
    public interface IClientPlayer : IPlayer { }

    public interface ICoreClientAPI : ICoreAPI
    {
        ClientNetworkApi Network { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }

    public class ClientNetworkApi
    {
        public List<object> SentPackets { get; } = new();
        /// <summary>
        /// Packets are only recorded here and never reach a server, unlike the game, which sends
        /// them to the server side.
        /// </summary>
        public void SendPacketClient(object packet) => SentPackets.Add(packet);
    }

    public class ClientCoreApi : CoreApi, ICoreClientAPI
    {
        public override EnumAppSide Side => EnumAppSide.Client;
        public ClientNetworkApi Network { get; } = new();
        public List<string> IngameErrors { get; } = new();
        public List<GuiDialogCreatureContents> OpenDialogs { get; } = new();
        /// <summary>
        /// Only the text is recorded, and sender and errorCode are ignored, whereas the game shows
        /// the error to the player.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add(text);
    }
}

namespace Vintagestory.API.Config
{
    /// <summary>
    /// Get returns the key even when args are given, so placeholders stay unfilled; the game's
    /// Lang.Get formats the args into the text.
    /// </summary>
    public static class Lang
    {
        /// <summary>No translations are loaded, so the key is the text.</summary>
        public static string Get(string key, params object[] args) => key;
    }
}

namespace Vintagestory.API.Util
{
    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> onRequireCreate)
        {
            if (!api.ObjectCache.TryGetValue(key, out object value))
            {
                api.ObjectCache[key] = value = onRequireCreate();
            }
            return (T)value;
        }
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec3d
    {
        public double X, Y, Z;
        public double SquareDistanceTo(Vec3d other) => (X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z);
    }
}

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
    }

    public class TreeAttribute : ITreeAttribute
    {
        public Dictionary<string, object> Values { get; } = new();

        public object this[string key] { get => Values.GetValueOrDefault(key); set => Values[key] = value; }
        T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetString(string key, string value) => Values[key] = value;
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => Values[key] = value;
        public ITreeAttribute GetTreeAttribute(string key) => Get<ITreeAttribute>(key, null);
        public void RemoveAttribute(string key) => Values.Remove(key);
    }

    /// <summary>Watched attributes: the paths marked dirty are those the game would send to clients.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        public List<string> DirtyPaths { get; } = new();
        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
    }

    public class JsonObject
    {
        readonly JToken token;

        public JsonObject(JToken token) { this.token = token; }

        public JsonObject this[string key] => new JsonObject((token as JObject)?[key]);
        public int AsInt(int defaultValue = 0) => token == null ? defaultValue : (int)token;
        public JsonObject[] AsArray() => (token as JArray)?.Select(item => new JsonObject(item)).ToArray();
    }
}
