using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace StoreStatus.Windows;

/// <summary>
/// JSON property names are snake_case on the wire and mapped explicitly onto these records.
/// </summary>
public sealed record StoreResponse([property: JsonPropertyName("groups")] List<StoreGroup> Groups, [property: JsonPropertyName("updated_at")] string UpdatedAt);
public sealed record StoreGroup([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("peers")] List<StorePeer> Peers);
