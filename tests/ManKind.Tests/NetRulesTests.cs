/*
 * Exercises the refusal rules of the wire and update code: SecureLayer packets sealed by one layer
 * and opened by another, the unit-order and space-order codecs, updater command-line parsing,
 * update-plan parsing and release-envelope verification. Small helpers build the inputs: Seal and
 * Open run a packet through both directions of SecureLayer, Order writes a framed unit order, and
 * Plan writes update-plan JSON. Malformed or mismatched input must be dropped, answered with false
 * or InvalidArgument, or raise an exception. Well-formed input must come back intact or
 * round-trip.
 */
using System.Net;
using System.Text;
using LiteNetLib.Utils;
using ManKind.Net;
using ManKind.Net.Update;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Units;
using Xunit;

namespace ManKind.Tests;

/// <summary>The refusals the wire and the update path rest on.</summary>
public class NetRulesTests
{
    /// <summary>
    /// Server is the endpoint Seal binds its key to; Client is a second peer, so the tests can show
    /// that a key binding belongs to one endpoint.
    /// </summary>
    static readonly IPEndPoint Server = new(IPAddress.Loopback, 9000), Client = new(IPAddress.Loopback, 9001);

    /// <summary>
    /// Seals text with a fresh layer bound to Server under the given key. The outbound call may
    /// replace the buffer and reports the packet size through length, so only the first length
    /// bytes are the packet.
    /// </summary>
    static byte[] Seal(SessionKey key, string text)
    {
        var layer = new SecureLayer();
        // Without this binding an outbound packet to Server would have no key to seal it under.
        layer.Bind(Server, key);
        var ep = Server; byte[] data = Encoding.UTF8.GetBytes(text); int offset = 0, length = data.Length;
        layer.ProcessOutBoundPacket(ref ep, ref data, ref offset, ref length);
        return data[..length];
    }

    /// <summary>
    /// Runs a packet through the inbound path as if it came from the given endpoint. The layer
    /// signals a dropped packet by leaving length at 0, which this helper turns into null.
    /// </summary>
    static string Open(SecureLayer layer, byte[] packet, IPEndPoint from)
    {
        // Packets such as good are opened more than once. The inbound call takes the buffer by ref
        // and may rewrite it, so it gets a copy.
        var ep = from; byte[] data = (byte[])packet.Clone(); int length = data.Length;
        layer.ProcessInboundPacket(ref ep, ref data, ref length);
        return length == 0 ? null : Encoding.UTF8.GetString(data, 0, length);
    }

    [Fact]
    public void SecureLayerPassesOnlyAuthenticPacketsUnderTheBoundKey()
    {
        var key = SessionKey.Generate();
        var other = SessionKey.Generate();
        // The resolver maps other's id to key on purpose. A packet sealed under other then finds a
        // key that does not hash to the id it carries, which must be refused.
        var host = new SecureLayer { RequireEncryption = true, Resolve = id => id == key.IdHex ? key : id == other.IdHex ? key : null };
        byte[] good = Seal(key, "hello");

        byte[] tampered = [.. good];
        // Flipping a single bit must make the packet fail authentication.
        tampered[25] ^= 1;
        Assert.Null(Open(host, tampered, Client));
        Assert.Null(host.KeyIdOf(Client)); // a failed packet binds nothing
        // A packet one byte shorter than the fixed per-packet Overhead cannot be complete.
        Assert.Null(Open(host, good[..(SecureLayer.Overhead - 1)], Client));
        Assert.Null(Open(host, Seal(other, "hi"), Client)); // resolver's key does not hash to the id
        Assert.Equal("hello", Open(host, good, Client));
        Assert.Equal(key.IdHex, host.KeyIdOf(Client));
        // Three drops are counted: the tampered packet, the short packet and the wrong-key packet.
        // The authentic packet is not counted.
        Assert.Equal(3, host.Dropped);

        // This layer does not require encryption and knows only other's id.
        var known = new SecureLayer { Resolve = id => id == other.IdHex ? other : null };
        Assert.Null(Open(known, Seal(key, "x"), Client)); // unknown id: dropped
        // Succeeding from Server binds that endpoint to other.
        Assert.Equal("hi", Open(known, Seal(other, "hi"), Server));
        // Server is now bound to other, so a packet under key from Server is dropped even though
        // it is validly sealed.
        Assert.Null(Open(known, Seal(key, "spoof"), Server)); // a bound endpoint keeps its key

        // With no key bound to Server and encryption required, the outbound path must emit
        // nothing.
        var strict = new SecureLayer { RequireEncryption = true };
        var to = Server; byte[] plain = [1, 2, 3]; int at = 0, len = 3;
        strict.ProcessOutBoundPacket(ref to, ref plain, ref at, ref len);
        Assert.Equal(0, len); // no key, no plaintext out
    }

