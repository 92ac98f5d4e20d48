// Stand-in for the SDM machine document: one JSON file of named sections (System.Text.Json).
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SDM.Machine.Configuration;

/// <summary>机器定义的版本：内容哈希。</summary>
public sealed record MachineDefinitionVersion(string ContentHash);

/// <summary>一次编辑：可修改的定义与其基线版本。</summary>
public sealed record MachineDefinitionEdit(MachineDefinition Definition, MachineDefinitionVersion Baseline);

/// <summary>由命名分节组成的机器定义。</summary>
public sealed class MachineDefinition(JsonObject sections)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>读取分节；分节不存在时返回新的 T。</summary>
    public T GetSection<T>(string name) where T : new() =>
        sections[name] is { } node ? node.Deserialize<T>(Options) ?? new T() : new T();

    public void SetSection<T>(string name, T value) => sections[name] = JsonSerializer.SerializeToNode(value, Options);

    internal string ToJson() => sections.ToJsonString(Options);
}

public interface IMachineDocument
{
    MachineDefinitionEdit BeginEdit();

    /// <summary>保存编辑并返回新的基线。</summary>
    MachineDefinitionVersion Save(MachineDefinitionEdit edit);
}

/// <summary>启动以来生效的机器定义。</summary>
public interface IActiveMachineDefinition
{
    MachineDefinitionVersion Version { get; }

    MachineDefinition Capture();
}

/// <summary>JSON 文件形式的机器文档；生效定义是宿主启动时文件的内容。</summary>
public sealed class JsonMachineDocument : IMachineDocument, IActiveMachineDefinition
{
    private readonly string _path;
    private readonly string _activeText;

    public JsonMachineDocument(string path)
    {
        _path = path;
        _activeText = ReadFile();
        Version = Hash(_activeText);
    }

    public MachineDefinitionVersion Version { get; }

    public MachineDefinition Capture() => Parse(_activeText);

    public MachineDefinitionEdit BeginEdit()
    {
        var text = ReadFile();
        return new MachineDefinitionEdit(Parse(text), Hash(text));
    }

    public MachineDefinitionVersion Save(MachineDefinitionEdit edit)
    {
        var text = edit.Definition.ToJson();
        File.WriteAllText(_path, text);
        return Hash(text);
    }

    private string ReadFile() => File.Exists(_path) ? File.ReadAllText(_path) : string.Empty;

    private static MachineDefinition Parse(string text) =>
        new(string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject());

    private static MachineDefinitionVersion Hash(string text) =>
        new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))));
}
