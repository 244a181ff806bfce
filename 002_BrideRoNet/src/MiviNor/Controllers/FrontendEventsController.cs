/*
 * Serves queued frontend events in two ways: a polling route that drains a clamped number of
 * envelopes, and a WebSocket stream. The stream registers a listener that serializes each envelope
 * into a bounded channel. It sends the backlog returned at registration first, then runs an event
 * pump and a ping pump side by side, while the request thread reads frames only to notice a close.
 * On disconnect it drops the registration, completes the channel, waits for the pump and rethrows
 * any unexpected receive error. Every send goes through a per-socket semaphore so the two pumps
 * never interleave frames.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using BrideRo.Net.Services;
using Microsoft.AspNetCore.Mvc;

namespace MiviNor.Controllers;

[ApiController]
[Route("api/events")]
public sealed class FrontendEventsController : ControllerBase
{
    /// <summary>
    /// Keyed weakly by socket, so an entry goes away with its socket without explicit removal; each
    /// semaphore admits one sender at a time.
    /// </summary>
    private static readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> SendLocks = new();
    [HttpGet("drain")]
    public ActionResult<IReadOnlyList<FrontendEventEnvelope>> Drain([FromQuery] int maxItems = 100)
    {
        // For example, 0 becomes 1, 1000 becomes 500 and 50 stays 50.
        var bounded = Math.Clamp(maxItems, 1, 500);
        var items = FrontendEventQueue.Drain(bounded);
        return Ok(items);
    }

    [HttpGet("ws")]
    public async Task Stream(
        [FromServices] ILogger<FrontendEventsController> logger,
        CancellationToken cancellationToken)
    {
        if (!HttpContext.WebSockets.IsWebSocketRequest)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var ws = await HttpContext.WebSockets.AcceptWebSocketAsync();
        // With the default full mode, TryWrite returns false once 256 messages are waiting, so
        // events are dropped for a client that falls behind rather than blocking the listener.
        var channel = Channel.CreateBounded<string>(256);

        var listener = new FrontendEventListener(envelope =>
        {
            var json = JsonSerializer.Serialize(envelope);
            channel.Writer.TryWrite(json);
        });

        IReadOnlyList<FrontendEventEnvelope> backlog;
        // The backlog comes from the same call as the registration, and it is sent before anything
        // read from the channel.
        var registration = FrontendEventQueue.RegisterListenerWithBacklog(listener, out backlog);

        logger.LogInformation("WS events stream client connected; active subscribers={Count}", FrontendEventQueue.ListenerCount);

        // CancellationToken.None lets the pump start whatever the request token's state;
        // cancellation is handled by its own catch.
        var pumpTask = Task.Run(async () =>
        {
            try
            {
                foreach (var envelope in backlog)
                {
                    await SendTextAsync(ws, JsonSerializer.Serialize(envelope), cancellationToken);
                }

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var eventsTask = PumpEventsAsync(ws, channel.Reader, cts.Token);
                var pingTask = PumpPingAsync(ws, cts.Token);
                // When either pump ends, the other is cancelled, then both are awaited with their
                // errors swallowed.
                await Task.WhenAny(eventsTask, pingTask);
                await cts.CancelAsync();
                try
                {
                    await Task.WhenAll(eventsTask, pingTask);
                }
                catch
                {
                    // best effort
                }
            }
            catch (OperationCanceledException)
            {
                // client disconnected
            }
            finally
            {
                // Completing here makes later listener writes fail at once; TryComplete is
                // harmless if it is called again after receiving stops.
                channel.Writer.TryComplete();
            }
        }, CancellationToken.None);

        // Received data is discarded; the loop only watches for a Close frame, and longer messages
        // are simply read in 1024-byte pieces.
        var buf = new byte[1024];
        Exception? receiveFailure = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal disconnect
        }
        catch (WebSocketException)
        {
            // client closed abruptly
        }
        catch (Exception ex)
        {
            // Kept and rethrown only after the registration and pump have been cleaned up.
            receiveFailure = ex;
        }

        // Disposed before the channel completes, so the listener stops writing first.
        registration.Dispose();

        // Mark the channel complete BEFORE awaiting the pump task. Otherwise the pump's
        // `reader.ReadAllAsync` would block forever waiting for more events that nobody is
        // sending, and the await below would hang.
        channel.Writer.TryComplete();
        try
        {
            await pumpTask;
        }
        catch
        {
            // best effort
        }

        logger.LogInformation("WS events stream client disconnected; active subscribers={Count}", FrontendEventQueue.ListenerCount);

        if (receiveFailure is not null)
        {
            // Rethrows with the original stack trace kept.
            ExceptionDispatchInfo.Capture(receiveFailure).Throw();
        }
    }

    private static async Task PumpEventsAsync(WebSocket ws, ChannelReader<string> reader, CancellationToken ct)
    {
        // Ends when the channel is completed and empty, or throws when the token is cancelled.
        await foreach (var payload in reader.ReadAllAsync(ct))
        {
            await SendTextAsync(ws, payload, ct);
        }
    }

    private static async Task PumpPingAsync(WebSocket ws, CancellationToken ct)
    {
        // Sends a fixed text marker every 15 seconds; the wait throws once the token is cancelled.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        while (await timer.WaitForNextTickAsync(ct))
        {
            await SendTextAsync(ws, "__teltavex_ping__", ct);
        }
    }

    private static async Task SendTextAsync(WebSocket ws, string text, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Creates the socket's semaphore on first send and reuses it afterwards.
        var gate = SendLocks.GetValue(ws, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }
}