    /// <summary>
    /// Writes an opcode byte of 0 and then request id 77 ahead of the order, as a full message
    /// would carry them. TryReadOrder is handed the whole buffer.
    /// </summary>
    static byte[] Order(UnitOrderMessage order)
    {
        var w = new NetDataWriter();
        w.Put((byte)0); // the message's own opcode byte
        UnitPlanCodec.WriteOrder(w, 77, order);
        return w.CopyData();
    }

    [Fact]
    public void UnitAndSpaceOrdersThatBreakTheRulesAreRefused()
    {
        // Nine distinct cells on one face. An order with eight points is read back, and one with
        // all nine is refused.
        var cells = Enumerable.Range(0, 9).Select(i => new CellId(CubeFace.NegZ, i, 2 * i)).ToArray();
        var eight = Order(new UnitOrderMessage(PlanOp.Waypoints, 5, [1, 2], cells[..8], 0));
        Assert.True(UnitPlanCodec.TryReadOrder(eight, out int request, out var read));
        Assert.Equal((77, PlanOp.Waypoints, 5), (request, read.Op, read.Plan));
        Assert.Equal(cells[..8], read.Points);
        byte[] badOp = [.. eight];
        // Byte 5 follows the opcode byte and the four-byte request id, and the test treats it as
        // the op. LastOp + 1 is the first value past the valid ops.
        badOp[5] = (byte)UnitPlanCodec.LastOp + 1;
        // bad op, nine points, one byte short, one too many, no subjects
        foreach (var m in new[] { badOp, Order(new(PlanOp.Waypoints, 5, [1], cells, 0)), eight[..^1], [.. eight, 0],
                     Order(new(PlanOp.Patrol, 0, [], cells[..1], 0)) })
            Assert.False(UnitPlanCodec.TryReadOrder(m, out _, out _));

        // An attack order with subject 3, target 9, target kind Stray and the confirmed flag set.
        var attack = Order(new(PlanOp.Attack, 0, [3], [], 9, CombatRefKind.Stray, true));
        Assert.True(UnitPlanCodec.TryReadOrder(attack, out _, out var hit));
        Assert.Equal((9, CombatRefKind.Stray, true), (hit.Target, hit.TargetKind, hit.Confirmed));
        byte[] badKind = [.. attack], badFlag = [.. attack];
        // The test treats byte 15 as the target kind, and 3 there is outside the accepted kinds.
        // The last byte is the confirmed flag, which is refused at 2.
        badKind[15] = 3; badFlag[^1] = 2;
        foreach (var m in new[] { badKind, badFlag, attack[..^1] }) Assert.False(UnitPlanCodec.TryReadOrder(m, out _, out _));

        // DockAt accepts x = 2 with z = 0. The refused cases around it are 1.5, 3, a non-zero z,
        // non-finite coordinates for other ops and the op value 9.
        Assert.Equal(CommandResult.Ok, SpaceCodec.CheckOrder(SpaceOp.DockAt, 2f, 0f));
        foreach (var (op, x, z) in new[] { (SpaceOp.DockAt, 1.5f, 0f), (SpaceOp.DockAt, 3f, 0f), (SpaceOp.DockAt, 1f, 0.1f),
                     (SpaceOp.MoveTo, float.NaN, 0f), (SpaceOp.Hold, 0f, float.PositiveInfinity), ((SpaceOp)9, 0f, 0f) })
            Assert.Equal(CommandResult.InvalidArgument, SpaceCodec.CheckOrder(op, x, z));
    }

