/*
 * Records that map the server's snake_case JSON: a grouped peer list with an update time, an
 * enrollment result carrying a client id and device token, and a restart result.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace StoreStatus.Windows;

public sealed record StoreResponse([property: JsonPropertyName("groups")] List<StoreGroup> Groups, [property: JsonPropertyName("updated_at")] string UpdatedAt);
public sealed record StoreGroup([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("peers")] List<StorePeer> Peers);
public sealed record StorePeer([property:JsonPropertyName("id")]string Id,
    [property:JsonPropertyName("name")]string Name,
    [property:JsonPropertyName("status")]string Status,
    [property:JsonPropertyName("connected")]bool Connected,
    [property:JsonPropertyName("can_restart")]bool CanRestart,
    [property:JsonPropertyName("rdp_address")]string RdpAddress,
    [property:JsonPropertyName("rdp_active")]bool RdpActive,
    [property:JsonPropertyName("rdp_remote_peer_name")]string RdpRemotePeerName)
{
    /// <summary>
    /// Display-only and excluded from JSON; any status other than online or restarting, including
    /// null, shows as offline.
    /// </summary>
    [JsonIgnore] public string StatusText => Status switch { "online" => "在线", "restarting" => "重启中", _ => "离线" };
    /// <summary>
    /// Shows a dash when the peer has no RDP address, so the address column is never blank.
    /// </summary>
    [JsonIgnore] public string AddressText => !string.IsNullOrWhiteSpace(RdpAddress) ? RdpAddress : "—";
}
public sealed record EnrollmentResponse([property:JsonPropertyName("client_id")]string ClientId,
    [property:JsonPropertyName("device_token")]string DeviceToken);
public sealed record RestartResponse([property:JsonPropertyName("result")]string Result, [property:JsonPropertyName("status")]string Status);
