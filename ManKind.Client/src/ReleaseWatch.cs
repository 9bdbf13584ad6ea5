/*
 * Polls a status source at random intervals and raises Noticed when the game files return a notice
 * for the reported client release. _Process counts Due down each frame and calls Ask at zero; Ask
 * runs the source on the thread pool, and _asking blocks a second request while one is pending.
 * Leaving the tree cancels the shared token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ManKind.Net;

namespace ManKind.Client;

public partial class ReleaseWatch : Node
{
    public const double MinSeconds = 120;
    public const double MaxSeconds = 300;

    public string Gateway { get; set; } = "";
    public string Pin { get; set; } = "";

    public Func<string, string, CancellationToken, Task<ServerStatus>> StatusSource { get; set; } = MainMenu.AskGateway;
    public Random Random { get; set; } = new();

    public GameFiles Files { get; set; }

    public double Due { get; private set; }
    public int Asked { get; private set; }
    public event Action<string> Noticed;

    public static double NextInterval(Random random)
    {
        // For example, NextDouble of 0.5 gives 120 + 0.5 × 180 = 210 seconds.
        return MinSeconds + random.NextDouble() * (MaxSeconds - MinSeconds);
    }

    private readonly CancellationTokenSource _cts = new();
    private bool _asking;

    public override void _Ready()
    {
        Due = NextInterval(Random);
    }

    public override void _Process(double delta)
    {
        if (_asking || (Due -= delta) > 0)
        {
            return;
        }

        Ask();
    }

    private async void Ask()
    {
        _asking = true;
        Asked++;
        ServerStatus status = null;

        // Captured before the await so the background task never reads this node.
        var source = StatusSource;
        var gateway = Gateway;
        var pin = Pin;
        var token = _cts.Token;

        try
        {
            status = await Task.Run(() => source(gateway, pin, token));
        }
        catch (Exception) { }

        // After the node is freed or has left the tree, _asking stays true, so no further request
        // starts.
        if (!GodotObject.IsInstanceValid(this) || token.IsCancellationRequested)
        {
            return;
        }

        _asking = false;
        Due = NextInterval(Random);

        if (status == null)
        {
            return;
        }

        var retired = Files.NewReleaseNotice(status.Client);
        if (retired != null)
        {
            GD.Print($"Game files: {retired}");
            Noticed?.Invoke(retired);
        }
    }

    public override void _ExitTree()
    {
        _cts.Cancel();
    }
}
