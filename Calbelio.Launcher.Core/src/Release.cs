namespace Calbelio.Launcher;

// Подписанный манифест релиза; проверяется в Data.Validate.
public sealed class Channel
{
    public int schemaVersion;
    public string version;
    public string tag;
    public string minLauncherVersion;
    public string clientSteamBuildId;
    public string serverSteamBuildId;
    public string lanFeed;
    public AssetSpec[] files;
    public AssetSpec registryDelta;
    public bool experimental;
}

public sealed class AssetSpec
{
    public string name;
    public string sha256;
    public long bytes;
}

// installed.json: что лаунчер положил в игру.
public sealed class InstalledState
{
    public bool subfolder;
    public string version;
    public string steamBuildId;
    public Dictionary<string, string> files;
}

public sealed class ParkedState
{
    public string version;
    public Dictionary<string, string> files;
}

// Одна запись журнала установки.
public sealed class Change
{
    public string name;
    public bool oldExists;
    public bool newExists;
    public string oldHash;
    public string newHash;
    public string temporary;
}

public sealed class RegistryDelta
{
    public RegistryDeltaEntry[] entries;
}

public sealed class RegistryDeltaEntry
{
    public string objectPath;
    public string packageName;
    public string assetName;
    public string packagePath;
    public string assetClass;
    public Dictionary<string, TagValue> tags;
    public int[] chunks;
    public uint packageFlags;
}

public sealed class TagValue
{
    public string storageType;
    public string value;
}
