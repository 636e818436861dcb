using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elbelio.Models;

/// <summary>
/// Source-generated JSON metadata for the vault's own models. The backup file (<see cref="BackupFile"/> with its
/// <see cref="KdfParams"/>) and the backup payload (<see cref="BackupPayload"/>, which carries
/// <see cref="VaultItem"/>/<see cref="ItemTemplate"/>/<see cref="VaultFolder"/>) are serialized through these same
/// models, and <c>List&lt;string&gt;</c> is included for field option lists, so the serialization path stays reflection-free.
/// </summary>
[JsonSourceGenerationOptions(UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(VaultItem))]
[JsonSerializable(typeof(ItemTemplate))]
[JsonSerializable(typeof(VaultFolder))]
[JsonSerializable(typeof(KdfParams))]
[JsonSerializable(typeof(BackupFile))]
[JsonSerializable(typeof(BackupPayload))]
[JsonSerializable(typeof(List<string>))]
internal partial class JsonCtx : JsonSerializerContext
{
}
