/*
 * Deserializes a sample stores reply with the web serializer options. It checks the first peer
 * field by field and the status and address labels shown for three peers.
 */
using System.Text.Json;
using Xunit;

namespace StoreStatus.Windows.Tests;

public class ModelsTests
{
    [Fact]
    public void StoresReply_MapsOntoDeviceRowsWithTheirLabels()
    {
        // The options that the client's ReadFromJsonAsync reads with.
        var reply = JsonSerializer.Deserialize<StoreResponse>("""
            {"groups": [{"id": "north", "name": "北区", "peers": [
                {"id": "a", "name": "A", "status": "online", "connected": true, "can_restart": true, "rdp_address": "store-a.example.test", "rdp_active": true, "rdp_remote_peer_name": "DESK"},
                {"id": "b", "name": "B", "status": "restarting", "connected": false, "can_restart": false, "rdp_address": " "},
                {"id": "c", "name": "C", "status": "paused"}]}],
             "updated_at": "2026-12-13T10:00:00Z"}
            """, JsonSerializerOptions.Web)!;
        var peers = Assert.Single(reply.Groups).Peers;
        // Peer a sets every field, so all the constructor arguments are compared here.
        Assert.Equal(new StorePeer("a", "A", "online", true, true, "store-a.example.test", true, "DESK"), peers[0]);
        // Status online and status restarting get their own labels, while the unknown status
        // paused shows the offline label. A blank address such as " " and a missing one both show
        // a dash.
        Assert.Equal(new[] { ("在线", "store-a.example.test"), ("重启中", "—"), ("离线", "—") }, peers.Select(peer => (peer.StatusText, peer.AddressText)));
    }
}