    [Fact]
    public void UpdaterCommandLineRefusesBadOptionsAndPassesOnWhatFollowsTheDashes()
    {
        // Each bad line gets --install=a prepended. The six cases are: pid missing, pid 0, pid
        // with a sign, empty plan, plan repeated, and an unknown option.
        foreach (string bad in new[] { "--plan=b --restart=c", "--plan=b --pid=0 --restart=c", "--plan=b --pid=+5 --restart=c",
                     "--plan= --pid=5 --restart=c", "--plan=b --pid=5 --restart=c --plan=d", "--plan=b --pid=5 --restart=c -f" })
            Assert.Throws<ArgumentException>(() => UpdaterCommandLine.Parse(("--install=a " + bad).Split(' ')));
        // Options may come in any order. Everything after the first "--" is passed on verbatim,
        // including a later "--" and a "--pid=1" that is not parsed.
        var line = UpdaterCommandLine.Parse(["--pid=5", "--restart=c", "--plan=b", "--install=a", "--", "--pid=1", "--"]);
        Assert.Equal(new UpdaterCommandLine("a", "b", 5, "c", ["--pid=1", "--"]), line);
        // ToArguments must produce a line that parses back to an equal value.
        Assert.Equal(line, UpdaterCommandLine.Parse(line.ToArguments()));
    }

    /// <summary>
    /// Builds plan JSON by hand so each test can break one field at a time. The defaults are format
    /// 1, build 2 and version 1.1.
    /// </summary>
    static string Plan(int format = 1, int build = 2, string version = "1.1", params (string Path, string Sha, long Size)[] files)
    {
        var entries = string.Join(",", files.Select(f => $"{{\"path\":\"{f.Path}\",\"sha256\":\"{f.Sha}\",\"size\":{f.Size}}}"));
        return $"{{\"format\":{format},\"build\":{build},\"version\":\"{version}\",\"files\":[{entries}]}}";
    }

    [Fact]
    public void UpdatePlansThatBreakTheRulesAreRefusedAndReleaseJsonGoesLast()
    {
        string sha = ReleaseHash.Of("x"u8);
        // The input lists release.json first.
        var plan = UpdatePlan.Parse(Encoding.UTF8.GetBytes(Plan(files: [("release.json", sha, 1), ("data/a.pck", sha, 3), ("game.exe", sha, 3)])));
        // Parse reorders the entries so release.json comes last.
        Assert.Equal(new[] { "data/a.pck", "game.exe", "release.json" }, plan.Entries.Select(e => e.Path));
        // Once only release.json remains in the plan, no restart is needed.
        Assert.False(plan.Without("data/a.pck").Without("game.exe").NeedsRestart);

        // The cases, in order: unsupported format, build 0, a path climbing with "..", an
        // upper-case hash, a negative size, two paths differing only by case, a top-level array,
        // no files array, and truncated JSON.
        string[] bad =
        [
            Plan(format: 2, files: [("a", sha, 1)]), Plan(build: 0, files: [("a", sha, 1)]), Plan(files: [("../a", sha, 1)]),
            Plan(files: [("a", sha.ToUpperInvariant(), 1)]), Plan(files: [("a", sha, -1)]),
            Plan(files: [("A.dll", sha, 1), ("a.dll", sha, 1)]), "[1]", "{\"format\":1,\"build\":2,\"version\":\"1\"}", "{",
        ];
        foreach (string json in bad)
            Assert.Throws<ReleaseException>(() => UpdatePlan.Parse(Encoding.UTF8.GetBytes(json)));
    }

    [Fact]
    public void ReleaseEnvelopesThatAreNotSignedReleasesAreRefused()
    {
        using var key = ReleaseSigning.NewKey();
        // The verifier trusts exactly one public key, given as PEM.
        var verifier = new ReleaseVerifier([key.ExportSubjectPublicKeyInfoPem()]);
        byte[] manifest = "{}"u8.ToArray();
        // The cases, in order: not JSON, an array, a signature without a manifest, a signature
        // that is not valid base64, a 70-byte signature, and a 64-byte all-zero signature.
        string[] bad =
        [
            "not json", "[]", "{\"signature\":\"AAAA\"}", "{\"manifest\":\"e30=\",\"signature\":\"!!\"}",
            Encoding.UTF8.GetString(ReleaseSigning.Envelope(manifest, new byte[70])),
            Encoding.UTF8.GetString(ReleaseSigning.Envelope(manifest, new byte[64])),
        ];
        foreach (string json in bad)
        {
            Assert.False(verifier.TryVerify(Encoding.UTF8.GetBytes(json), out var release, out string problem));
            // Every refusal must come with a non-empty problem text and no release.
            Assert.True(release is null && problem.Length > 0);
        }
        // An input one byte over MaxReleaseBytes is refused by size.
        Assert.Throws<ReleaseException>(() => verifier.Verify(new byte[ReleaseVerifier.MaxReleaseBytes + 1]));
        // A private-key PEM is refused as a trusted key.
        Assert.Throws<ReleaseException>(() => new ReleaseVerifier([key.ExportECPrivateKeyPem()]));
    }
}
