/*
 * An extension method that keeps a per-connection heartbeat. A timer sends a protocol ping whose
 * payload is the client GUID in UTF-8, then marks the status Waiting. A pong sets the status to
 * Received, and closes the connection if the echoed GUID differs. If a tick finds the status still
 * Waiting, or finds no protocol instance, it closes the connection and disposes the timer. With
 * the default of 30000 ms, a ping sent at 30 s that gets no pong by the 60 s tick closes the
 * connection.
 */
using System;
using XSockets.Core.Common.Socket;
using XSockets.Core.Common.Socket.Event.Arguments;
using System.Text;

namespace CyveBex
{
    public static class HeartbeatHelper
    {
        public enum PingStatus
        {
            Init,
            Waiting,
            Received
        }

        public static void Heartbeat(this IXSocketController controller, int millisecondsInterval = 30000)
        {
            var timer = new System.Timers.Timer(millisecondsInterval);

            var status = PingStatus.Init;

            timer.Elapsed += (o, args) =>
            {
                if (status == PingStatus.Waiting || controller.ProtocolInstance == null)
                {
                    timer.Stop();
                    controller.Close();
                    timer.Close();
                    timer.Dispose();
                    return;
                }

                controller.ProtocolInstance.Ping(Encoding.UTF8.GetBytes(controller.ClientGuid.ToString()));
                status = PingStatus.Waiting;
            };

            // This subscription requires ProtocolInstance to be non-null when Heartbeat is called.
            controller.ProtocolInstance.OnPong += (o, args) =>
            {
                status = PingStatus.Received;
                if(Guid.Parse(Encoding.UTF8.GetString(args.Data)) != controller.ClientGuid)
                {
                    controller.Close();
                }
            };

            // Stops the timer when the connection closes for any reason, not only on a heartbeat
            // timeout.
            controller.OnClose += (s, e) =>
            {
                timer.Stop();
                timer.Close();
                timer.Dispose();
            };

            timer.Start();
        }
    }
}
