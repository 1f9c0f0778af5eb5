/*
 * Carries text lines between the game and either a local simulation process or a WebSocket room,
 * depending on which constructor is used. Both paths put received lines into Incoming and drain
 * outgoing on a background sender task, so Send never blocks on I/O. Errors on any background path
 * become one message in Failure, which keeps the first value reported. Dispose flushes queued
 * lines briefly, then cancels stop, which ends the sender and the receive loop, and tears down the
 * socket or process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ToDoBattle
{
    internal sealed class DesktopLink : IDisposable
    {
        /// <summary>
        /// Set only by the room constructor; the other constructor sets simulator instead, so
        /// exactly one of the two is non-null.
        /// </summary>
        private readonly ClientWebSocket socket;
        private readonly Process simulator;
        private volatile bool closed;
        /// <summary>
        /// Both constructors only enqueue here, one complete message or stdout line per entry;
        /// nothing in this class dequeues.
        /// </summary>
        internal readonly ConcurrentQueue<string> Incoming = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds at most 64 lines; the sender consumes them in order.
        /// </summary>
        private readonly BlockingCollection<string> outgoing = new BlockingCollection<string>(64);
        /// <summary>
        /// Cancelled by Dispose or when the room receive loop ends; it stops the sender, the
        /// receive loop and a pending connect.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Writes the outgoing lines to the simulator or the socket. Null until it starts.
        /// </summary>
        private volatile Task sender;
        /// <summary>
        /// Null while the link is healthy; holds the first failure message reported before Dispose.
        /// </summary>
        internal string Failure { get; private set; }

        public DesktopLink(string directory)
        {
            var info = new ProcessStartInfo
            {
                FileName = Path.Combine(directory, "node.exe"),
                Arguments = "offline.cjs",
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            simulator = new Process { StartInfo = info };
            // Handlers are attached before Start so no output is missed; a null line marks the end
            // of stdout.
            simulator.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    Incoming.Enqueue(e.Data);
                }
                else
                {
                    Fail("Симуляция остановилась.");
                }
            };
            // Any non-empty stderr line counts as a failure.
            simulator.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    Fail("Не удалось запустить симуляцию.");
                }
            };
            simulator.Start();
            simulator.BeginOutputReadLine();
            simulator.BeginErrorReadLine();
            sender = Task.Run(() =>
            {
                try
                {
                    // No byte-order mark, so the first line starts with the message itself.
                    // AutoFlush delivers each line at once. The pipe is left open for Dispose to close.
                    using (var writer = new StreamWriter(simulator.StandardInput.BaseStream, new UTF8Encoding(false), 1024, true) { AutoFlush = true })
                    {
                        foreach (var item in outgoing.GetConsumingEnumerable(stop.Token))
                        {
                            writer.WriteLine(item);
                        }
                    }
                }
                catch (Exception)
                {
                    Fail("Потеряно соединение с симуляцией.");
                }
            });
        }

        /// <summary>
        /// Returns at once; connecting, receiving and sending run on background tasks, and failures
        /// appear only through Failure.
        /// </summary>
        public DesktopLink(Uri address, string token)
        {
            socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            Task.Run(async () =>
            {
                try
                {
                    using (var connectLimit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                    {
                        // The connect gets 15 seconds, and Dispose can cancel it earlier through
                        // the linked stop token.
                        connectLimit.CancelAfter(TimeSpan.FromSeconds(15));
                        await socket.ConnectAsync(address, connectLimit.Token).ConfigureAwait(false);
                    }
                    // The sender starts only after the connect succeeds, so lines queued before
                    // then wait in outgoing.
                    sender = Task.Run(async () =>
                    {
                        try
                        {
                            foreach (var item in outgoing.GetConsumingEnumerable(stop.Token))
                            {
                                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(item)), WebSocketMessageType.Text, true, stop.Token).ConfigureAwait(false);
                            }
                        }
                        catch (Exception)
                        {
                            Fail("Не удалось отправить команду в комнату.");
                        }
                    });
                    // Frames are read into one 32768-byte buffer and appended to message until
                    // EndOfMessage; for example a 40000-byte message arrives as 32768 plus 7232
                    // bytes and is enqueued once.
                    var frame = new ArraySegment<byte>(new byte[32768]);
                    using (var message = new MemoryStream())
                    {
                        while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
                        {
                            WebSocketReceiveResult result = await socket.ReceiveAsync(frame, stop.Token).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                // Close status 4003 selects the expired-session message; any other
                                // close status gets the generic one.
                                Fail(result.CloseStatus == (WebSocketCloseStatus)4003 ? "Сессия истекла. Войдите в GarriZa снова." : "Соединение с комнатой закрыто.");
                                break;
                            }
                            // Binary frames, or a message that would exceed 1048576 bytes, abort
                            // the connection through the outer catch.
                            if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > 1048576)
                            {
                                throw new IOException();
                            }
                            message.Write(frame.Array, 0, result.Count);
                            if (result.EndOfMessage)
                            {
                                // GetBuffer avoids a copy; only the first Length bytes are valid,
                                // and SetLength(0) reuses the buffer for the next message.
                                Incoming.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                                message.SetLength(0);
                            }
                        }
                    }
                    // Stopping the sender here makes it fail with cancellation, but Fail keeps any
                    // close reason already recorded.
                    stop.Cancel();
                    await sender.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    Fail("Сервер недоступен. Проверьте соединение и повторите вход.");
                }
            });
        }

        private void Fail(string message)
        {
            // After Dispose, errors caused by the shutdown are not reported, and the first failure
            // stands: the sender's cancellation after a close must not replace the close reason.
            if (!closed && Failure == null)
            {
                Failure = message;
            }
        }

        internal void Send(string value)
        {
            // Nothing is queued after Dispose, and when 64 lines are already waiting the value is
            // dropped without blocking.
            if (!closed && !outgoing.IsAddingCompleted)
            {
                outgoing.TryAdd(value);
            }
        }

        public void Dispose()
        {
            // Set first, so errors raised by the shutdown below are ignored by Fail.
            closed = true;
            // The lines already queued, such as leave, go out first, for at most 350 ms.
            outgoing.CompleteAdding();
            sender?.Wait(350);
            // Cancelling after the wait ends the sender if it is still blocked, along with the
            // receive loop or a pending connect.
            stop.Cancel();
            if (socket != null)
            {
                socket.Abort();
                socket.Dispose();
            }
            if (simulator != null)
            {
                try
                {
                    // Closing standard input tells the simulation its input has ended; it gets 350
                    // ms to exit before being killed.
                    simulator.StandardInput.Close();
                    if (!simulator.WaitForExit(350))
                    {
                        simulator.Kill();
                    }
                }
                catch (InvalidOperationException)
                {
                    // The simulation process can exit between these checks.
                }
                simulator.Dispose();
            }
        }
    }
}
